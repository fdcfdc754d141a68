using System;
using UnityEngine;

namespace DbScene
{
    public class DbMaterialUsage : MaterialUsageBase
    {
        private string m_materialKey;
        private string m_timeStamp;
        private string m_colorTint;

        /// <summary>Creates a material usage and registers it with the product loader, if one is set.</summary>
        /// <param name="materialKey">Key of material.</param>
        /// <param name="timestamp">Timestamp of material.</param>
        /// <param name="rotation">Rotation of material.</param>
        /// <param name="selfIllumination">Self Illumination of material.</param>
        /// <param name="colorTint">Tint color of material - if not provided set to default (white).</param>
        public DbMaterialUsage(string materialKey, string timestamp, short rotation, float selfIllumination, string colorTint = null)
            : base(selfIllumination)
        {
            // An empty key is rejected along with null, because the key identifies the material in
            // the loader.
            if (String.IsNullOrEmpty(materialKey))
            {
                throw new ArgumentNullException("Missing material key");
            }
            // A missing timestamp is only logged and kept as null. TimestampAsSecondsSince2000
            // then receives null.
            if (timestamp == null)
            {
                LogUtil.Error("No timestamp for material with key=" + materialKey);
            }
            m_materialKey = materialKey;
            m_timeStamp = timestamp;
            m_colorTint = colorTint;
            Rotation = rotation;
            // Materials created before a loader is set are never registered, so the loader must be
            // assigned before the scene is read.
            if (m_dbProductLoader != null)
            {
                m_dbProductLoader.RegisterMaterial(this);
            }
        }

        /// <summary>Store the loader to be used by materials to load from storage.</summary>
        public static DbProductLoader DbProductLoaderInstance
        {
            get { return m_dbProductLoader; }
            set { m_dbProductLoader = value; }
        }

        public static DbMaterialUsage CreateMaterial(XMLMiniReader.XMLNode node, string prefix, float selfIllum)
        {
            if (node == null)
            {
                return null;
            }
            string materialKey = node.GetValue(prefix + "MATERIAL_KEY>0>_text");
            // The loader is not touched when there is no key, and callers must accept null.
            if (materialKey == null)
            {
                return null;     // this is okay, because wall items can have no material (which then stays empty)!
            }
            string materialTimeStamp = node.GetValue(prefix + "MATERIAL_TS>0>_text");
            // A missing rotation counts as 0. A non-numeric value, or one outside the short range,
            // throws.
            short materialRotation = Convert.ToInt16(node.GetValue(prefix + "MATERIAL_ROTATION>0>_text") ?? "0");
            string materialColor = node.GetValue(prefix + "COLOR>0>_text");
            return new DbMaterialUsage(materialKey, materialTimeStamp, materialRotation, selfIllum, materialColor);
        }

        /// <summary>Key of this material.</summary>
        public override string MaterialKey
        {
            get { return m_materialKey; }
        }

        /// <summary>Timestamp of this material usage.</summary>
        public override string TimeStamp
        {
            get { return m_timeStamp; }
        }

        /// <summary>Tint of the material.</summary>
        public override string ColorTint
        {
            get { return m_colorTint; }
        }

        /// <summary>Timestamp converted to seconds since 2000.</summary>
        public int TimestampAsSecondsSince2000
        {
            get { return TimeUtils.SecondsSince2000From(TimeUtils.ConvertTimestampToDatetime(this.TimeStamp)); }
        }

        /// <summary>Rotation of the material</summary>
        public short Rotation { get; private set; }

        /// <summary>Loads the associated material through the product loader.</summary>
        public override Material GetUnityMaterial()
        {
            // This returns null when no loader is set.
            return m_dbProductLoader != null ? m_dbProductLoader.GetMaterial(this.MaterialKey) : null;
        }

        /// <summary>
        /// This is static, so every material usage in the process shares one loader.
        /// </summary>
        private static DbProductLoader m_dbProductLoader = null;
    }
}
