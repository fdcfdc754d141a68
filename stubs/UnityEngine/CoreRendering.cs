// Stands in for the game engine's rendering and scene-component types (UnityEngine: Mesh, MeshFilter,
// Renderer, MeshRenderer, Material, Shader, Texture, Texture2D, TextAsset, Camera, Light, RenderSettings,
// QualitySettings, AudioListener, AudioClip, Collider, BoxCollider, MeshCollider). Nothing is drawn: the
// objects hold what they are given, and renderer and collider bounds are computed for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
	public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
	public enum LightType { Spot, Directional, Point, Area }
	public enum LightShadows { None, Hard, Soft }
	public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }

	public sealed class Mesh : Object
	{
		Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
		Vector2[] m_uv = new Vector2[0];
		int[] m_triangles = new int[0];
		Bounds m_bounds;

		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

		public Vector3[] vertices { get { return Copy(m_vertices); } set { m_vertices = Copy(value); RecalculateBounds(); } }
		public Vector3[] normals { get { return Copy(m_normals); } set { m_normals = Copy(value); } }
		public Vector2[] uv { get { return Copy(m_uv); } set { m_uv = Copy(value); } }
		public int vertexCount { get { return m_vertices.Length; } }
		public Bounds bounds { get { return m_bounds; } set { m_bounds = value; } }

		public int[] triangles
		{
			get { return Copy(m_triangles); }
			set
			{
				if (value != null && value.Any(i => i < 0 || i >= m_vertices.Length))
					Debug.LogError("Mesh.triangles is out of bounds for mesh '" + name + "' (" + m_vertices.Length + " vertices)");
				else { m_triangles = Copy(value); RecalculateBounds(); }
			}
		}

		public void Clear()
		{
			m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0]; m_triangles = new int[0];
			m_bounds = new Bounds();
		}

		public void RecalculateBounds()
		{
			if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
			Vector3 min = m_vertices[0], max = m_vertices[0];
			foreach (var v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
			m_bounds = new Bounds((min + max) * 0.5f, max - min);
		}

		/// <summary>Area-weighted face normals summed per vertex (front faces wind clockwise).</summary>
		public void RecalculateNormals()
		{
			var n = new Vector3[m_vertices.Length];
			var t = m_triangles;
			for (int i = 0; i + 2 < t.Length; i += 3)
			{
				Vector3 a = m_vertices[t[i]], b = m_vertices[t[i + 1]], c = m_vertices[t[i + 2]];
				var f = Vector3.Cross(b - a, c - a);
				n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
			}
			for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
			m_normals = n;
		}

		internal static Mesh Primitive(PrimitiveType type)
		{
			var m = new Mesh { name = type.ToString() };
			var v = new List<Vector3>();
			var uv = new List<Vector2>();
			var t = new List<int>();
			void Quad(Vector3 c, Vector3 right, Vector3 up)
			{
				int s = v.Count;
				v.Add(c - right - up); v.Add(c - right + up); v.Add(c + right + up); v.Add(c + right - up);
				uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
				t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
			}
			switch (type)
			{
				case PrimitiveType.Quad:
					Quad(Vector3.zero, new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0));
					break;
				case PrimitiveType.Plane:
					Quad(Vector3.zero, new Vector3(5f, 0, 0), new Vector3(0, 0, 5f));
					break;
				case PrimitiveType.Sphere:
				case PrimitiveType.Capsule:
				case PrimitiveType.Cylinder:
					const int rings = 12, segs = 24;
					for (int r = 0; r <= rings; r++)
					{
						float th = Mathf.PI * r / rings;
						for (int s = 0; s <= segs; s++)
						{
							float ph = 2f * Mathf.PI * s / segs;
							v.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f);
							uv.Add(new Vector2((float)s / segs, 1f - (float)r / rings));
						}
					}
					for (int r = 0; r < rings; r++)
						for (int s = 0; s < segs; s++)
						{
							int a = r * (segs + 1) + s, b = a + segs + 1;
							t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
						}
					break;
				default:
					Vector3 x = new Vector3(0.5f, 0, 0), y = new Vector3(0, 0.5f, 0), z = new Vector3(0, 0, 0.5f);
					Quad(-z, x, y); Quad(z, -x, y); Quad(x, z, y); Quad(-x, -z, y); Quad(y, x, z); Quad(-y, x, -z);
					break;
			}
			m.vertices = v.ToArray();
			m.uv = uv.ToArray();
			m.triangles = t.ToArray();
			m.RecalculateNormals();
			return m;
		}
	}

	public sealed class MeshFilter : Component
	{
		Mesh m_mesh;
		[NonSerialized] bool m_ownMesh;

		public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; m_ownMesh = false; } }

		/// <summary>The filter's own mesh: a shared mesh is copied the first time it is read here.</summary>
		public Mesh mesh
		{
			get
			{
				if (m_mesh != null && !m_ownMesh)
				{
					var copy = (Mesh)m_mesh.CloneAsset();
					copy.name = m_mesh.name + " Instance";
					m_mesh = copy;
					m_ownMesh = true;
				}
				return m_mesh;
			}
			set { m_mesh = value; m_ownMesh = true; }
		}
	}

	public class Renderer : Component
	{
		bool m_enabled = true;
		Material[] m_materials = new Material[0];
		[NonSerialized] HashSet<Material> m_owned = new HashSet<Material>();

		public bool enabled { get { return m_enabled; } set { m_enabled = value; } }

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

		public Material material
		{
			get
			{
				if (m_materials.Length == 0 || m_materials[0] == null) return null;
				return m_materials[0] = Own(m_materials[0]);
			}
			set { sharedMaterial = value; if (value != null) m_owned.Add(value); }
		}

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
				if (!s_shaders.TryGetValue(name, out var s) || s.m_destroyed) s_shaders[name] = s = new Shader { name = name };
				return s;
			}
		}

	}

	public class Material : Object
	{
		Shader m_shader;
		Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
		Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
		Dictionary<string, float> m_floats = new Dictionary<string, float>();

		public Material(Shader shader) { m_shader = shader; }
		public Material(Material source) { CopyPropertiesFromMaterial(source); m_shader = source.m_shader; name = source.name; }

		static Material s_default;
		internal static Material Default
		{
			get
			{
				if (s_default == null) s_default = new Material(Shader.Find("Diffuse")) { name = "Default-Material" };
				return s_default;
			}
		}

		public Shader shader { get { return m_shader; } set { m_shader = value; } }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

		public void SetColor(string n, Color c) { m_colors[n] = c; }
		public Color GetColor(string n) { return m_colors.TryGetValue(n, out var c) ? c : (n == "_Color" ? Color.white : Color.clear); }
		public void SetTexture(string n, Texture t) { m_textures[n] = t; }
		public Texture GetTexture(string n) { return m_textures.TryGetValue(n, out var t) ? t : null; }
		public void SetFloat(string n, float v) { m_floats[n] = v; }
		public float GetFloat(string n) { return m_floats.TryGetValue(n, out var v) ? v : 0f; }

		void CopyPropertiesFromMaterial(Material m)
		{
			m_colors = new Dictionary<string, Color>(m.m_colors);
			m_textures = new Dictionary<string, Texture>(m.m_textures);
			m_floats = new Dictionary<string, float>(m.m_floats);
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
		public virtual int width { get { return m_width; } set { m_width = value; } }
		public virtual int height { get { return m_height; } set { m_height = value; } }
	}

	public sealed class Texture2D : Texture
	{
		Color32[] m_pixels;
		public TextureFormat format { get; private set; }

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			m_width = width; m_height = height; this.format = format;
		}

		Color32[] Pixels { get { return m_pixels ?? (m_pixels = new Color32[Math.Max(0, m_width * m_height)]); } }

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
		public TextAsset() { text = ""; }
		/// <summary>Stand-in only: a text asset the host makes from a name and its text.</summary>
		public TextAsset(string name, string text) { this.name = name; this.text = text ?? ""; }
		public string text { get; private set; }
		public byte[] bytes { get { return System.Text.Encoding.UTF8.GetBytes(text); } }
		public override string ToString() { return text; }
	}

	public class AudioClip : Object
	{
		public float length { get { return 0f; } }
	}

	public class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1f;
		public static bool pause { get; set; }
	}

	public class Camera : Behaviour
	{
		internal static readonly List<Camera> s_cameras = new List<Camera>();
		float m_aspect = -1f;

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

		public static Camera current { get { return main; } }
		public static Camera[] allCameras { get { s_cameras.RemoveAll(c => c.m_destroyed); return s_cameras.Where(c => c.m_onEnabled).ToArray(); } }

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public float depth { get; set; }

		public float aspect { get { return m_aspect > 0f ? m_aspect : (float)Math.Max(1, Screen.width) / Math.Max(1, Screen.height); } set { m_aspect = value; } }

	}

	public class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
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

	public class Collider : Component
	{
		bool m_enabled = true;
		public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		public override Bounds bounds
		{
			get
			{
				Vector3 e = size * 0.5f, c = center;
				var corners = new List<Vector3>();
				for (int i = 0; i < 8; i++) corners.Add(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
				return Engine.WorldBounds(transform, corners.ToArray());
			}
		}
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }

		public MeshCollider()
		{
			var mf = gameObject == null ? null : gameObject.GetComponent<MeshFilter>();
			if (mf != null) sharedMesh = mf.sharedMesh;
		}

		public override Bounds bounds { get { return Engine.WorldBounds(transform, sharedMesh == null ? null : sharedMesh.vertices); } }
	}

}
