// Stand-in for the game engine's asset bundles and their cache (UnityEngine.AssetBundle, Caching).
//
// Bundle text format (what WWW.assetBundle reads; the stand-in server's bundle files are written in it).
// One entry a line, tokens separated by blanks, numbers with a '.' decimal point, lines starting with '#'
// and empty lines are skipped:
//   object NAME
//       the bundle's main asset is a GameObject asset (outside the scene) named NAME
//   child PATH MATERIALNAME X Y Z SX SY SZ
//       a child of that object at local position X Y Z (PATH "a/b" nests, missing intermediate objects are
//       created at the origin) holding a placeholder box mesh of size SX SY SZ centred on the child, in a
//       MeshFilter + MeshRenderer whose material (plain white, shader "Diffuse") is named MATERIALNAME;
//       children naming the same material share one Material
//   material NAME R G B
//       the bundle's main asset is a Material named NAME of colour R G B (0..1)
// The first object or material line sets the main asset; a text without one is no bundle.
using System.Globalization;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		public Object mainAsset { get; private set; }

		/// <summary>Reads a bundle in the text format above; null when the text holds no main asset.</summary>
		public static AssetBundle Parse(string text, string name)
		{
			GameObject root = null;
			Object main = null;
			var materials = new Dictionary<string, Material>();
			foreach (string raw in (text ?? "").Split('\n'))
			{
				string[] t = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (t.Length == 0 || t[0].StartsWith("#")) continue;
				if (t[0] == "object" && t.Length == 2 && main == null)
				{
					main = root = GameObject.CreateAsset(t[1]);
				}
				else if (t[0] == "material" && t.Length == 5 && main == null && Floats(t, 2, 3, out float[] c))
				{
					main = NewMaterial(t[1], new Color(c[0], c[1], c[2]));
				}
				else if (t[0] == "child" && t.Length == 9 && root != null && Floats(t, 3, 6, out float[] v))
				{
					if (!materials.TryGetValue(t[2], out Material mat)) materials[t[2]] = mat = NewMaterial(t[2], Color.white);
					AddBox(root.transform, t[1], mat, new Vector3(v[0], v[1], v[2]), new Vector3(v[3], v[4], v[5]));
				}
			}
			if (main == null) return null;
			return new AssetBundle { name = name, mainAsset = main };
		}

		static bool Floats(string[] t, int start, int count, out float[] values)
		{
			values = new float[count];
			for (int i = 0; i < count; i++)
			{
				if (!float.TryParse(t[start + i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
			}
			return true;
		}

		static Material NewMaterial(string name, Color color)
		{
			var m = new Material(Shader.Find("Diffuse"));
			m.name = name;
			m.color = color;
			return m;
		}

		static void AddBox(Transform root, string path, Material mat, Vector3 position, Vector3 size)
		{
			Transform cur = root;
			foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Transform next = cur.Find(part);
				if (next == null)
				{
					next = new GameObject(part).transform;
					next.parent = cur;
					next.localPosition = Vector3.zero;
				}
				cur = next;
			}
			cur.localPosition = position;
			cur.gameObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size);
			cur.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
		}

		/// <summary>A box of the given size centred on the origin: 24 vertices (4 a face), 12 triangles.</summary>
		static Mesh BoxMesh(Vector3 size)
		{
			Vector3 h = size * 0.5f;
			Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
			var verts = new List<Vector3>();
			var tris = new List<int>();
			foreach (Vector3 n in normals)
			{
				// two axes across the face with u x v = n; clockwise seen from outside, as the engine's front faces
				Vector3 u = n.y != 0f ? Vector3.right : Vector3.up;
				Vector3 v = Vector3.Cross(n, u);
				int b = verts.Count;
				foreach (var c in new[] { new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(1, -1) })
				{
					Vector3 p = n + u * c.x + v * c.y;
					verts.Add(Vector3.Scale(p, h));
				}
				tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
			}
			var mesh = new Mesh();
			mesh.name = "Box";
			mesh.vertices = verts.ToArray();
			mesh.triangles = tris.ToArray();
			return mesh;
		}

		/// <summary>Lets go of the bundle; with true the loaded main asset is destroyed too.</summary>
		public void Unload(bool unloadAllLoadedObjects)
		{
			if (unloadAllLoadedObjects && mainAsset != null) Destroy(mainAsset);
			mainAsset = null;
		}
	}

	/// <summary>The bundle cache of WWW.LoadFromCacheOrDownload, in memory, keyed by url and version.</summary>
	public static class Caching
	{
		static readonly Dictionary<string, byte[]> s_cache = new Dictionary<string, byte[]>();

		internal static byte[] Get(string key)
		{
			lock (s_cache) { return s_cache.TryGetValue(key, out byte[] b) ? b : null; }
		}

		internal static void Put(string key, byte[] bytes)
		{
			lock (s_cache) { s_cache[key] = bytes; }
		}

		public static bool IsVersionCached(string url, int version) => Get(url + "#" + version) != null;

		public static long spaceOccupied
		{
			get { lock (s_cache) { return s_cache.Values.Sum(b => (long)b.Length); } }
		}

		public static bool CleanCache()
		{
			lock (s_cache) { s_cache.Clear(); }
			return true;
		}
	}
}
