using System;
using System.Collections.Generic;
using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// Conversions and plan geometry shared by the Db classes, and the cache of plain colour materials.
    /// </summary>
    public static class Utils
    {
        private static Dictionary<string, Material> m_colorMaterials = new Dictionary<string, Material>();

        /// <summary>"true" (any case) or "1" is true; anything else, null included, is false.</summary>
        public static bool ToBool(string value)
        {
            if (value == null) return false;
            value = value.Trim();
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"left" or "right" (any case); anything else throws ArgumentException.</summary>
        public static WhichSide ToWhichSide(string value)
        {
            if (string.Equals(value, "left", StringComparison.OrdinalIgnoreCase)) return WhichSide.Left;
            if (string.Equals(value, "right", StringComparison.OrdinalIgnoreCase)) return WhichSide.Right;
            throw new ArgumentException("Invalid side '" + value + "', expected 'left' or 'right'");
        }

        public static string ToString(WhichSide whichSide)
        {
            return whichSide == WhichSide.Left ? "left" : "right";
        }

        public static WhichSide OppositeSide(WhichSide whichSide)
        {
            return whichSide == WhichSide.Left ? WhichSide.Right : WhichSide.Left;
        }

        public static WhichEnd OppositeEnd(WhichEnd whichEnd)
        {
            return whichEnd == WhichEnd.End1 ? WhichEnd.End2 : WhichEnd.End1;
        }

        /// <summary>Signed area: positive when the polygon runs counter-clockwise (x right, y up).</summary>
        public static float CalculateArea(List<Vector2> polygon)
        {
            double area = 0;
            for (int i = 0; i < polygon.Count; ++i)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Count];
                area += (double)a.x * b.y - (double)b.x * a.y;
            }
            return (float)(area / 2);
        }

        /// <summary>
        /// Newell normal of a polygon: the right-hand-rule normal of its winding (Vector3.Cross of
        /// consecutive edges), zero for a degenerate polygon.
        /// </summary>
        public static Vector3 CalculateNormalVector(List<Vector3> polygon, bool normalize)
        {
            Vector3 n = Vector3.zero;
            for (int i = 0; i < polygon.Count; ++i)
            {
                Vector3 a = polygon[i];
                Vector3 b = polygon[(i + 1) % polygon.Count];
                n.x += (a.y - b.y) * (a.z + b.z);
                n.y += (a.z - b.z) * (a.x + b.x);
                n.z += (a.x - b.x) * (a.y + b.y);
            }
            return normalize ? n.normalized : n;
        }

        /// <summary>
        /// Whether plan point p lies in a rectangle of the given size (x along its own x axis, y
        /// across) centred at center and turned by rotation degrees about Y, as a transform turns.
        /// </summary>
        public static bool IsPointInsideRotatedRectangle(Vector2 p, Vector2 center, Vector2 size, float rotation)
        {
            float rad = rotation * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad);
            float s = Mathf.Sin(rad);
            Vector2 d = p - center;
            float along = d.x * c - d.y * s;
            float across = d.x * s + d.y * c;
            return Mathf.Abs(along) <= size.x / 2 && Mathf.Abs(across) <= size.y / 2;
        }

        /// <summary>(x, y, z) becomes (x, z, y): a scene point gives its plan point, a plan point its scene point.</summary>
        public static Vector3 SwapYZ(this Vector3 v)
        {
            return new Vector3(v.x, v.z, v.y);
        }

        /// <summary>
        /// Reads an item info's cutter outlines, CUTTER_SURFACE*>POINT*>(xTag, yTag), in server units,
        /// and adds each outline of three or more points to the list in scene units.
        /// </summary>
        public static void Parse2dCutterXml(XMLMiniReader.XMLNode node, string xTag, string yTag, ref List<List<Vector2>> surfaces)
        {
            var cutters = node != null ? node.GetNodeList("CUTTER_SURFACE") : null;
            if (cutters == null)
                return;

            foreach (var cutter in cutters)
            {
                var points = cutter.GetNodeList("POINT");
                if (points == null || points.Count < 3)
                {
                    LogUtil.Warning("Cutter surface with less than 3 points skipped");
                    continue;
                }
                var outline = new List<Vector2>(points.Count);
                foreach (var point in points)
                {
                    outline.Add(new Vector2(Convert.ToSingle(point.GetValue(xTag + ">0>_text") ?? "0"),
                                            Convert.ToSingle(point.GetValue(yTag + ">0>_text") ?? "0")) * DbBase.ScaleFactor);
                }
                surfaces.Add(outline);
            }
        }

        /// <summary>
        /// A material usage when PREFIX + MATERIAL_KEY is given, else a colour usage when PREFIX + COLOR
        /// is given, else null.
        /// </summary>
        public static MaterialUsageBase CreateMaterialOrColor(XMLMiniReader.XMLNode node, string prefix = "", float selfIllum = 0f)
        {
            if (node == null)
                return null;
            if (node.GetValue(prefix + "MATERIAL_KEY>0>_text") != null)
                return DbMaterialUsage.CreateMaterial(node, prefix, selfIllum);
            string color = node.GetValue(prefix + "COLOR>0>_text");
            return string.IsNullOrEmpty(color) ? null : new ColorUsage(color, selfIllum);
        }

        /// <summary>A shared plain material of the colour, made once until unloadColorMaterials.</summary>
        internal static Material GetColorMaterial(string hex, Color color, float selfIllum)
        {
            string key = hex + "_" + selfIllum;
            Material material;
            if (!m_colorMaterials.TryGetValue(key, out material) || material == null)
            {
                material = new Material(Shader.Find(selfIllum > 0 ? "Self-Illumin/Diffuse" : "Diffuse"));
                material.name = "color_" + key;
                material.color = color;
                m_colorMaterials[key] = material;
            }
            return material;
        }

        /// <summary>Destroys the cached colour materials.</summary>
        public static void unloadColorMaterials()
        {
            foreach (var material in m_colorMaterials.Values)
            {
                if (material != null)
                    UnityEngine.Object.Destroy(material);
            }
            m_colorMaterials.Clear();
        }
    }
}
