/*
 * Places an item that sits inside a wall, in the wall's local space. It reads the offset along the
 * wall, an optional elevation, the side and the flip state from XML, then turns them into a
 * position, rotation and scale. Subclasses supply ReadWallOffset and ReadElevationStr and may
 * override the side and flip readers. The punch and position getters read the fields that
 * ExtractData fills, so until it runs those fields keep their defaults. The Punch properties give
 * the opening's span along the wall and in height, centred inside the item's scaled box.
 * ExtractAdditionalItemInfo keeps optional 2D cutter outlines, stored as null when there are none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XMLMiniReader;

namespace DbScene
{
    public abstract class DbWallItem : DbItemBase
    {
        protected DbWall TheParent { get { return (DbWall) base.TheParent; } }

        private float m_wallOffset;
        /// <summary>
        /// Null means no elevation was read from XML, and Elevation then falls back to
        /// DefaultElevation.
        /// </summary>
        private float? m_elevation;
        private bool m_isOnOtherSide;
        private bool m_isFlipped;

        private List<List<Vector2>> m_origCutterSurfaces;

        public DbWallItem(DbWall dbParent)
            : base(dbParent)
        {
        }

        protected abstract float ReadWallOffset(XMLNode node);

        protected abstract string ReadElevationStr(XMLNode node);

        public bool IsOnOtherSide
        {
            get { return m_isOnOtherSide; }
        }

        public bool IsFlipped
        {
            get
            {
                return m_isFlipped;
            }
        }

        /// <summary>
        /// Gives the height relative to the parent wall, for example an absolute elevation of 90 on
        /// a wall at 10 gives 80.
        /// </summary>
        private float Elevation
        {
            get
            {
                return (m_elevation ?? DefaultElevation) - TheParent.Elevation;
            }
        }

        public virtual float PunchOffset0
        {
            get
            {
                // Centres the scaled opening in the item's width. For example, offset 100,
                // ScaledWidth 120, PunchWidth 100 and factor 1 give 110 here and 210 for
                // PunchOffset1.
                return m_wallOffset + (ScaledWidth - PunchWidth * ScaleFactorWidth)/2;
            }
        }

        public virtual float PunchOffset1
        {
            get
            {
                return m_wallOffset + (ScaledWidth + PunchWidth * ScaleFactorWidth)/2;
            }
        }

        public virtual float PunchElevation0
        {
            get { return Elevation + (ScaledHeight - PunchHeight * ScaleFactorHeight)/2; }
        }

        public virtual float PunchElevation1
        {
            get { return Elevation + (ScaledHeight + PunchHeight * ScaleFactorHeight)/2; }
        }

        public virtual List<List<Vector2>> GetCutterSurfaces()
        {
            return m_origCutterSurfaces;
        }

        public virtual bool CutWalltop
        {
            get
            {
                // True when the top of the opening reaches or passes the wall's maximum height, so
                // the wall top has to be cut as well.
                if (PunchElevation1 >= TheParent.MaxWallHeight) return true;

                return false;
            }
        }

        public virtual bool CutWallends
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Scales the point by the width and height factors with depth left unscaled, rotates it 0
        /// or 180 degrees about the vertical axis, then moves it to GetPosition. This uses
        /// GetTransformScale, so a subclass's GetScale override does not change the result.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var transformScale = GetTransformScale();
            transformScale.z = 1.0f;
            return Quaternion.AngleAxis(GetRotation(), Vector3.up) * Vector3.Scale(p, transformScale) + GetPosition();
        }

        protected override void ExtractData(XMLNode node)
        {
            base.ExtractData(node);
            ExtractReplaceableMaterials(node);
            m_wallOffset = ReadWallOffset(node);
            var elevation = ReadElevationStr(node);
            // The text is multiplied by ScaleFactor, and Convert.ToSingle throws a FormatException
            // on text that is not a number.
            if (elevation != null) m_elevation = Convert.ToSingle(elevation) * ScaleFactor;
            m_isOnOtherSide = ReadIsOnOtherSide(node);
            m_isFlipped = ReadIsFlipped(node);
        }

        /// <summary>
        /// Each REPLACE_MATERIAL node with a non-empty MATERIAL_NO sets one entry, so a later
        /// duplicate number overwrites an earlier one.
        /// </summary>
        protected override void ExtractReplaceableMaterials(XMLNode node)
        {
            var materialList = node.GetNodeList("REPLACE_MATERIAL");
            if (materialList == null) return;

            foreach (var mat in materialList)
            {
                var matNo = mat.GetValue("MATERIAL_NO>0>_text");
                if (string.IsNullOrEmpty(matNo)) continue;
                m_replaceableMaterials[matNo] = Utils.CreateMaterialOrColor(mat);
            }
        }

        protected override void ExtractAdditionalItemInfo(XMLNode node)
        {
            m_origCutterSurfaces = new List<List<Vector2>>();
            Utils.Parse2dCutterXml(node, "X", "Z", ref m_origCutterSurfaces);
            // An empty result is stored as null, so GetCutterSurfaces returns null rather than an
            // empty list.
            if (m_origCutterSurfaces.Count == 0) m_origCutterSurfaces = null;
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_WallItem";
        }

        protected virtual bool ReadIsOnOtherSide(XMLNode node)
        {
            return false;
        }

        protected virtual bool ReadIsFlipped(XMLNode node)
        {
            return false;
        }

        /// <summary>
        /// A negative width factor mirrors flipped items, and depth stays 1 unless a subclass
        /// changes it.
        /// </summary>
        protected override Vector3 GetScale()
        {
            var factorW = ScaleFactorWidth;
            var factorD = 1.0f;
            if (m_isFlipped)
            {
                factorW *= -1.0f;
            }
            return new Vector3(factorW, ScaleFactorHeight, factorD);
        }

        protected Vector3 GetTransformScale()
        {
            var factorW = ScaleFactorWidth;
            var factorD = 1.0f;
            if (m_isFlipped)
            {
                factorW *= -1.0f;
            }
            return new Vector3(factorW, ScaleFactorHeight, factorD);
        }

        protected override float GetRotation()
        {
            // Items on the other side face the other way, turned 180 degrees about the up axis.
            return m_isOnOtherSide ? 180 : 0;
        }

        protected override Vector3 GetPosition()
        {
            // When exactly one of other-side or flipped is set, the mirror or the rotation makes
            // the item extend toward negative x, so the origin is moved by ScaledWidth. For
            // example, offset 100 and width 80 with only flipped set give x = 180. With both set,
            // the two cancel out and x stays 100.
            var x = m_wallOffset + (((m_isOnOtherSide || m_isFlipped) && !(m_isOnOtherSide && m_isFlipped)) ? ScaledWidth : 0);
            // Places the item on the wall face of its side: z is -thickness/2 normally and
            // +thickness/2 on the other side.
            var z = -TheParent.Thickness*0.5f*(IsOnOtherSide ? -1 : 1);
            return new Vector3(x, Elevation, z);
        }

        /// <summary>
        /// Replaces the elevation read from XML, or the default, with the value the parent wall
        /// gives.
        /// </summary>
        protected void SetElevationFromHighestZone()
        {
            m_elevation = TheParent.GetElevationFromZone(true);
        }
    }
}
