using System.Collections.Generic;
using Clipper2Lib;
using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// A flat polygon that becomes one mesh: holes and cutter surfaces are subtracted from it (they may
    /// cross its edge), the rest is triangulated (both with Clipper2) and faced along its normal. UVs
    /// are in the plane's own units, measured from the first vertex and shifted by the offset, so
    /// faces given matching offsets line up.
    /// </summary>
    public class TessPlane
    {
        /// <summary>Decimal digits of scene units the polygon clipper keeps (1/100 mm).</summary>
        private const int Precision = 5;

        private readonly string m_type;
        private readonly string m_name;
        private readonly List<Vector3> m_outline;
        private readonly List<List<Vector3>> m_holes = new List<List<Vector3>>();
        private readonly Vector3 m_normal;
        private readonly Vector3 m_axisU;
        private readonly Vector3 m_axisV;
        private readonly Vector2 m_uvOffset;
        private readonly Vector3 m_position = Vector3.zero;
        private readonly Quaternion m_rotation = Quaternion.identity;

        /// <summary>
        /// A 2D outline in its own x/y plane facing -z (+z when flipped), like a quad, placed by an
        /// Euler rotation and a position. UVs are the outline's x/y.
        /// </summary>
        /// <param name="isMerged">Lightmap merging is not done; accepted for the callers' sake.</param>
        public TessPlane(List<Vector2> vertices, string type, string name, Vector3 eulerRotation, Vector3 position,
                         MaterialUsageBase material, Vector2 uvOffset, List<List<Vector2>> holes, bool flip, bool isMerged)
            : this(type, name, material, uvOffset, To3d(vertices))
        {
            if (holes != null)
            {
                foreach (var hole in holes)
                    m_holes.Add(To3d(hole));
            }
            m_normal = flip ? Vector3.forward : Vector3.back;
            m_axisU = Vector3.right;
            m_axisV = Vector3.up;
            m_position = position;
            m_rotation = Quaternion.Euler(eulerRotation);
        }

        /// <summary>
        /// A 3D face facing along the right-hand normal of its winding (reversed when flipped), minus
        /// the cutter surfaces that lie in its plane.
        /// </summary>
        /// <param name="supportCutOutSurf">When false the cutter surfaces are ignored.</param>
        public TessPlane(List<Vector3> face, bool flip, string type, string name, MaterialUsageBase material, Vector2 uvOffset,
                         List<List<Vector3>> cutterSurfaces, bool supportCutOutSurf)
            : this(type, name, material, uvOffset, face)
        {
            Vector3 winding = Utils.CalculateNormalVector(face, false);
            if (cutterSurfaces != null && supportCutOutSurf)
            {
                // Like holes, cutters wind against the face. They are turned in place: DbWall
                // builds the hole insides from the same lists afterwards and faces them by it.
                foreach (var cutter in cutterSurfaces)
                {
                    if (cutter != null && Vector3.Dot(Utils.CalculateNormalVector(cutter, false), winding) > 0)
                        cutter.Reverse();
                }
                m_holes.AddRange(cutterSurfaces);
            }
            m_normal = winding.normalized * (flip ? -1f : 1f);
            SetAxes(m_normal, out m_axisU, out m_axisV);
        }

        /// <summary>A 3D polygon with holes facing along the given normal (reversed when flipped).</summary>
        public TessPlane(List<Vector3> vertices, Vector3 normal, string type, string name, MaterialUsageBase material, Vector2 uvOffset,
                         List<List<Vector3>> holes, bool flip)
            : this(type, name, material, uvOffset, vertices)
        {
            if (holes != null)
                m_holes.AddRange(holes);
            m_normal = normal.normalized * (flip ? -1f : 1f);
            SetAxes(m_normal, out m_axisU, out m_axisV);
        }

        private TessPlane(string type, string name, MaterialUsageBase material, Vector2 uvOffset, List<Vector3> outline)
        {
            m_type = type;
            m_name = name;
            Material = material;
            m_uvOffset = uvOffset;
            m_outline = outline;
        }

        public MaterialUsageBase Material { get; set; }

        /// <summary>
        /// Builds the mesh and adds it as a new GameObject under parent, named TYPE_NAME, with a
        /// renderer of the material's Unity material (none without a material, e.g. for invisible
        /// barriers) and, when asked, a collider. Returns its transform, or null when nothing is left
        /// of the polygon.
        /// </summary>
        public Transform CreateMeshAndAdd(Transform parent, bool addCollider)
        {
            Mesh mesh = CreateMesh();
            if (mesh == null)
                return null;

            var go = new GameObject(m_type + "_" + m_name);
            Transform t = go.transform;
            t.parent = parent;
            t.localPosition = m_position;
            t.localRotation = m_rotation;
            t.localScale = Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (Material != null)
                go.AddComponent<MeshRenderer>().sharedMaterial = Material.GetUnityMaterial();
            if (addCollider)
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return t;
        }

        private Mesh CreateMesh()
        {
            if (m_outline == null || m_outline.Count < 3 || m_normal == Vector3.zero)
                return null;

            Vector3 origin = m_outline[0];
            var subject = new PathsD { ToPath(m_outline, origin) };
            var clip = new PathsD();
            foreach (var hole in m_holes)
            {
                if (hole != null && hole.Count >= 3)
                    clip.Add(ToPath(hole, origin));
            }

            PathsD triangles;
            PathsD remaining = Clipper.Difference(subject, clip, FillRule.NonZero, Precision);
            if (remaining.Count == 0 || Clipper.Triangulate(remaining, Precision, out triangles, true) != TriangulateResult.success)
                return null;

            // Each triangle is wound so that its front (Vector3.Cross of its edges) faces the normal.
            bool axesFaceNormal = Vector3.Dot(Vector3.Cross(m_axisU, m_axisV), m_normal) > 0;
            var index = new Dictionary<(double, double), int>();
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();
            foreach (var triangle in triangles)
            {
                if (triangle.Count != 3)
                    continue;
                bool reverse = (Clipper.Area(triangle) > 0) != axesFaceNormal;
                for (int i = 0; i < 3; ++i)
                {
                    PointD p = triangle[reverse ? (3 - i) % 3 : i];
                    int k;
                    if (!index.TryGetValue((p.x, p.y), out k))
                    {
                        k = vertices.Count;
                        index[(p.x, p.y)] = k;
                        float u = (float)p.x;
                        float v = (float)p.y;
                        // Back onto the plane through the first vertex (the axes may leave it when the
                        // plane is tilted slightly from horizontal).
                        float w = -(u * Vector3.Dot(m_axisU, m_normal) + v * Vector3.Dot(m_axisV, m_normal));
                        vertices.Add(origin + m_axisU * u + m_axisV * v + m_normal * w);
                        uvs.Add(new Vector2(u, v) + m_uvOffset);
                    }
                    indices.Add(k);
                }
            }

            var normals = new Vector3[vertices.Count];
            for (int i = 0; i < normals.Length; ++i)
                normals[i] = m_normal;

            var mesh = new Mesh();
            mesh.name = m_type + "_" + m_name;
            mesh.vertices = vertices.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.normals = normals;
            mesh.triangles = indices.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The polygon in plane coordinates (u, v) measured from origin, counter-clockwise.</summary>
        private PathD ToPath(List<Vector3> polygon, Vector3 origin)
        {
            var path = new PathD(polygon.Count);
            foreach (var p in polygon)
            {
                Vector3 d = p - origin;
                path.Add(new PointD(Vector3.Dot(d, m_axisU), Vector3.Dot(d, m_axisV)));
            }
            if (Clipper.Area(path) < 0)
                path.Reverse();
            return path;
        }

        /// <summary>
        /// Texture axes of a plane: x and z for a horizontal one, otherwise horizontal u to the right
        /// when looking at the front and v upwards along the plane.
        /// </summary>
        private static void SetAxes(Vector3 normal, out Vector3 u, out Vector3 v)
        {
            if (normal == Vector3.zero || Mathf.Abs(normal.y) > 0.999f)
            {
                u = Vector3.right;
                v = Vector3.forward;
                return;
            }
            u = Vector3.Cross(normal, Vector3.up).normalized;
            v = Vector3.Cross(u, normal);
        }

        private static List<Vector3> To3d(List<Vector2> polygon)
        {
            var result = new List<Vector3>(polygon.Count);
            foreach (var p in polygon)
                result.Add(new Vector3(p.x, p.y, 0f));
            return result;
        }
    }
}
