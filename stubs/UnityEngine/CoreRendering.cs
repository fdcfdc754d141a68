// Stands in for the game engine's rendering and scene-component types (UnityEngine: Mesh, MeshFilter,
// Renderer, MeshRenderer, Material, Shader, Texture, Texture2D, TextAsset, Camera, Light, RenderSettings,
// QualitySettings, AudioListener, AudioClip, BoxCollider, MeshCollider, CharacterController). Nothing is
// drawn: the objects hold what they are given, and renderer bounds and walker moves are computed for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Imitates the engine's rendering and collider types. Mesh arrays are copied on every get and
	/// set. Renderers make instance materials lazily through Own. CharacterController.Move turns
	/// the triangles of all MeshColliders into world space and ray-casts against them.
	/// </summary>
	public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
	public enum LightType { Directional, Point }
	public enum LightShadows { None, Soft }
	public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

	public sealed class Mesh : Object
	{
		Vector3[] m_vertices = new Vector3[0];
		Vector3[] m_normals = new Vector3[0];
		Vector2[] m_uv = new Vector2[0];
		int[] m_triangles = new int[0];

		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

		public Vector3[] vertices { get { return Copy(m_vertices); } set { m_vertices = Copy(value); } }
		public Vector3[] normals { get { return Copy(m_normals); } set { m_normals = Copy(value); } }
		public Vector2[] uv { get { return Copy(m_uv); } set { m_uv = Copy(value); } }
		public int vertexCount { get { return m_vertices.Length; } }

		public int[] triangles
		{
			get { return Copy(m_triangles); }
			set
			{
				if (value != null && value.Any(i => i < 0 || i >= m_vertices.Length))
					Debug.LogError("Mesh.triangles is out of bounds for mesh '" + name + "' (" + m_vertices.Length + " vertices)");
				else m_triangles = Copy(value);
			}
		}

		// Nothing reads a mesh's own bounds here (renderer bounds come from the vertices).
		public void RecalculateBounds() { }

		internal static Mesh Primitive(PrimitiveType type)
		{
			// Unlike Unity's built-in sphere, this mesh has no normals or UVs, only vertices and
			// triangles.
			var m = new Mesh { name = type.ToString() };
			var v = new List<Vector3>();
			var t = new List<int>();
			// a sphere of diameter 1
			const int rings = 12, segs = 24;
			for (int r = 0; r <= rings; r++)
			{
				float th = Mathf.PI * r / rings;
				for (int s = 0; s <= segs; s++)
				{
					float ph = 2f * Mathf.PI * s / segs;
					v.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f);
				}
			}
			for (int r = 0; r < rings; r++)
				for (int s = 0; s < segs; s++)
				{
					int a = r * (segs + 1) + s, b = a + segs + 1;
					t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
				}
			m.vertices = v.ToArray();
			m.triangles = t.ToArray();
			return m;
		}
	}

	public sealed class MeshFilter : Component
	{
		Mesh m_mesh;

		public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
	}

	public class Renderer : Component
	{
		Material[] m_materials = new Material[0];
		[NonSerialized] HashSet<Material> m_owned = new HashSet<Material>();

		Material Own(Material m)
		{
			if (m == null || m_owned.Contains(m)) return m;
			var inst = new Material(m) { name = m.name + " (Instance)" };
			m_owned.Add(inst);
			return inst;
		}

		public Material sharedMaterial
		{
			get { return m_materials.Length > 0 ? m_materials[0] : null; }
			set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
		}

		/// <summary>
		/// Write-only here; Unity also has a getter, which returns a copy owned by the renderer.
		/// </summary>
		public Material material { set { sharedMaterial = value; if (value != null) m_owned.Add(value); } }

		public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); } }

		public Material[] materials
		{
			get
			{
				for (int i = 0; i < m_materials.Length; i++) m_materials[i] = Own(m_materials[i]);
				return (Material[])m_materials.Clone();
			}
			set
			{
				sharedMaterials = value;
				foreach (var m in m_materials) if (m != null) m_owned.Add(m);
			}
		}

		/// <summary>World-space box around the mesh's vertices as placed by the transform.</summary>
		public Bounds bounds
		{
			get
			{
				var mf = gameObject.GetComponent<MeshFilter>();
				var mesh = mf == null ? null : mf.sharedMesh;
				return Engine.WorldBounds(transform, mesh == null ? null : mesh.vertices);
			}
		}
	}

	public class MeshRenderer : Renderer { }

	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

		/// <summary>Every name is known: the engine draws nothing, so a shader is just its name.</summary>
		public static Shader Find(string name)
		{
			if (name == null) return null;
			lock (s_shaders)
			{
				// Unity returns null for a shader it cannot find; here any name yields a shader,
				// cached until that shader is destroyed.
				if (!s_shaders.TryGetValue(name, out var s) || s.m_destroyed) s_shaders[name] = s = new Shader { name = name };
				return s;
			}
		}
	}

	public class Material : Object
	{
		Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

		/// <summary>
		/// The shader argument is dropped and the new material starts with no colours, whereas a
		/// Unity material keeps its shader.
		/// </summary>
		public Material(Shader shader) { }
		public Material(Material source) { CopyPropertiesFromMaterial(source); name = source.name; }

		static Material s_default;
		internal static Material Default
		{
			get
			{
				if (s_default == null) s_default = new Material(Shader.Find("Diffuse")) { name = "Default-Material" };
				return s_default;
			}
		}

		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

		public void SetColor(string n, Color c) { m_colors[n] = c; }
		public Color GetColor(string n) { return m_colors.TryGetValue(n, out var c) ? c : (n == "_Color" ? Color.white : Color.clear); }

		void CopyPropertiesFromMaterial(Material m)
		{
			m_colors = new Dictionary<string, Color>(m.m_colors);
		}

		internal override Object CloneAsset()
		{
			var m = (Material)base.CloneAsset();
			m.CopyPropertiesFromMaterial(this);
			return m;
		}
	}

	public class Texture : Object
	{
		protected int m_width, m_height;
		public int width { get { return m_width; } }
		public int height { get { return m_height; } }
	}

	public sealed class Texture2D : Texture
	{
		Color32[] m_pixels;
		public TextureFormat format { get; private set; }

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			// The mipmap flag is ignored.
			m_width = width; m_height = height; this.format = format;
		}

		Color32[] Pixels { get { return m_pixels ?? (m_pixels = new Color32[Math.Max(0, m_width * m_height)]); } }

		/// <summary>
		/// Does nothing; Unity uploads the pixel changes to the GPU here.
		/// </summary>
		public void Apply() { }

		/// <summary>Reads the (blank, black) screen into the texture.</summary>
		public void ReadPixels(Rect source, int destX, int destY)
		{
			for (int y = 0; y < (int)source.height; y++)
				for (int x = 0; x < (int)source.width; x++)
					if (destX + x < m_width && destY + y < m_height) Pixels[(destY + y) * m_width + destX + x] = new Color32(0, 0, 0, 255);
		}

		public byte[] EncodeToPNG()
		{
			bool alpha = format != TextureFormat.RGB24;
			int bpp = alpha ? 4 : 3;
			var raw = new MemoryStream();
			var px = Pixels;
			for (int y = m_height - 1; y >= 0; y--)
			{
				raw.WriteByte(0);
				for (int x = 0; x < m_width; x++)
				{
					var p = px[y * m_width + x];
					raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b);
					if (alpha) raw.WriteByte(p.a);
				}
			}
			var z = new MemoryStream();
			using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
			var png = new MemoryStream();
			png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
			var ihdr = new byte[13];
			Be(ihdr, 0, m_width); Be(ihdr, 4, m_height);
			ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
			Chunk(png, "IHDR", ihdr);
			Chunk(png, "IDAT", z.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

		static void Chunk(Stream s, string type, byte[] data)
		{
			var head = new byte[8];
			Be(head, 0, data.Length);
			for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
			s.Write(head, 0, 8);
			s.Write(data, 0, data.Length);
			uint crc = 0xFFFFFFFF;
			foreach (var b in head.Skip(4).Concat(data))
			{
				crc ^= b;
				for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
			}
			var c = new byte[4];
			Be(c, 0, (int)~crc);
			s.Write(c, 0, 4);
		}
	}

	public class TextAsset : Object
	{
		/// <summary>Stand-in only: a text asset the host makes from a name and its text.</summary>
		public TextAsset(string name, string text) { this.name = name; this.text = text ?? ""; }
		public string text { get; private set; }
		public override string ToString() { return text; }
	}

	public class AudioClip : Object
	{
	}

	public class AudioListener : Behaviour
	{
	}

	public class Camera : Behaviour
	{
		internal static readonly List<Camera> s_cameras = new List<Camera>();

		public Camera() { s_cameras.Add(this); }

		/// <summary>The first enabled camera tagged "MainCamera" in the scene.</summary>
		public static Camera main
		{
			get
			{
				s_cameras.RemoveAll(c => c.m_destroyed);
				return s_cameras.FirstOrDefault(c => c.m_onEnabled && c.gameObject.CompareTag("MainCamera"));
			}
		}

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

		public float aspect { get { return (float)Math.Max(1, Screen.width) / Math.Max(1, Screen.height); } }
	}

	public class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public float intensity { get; set; } = 1f;
		public LightShadows shadows { get; set; }
		public float shadowStrength { get; set; } = 1f;
		public float shadowBias { get; set; } = 0.05f;
		public float shadowSoftness { get; set; } = 4f;
		public float shadowSoftnessFade { get; set; } = 1f;
	}

	public static class RenderSettings
	{
		public static Color ambientLight { get; set; }
		internal static void Reset() { ambientLight = new Color(0.2f, 0.2f, 0.2f); }
		static RenderSettings() { Reset(); }
	}

	public static class QualitySettings
	{
		public static float shadowDistance { get; set; }
		public static int shadowCascades { get; set; }
		internal static void Reset() { shadowDistance = 150f; shadowCascades = 4; }
		static QualitySettings() { Reset(); }
	}

	public class BoxCollider : Component
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
	}

	public class MeshCollider : Component
	{
		Mesh m_mesh;

		/// Unset, it is the mesh of the object's MeshFilter, as when the engine adds the collider.
		public Mesh sharedMesh
		{
			get
			{
				if (m_mesh != null) return m_mesh;
				MeshFilter filter = GetComponent<MeshFilter>();
				return filter != null ? filter.sharedMesh : null;
			}
			set { m_mesh = value; }
		}
	}

	/// A walker's collider; its position is the figure's feet. Move sweeps the body (from stepOffset
	/// to height above the feet) along the motion's horizontal part and stops it radius short of the
	/// first triangle of an active MeshCollider that it would cross; the figure then stands on the
	/// highest MeshCollider surface under its centre or leading edge that is at most stepOffset above
	/// its feet (none: it keeps its height). No other physics.
	public class CharacterController : Component
	{
		public float radius = 0.5f;
		public float height = 2f;
		public float stepOffset = 0.3f;

		/// <summary>
		/// Returns nothing, whereas Unity's Move returns CollisionFlags.
		/// </summary>
		public void Move(Vector3 motion)
		{
			List<Vector3> triangles = ColliderTriangles();
			Vector3 feet = transform.position;
			Vector3 flat = new Vector3(motion.x, 0f, motion.z);
			float length = flat.magnitude;
			Vector3 direction = length > 0f ? flat / length : Vector3.zero;
			for (int i = 0; i < 3 && length > 0f; i++)
			{
				Vector3 from = feet + Vector3.up * Mathf.Lerp(stepOffset + 0.01f, height - 0.01f, i / 2f);
				length = Mathf.Min(length, Mathf.Max(0f, Cast(triangles, from, direction) - radius));
			}
			feet += direction * length + Vector3.up * motion.y;
			float ground = float.NegativeInfinity;
			foreach (Vector3 at in new[] { feet, feet + direction * radius })
				ground = Mathf.Max(ground, at.y + stepOffset - Cast(triangles, at + Vector3.up * stepOffset, Vector3.down));
			if (!float.IsInfinity(ground)) feet.y = ground;
			transform.position = feet;
		}

		/// The world corners of every triangle of the active MeshColliders, three by three.
		static List<Vector3> ColliderTriangles()
		{
			List<Vector3> corners = new List<Vector3>();
			foreach (MeshCollider collider in Object.FindObjectsOfType<MeshCollider>())
			{
				Mesh mesh = collider.sharedMesh;
				if (mesh == null) continue;
				Vector3[] vertices = mesh.vertices;
				Matrix4x4 toWorld = collider.transform.localToWorldMatrix;
				foreach (int index in mesh.triangles) corners.Add(toWorld.MultiplyPoint3x4(vertices[index]));
			}
			return corners;
		}

		/// Distance along the ray to the nearest triangle it crosses, from either side (infinity if none).
		static float Cast(List<Vector3> corners, Vector3 from, Vector3 direction)
		{
			float nearest = float.PositiveInfinity;
			for (int i = 0; i + 2 < corners.Count; i += 3)
			{
				Vector3 edge1 = corners[i + 1] - corners[i], edge2 = corners[i + 2] - corners[i];
				Vector3 p = Vector3.Cross(direction, edge2);
				float det = Vector3.Dot(edge1, p);
				if (Mathf.Abs(det) < 1e-9f) continue;
				Vector3 s = from - corners[i];
				Vector3 q = Vector3.Cross(s, edge1);
				float u = Vector3.Dot(s, p) / det, v = Vector3.Dot(direction, q) / det, t = Vector3.Dot(edge2, q) / det;
				if (u >= 0f && v >= 0f && u + v <= 1f && t >= 0f && t < nearest) nearest = t;
			}
			return nearest;
		}
	}

}
