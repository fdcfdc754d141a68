using System;
using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// A surface painted in a plain colour: a custom colour given as six hex digits (RRGGBB), or one
    /// of the shared default colours. Its Unity material is a cached plain material of that colour.
    /// </summary>
    public class ColorUsage : MaterialUsageBase
    {
        public static readonly ColorUsage WALL = new ColorUsage(ColorType.Wall, "F2F0EB", SELF_ILLUM_WALL);
        public static readonly ColorUsage OUTERWALL = new ColorUsage(ColorType.OuterWall, "D9D6D0", SELF_ILLUM_WALL);
        public static readonly ColorUsage FLOOR = new ColorUsage(ColorType.Floor, "C8B89A", SELF_ILLUM_FLOOR);
        public static readonly ColorUsage CEILING = new ColorUsage(ColorType.Ceiling, "FFFFFF", SELF_ILLUM_CEILING);
        public static readonly ColorUsage STRIP = new ColorUsage(ColorType.Strip, "E6E6E6", SELF_ILLUM_STRIP);
        public static readonly ColorUsage ENDS = new ColorUsage(ColorType.Ends, "B3B3B3", SELF_ILLUM_WALL);
        public static readonly ColorUsage WALLTOP = new ColorUsage(ColorType.WallTop, "4D4D4D", SELF_ILLUM_WALL);
        public static readonly ColorUsage INSIDE_HOLE = new ColorUsage(ColorType.InsideHole, "E6E3DE", SELF_ILLUM_WALL);

        /// <summary>Shown for a colour id that is not six hex digits.</summary>
        private const string MissingColor = "FF00FF";

        private readonly ColorType m_type;
        private readonly string m_hex;
        private readonly Color m_color;

        /// <summary>A custom colour; colorId is RRGGBB, with or without a leading '#'.</summary>
        public ColorUsage(string colorId, float selfIllum)
            : this(ColorType.Custom, colorId, selfIllum)
        {
        }

        private ColorUsage(ColorType type, string colorId, float selfIllum)
            : base(selfIllum)
        {
            m_type = type;
            m_hex = (colorId ?? string.Empty).Trim().TrimStart('#').ToUpperInvariant();
            try
            {
                if (m_hex.Length != 6)
                    throw new FormatException("length " + m_hex.Length);
                int rgb = Convert.ToInt32(m_hex, 16);
                m_color = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
            }
            catch (FormatException)
            {
                LogUtil.Error("Invalid colour '" + colorId + "' (" + m_type + "), expected RRGGBB");
                m_type = ColorType.Missing;
                m_hex = MissingColor;
                m_color = new Color(1f, 0f, 1f, 1f);
            }
        }

        /// <summary>A colour has no material key.</summary>
        public override string MaterialKey
        {
            get { return null; }
        }

        public override string TimeStamp
        {
            get { return null; }
        }

        /// <summary>The colour as RRGGBB.</summary>
        public override string ColorTint
        {
            get { return m_hex; }
        }

        public override Material GetUnityMaterial()
        {
            return Utils.GetColorMaterial(m_hex, m_color, SelfIllumination);
        }

        public override string ToString()
        {
            return "ColorUsage(" + m_type + ", " + m_hex + ")";
        }
    }
}
