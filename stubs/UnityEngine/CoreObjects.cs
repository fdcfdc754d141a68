// Stands in for the game engine's object model (UnityEngine: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform), its attributes and enums, Debug, Time and Resources.
// The player loop, coroutines, Instantiate and Destroy live in CoreLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Imitates the engine's object model. A GameObject keeps its components in a list headed by
	/// its Transform. The Transform parent tree decides whether an object is active and whether it
	/// is in the scene. A component finds its GameObject through Engine.s_constructingFor, which
	/// the GameObject constructor sets only while it creates the Transform. == treats a destroyed
	/// object as null. Objects that are neither GameObjects nor components go into a weak list,
	/// which UnloadUnusedAssets prunes.
	/// </summary>
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
	/// <summary>
	/// Only Sphere exists here; Unity's enum also has Capsule, Cylinder, Cube, Plane and Quad.
	/// </summary>
	public enum PrimitiveType { Sphere }

	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
	}

	public class Object
	{
		static int s_nextId;
		internal static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
		int m_instanceId;
		[NonSerialized] internal bool m_destroyed;
		string m_name = "";

		public Object()
		{
			m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId);
			if (!(this is GameObject) && !(this is Component)) Track(this);
		}

		internal static void Track(Object o)
		{
			lock (s_assets)
			{
				if (s_assets.Count >= 4096 && (s_assets.Count & 1023) == 0) s_assets.RemoveAll(w => !w.TryGetTarget(out _));
				s_assets.Add(new WeakReference<Object>(o));
			}
		}

		public string name { get { return GetName(); } set { SetName(value); } }
		internal virtual string GetName() { return m_name; }
		internal virtual void SetName(string value) { m_name = value ?? ""; }
		public int GetInstanceID() { return m_instanceId; }

		/// <summary>Copy used by Instantiate for objects that are not GameObjects or components.</summary>
		internal virtual Object CloneAsset()
		{
			var o = (Object)MemberwiseClone();
			o.m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId);
			Track(o);
			return o;
		}

		static bool CompareBaseObjects(Object a, Object b)
		{
			bool aNull = (object)a == null, bNull = (object)b == null;
			if (aNull && bNull) return true;
			if (bNull) return a.m_destroyed;
			if (aNull) return b.m_destroyed;
			return ReferenceEquals(a, b);
		}

		public static bool operator ==(Object a, Object b) { return CompareBaseObjects(a, b); }
		public static bool operator !=(Object a, Object b) { return !CompareBaseObjects(a, b); }
		public static implicit operator bool(Object exists) { return !CompareBaseObjects(exists, null); }
		public override bool Equals(object other)
		{
			if (other != null && !(other is Object)) return false;
			return CompareBaseObjects(this, other as Object);
		}
		public override int GetHashCode() { return m_instanceId; }
		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original); }

		public static void Destroy(Object obj) { Engine.QueueDestroy(obj); }
		public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }
		/// <summary>
		/// Does nothing in this stub; Unity keeps the object alive when a new scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }

		public static Object FindObjectOfType(Type type) { return Engine.FindObjects(type, true).FirstOrDefault(); }
		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
		public static T[] FindObjectsOfType<T>() where T : Object { return Engine.FindObjects(typeof(T), false).Cast<T>().ToArray(); }
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal readonly Transform m_transform;
		internal bool m_activeSelf = true;
		internal bool m_isAsset, m_building, m_dying;
		string m_tag = "Untagged";

		public GameObject(string name)
		{
			this.name = name;
			var prev = Engine.s_constructingFor;
			Engine.s_constructingFor = this;
			try { m_transform = new Transform(); }
			finally { Engine.s_constructingFor = prev; }
			m_transform.m_gameObject = this;
			m_components.Add(m_transform);
			Engine.s_gameObjects.Add(this);
		}

		public GameObject(string name, params Type[] components) : this(name)
		{
			foreach (var t in components) AddComponent(t);
		}

		/// <summary>Stand-in only: a GameObject outside the scene (an asset such as a prefab).</summary>
		public static GameObject CreateAsset(string name)
		{
			var go = new GameObject(name);
			go.m_isAsset = true;
			return go;
		}

		public Transform transform { get { return m_transform; } }
		/// <summary>
		/// Any string is accepted here and null becomes "Untagged", whereas Unity throws for a tag
		/// that is not defined.
		/// </summary>
		public string tag { get { return m_tag; } set { m_tag = value ?? "Untagged"; } }
		/// <summary>
		/// This is a plain string comparison; Unity also reports an error when the tag is not
		/// defined.
		/// </summary>
		public bool CompareTag(string tag) { return m_tag == tag; }

		public bool activeSelf { get { return m_activeSelf; } }

		public bool activeInHierarchy
		{
			get
			{
				for (var t = m_transform; t != null; t = t.m_parent)
					if (!t.m_gameObject.m_activeSelf) return false;
				return !m_destroyed;
			}
		}

		internal GameObject rootObject
		{
			get { var t = m_transform; while (t.m_parent != null) t = t.m_parent; return t.m_gameObject; }
		}

		/// <summary>In the scene (not an asset, not being built by Instantiate, not destroyed).</summary>
		internal bool InScene { get { if (m_destroyed) return false; var r = rootObject; return !r.m_isAsset && !r.m_building; } }

		/// <summary>Active in the scene: its behaviours run.</summary>
		internal bool IsLive { get { return !m_dying && InScene && activeInHierarchy; } }

		public void SetActive(bool value)
		{
			if (m_activeSelf == value) return;
			m_activeSelf = value;
			Engine.RefreshHierarchy(this);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type componentType) { return Engine.AddComponent(this, componentType, true); }

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component GetComponent(Type type)
		{
			foreach (var c in m_components) if (type.IsInstanceOfType(c)) return c;
			return null;
		}
		public T[] GetComponents<T>() { return m_components.Where(c => c is T).Cast<T>().ToArray(); }

		internal IEnumerable<Component> InChildren(Type type, bool includeInactive)
		{
			foreach (var t in m_transform.AllInTree(includeInactive))
				foreach (var c in t.m_gameObject.m_components.ToArray())
					if (type.IsInstanceOfType(c)) yield return c;
		}

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
		public Component GetComponentInChildren(Type type, bool includeInactive) { return InChildren(type, includeInactive).FirstOrDefault(); }
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return InChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
		public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return InChildren(type, includeInactive).ToArray(); }

		public void SendMessage(string methodName) { Engine.Send(this, methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { Engine.Send(this, methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { Engine.Send(this, methodName, null, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options) { Engine.Send(this, methodName, value, options); }

		/// <summary>By name among active scene objects; a name with '/' is a path, a leading '/' starts at a root.</summary>
		public static GameObject Find(string name)
		{
			if (name == null) return null;
			var scene = Engine.s_gameObjects.Where(g => g.IsLive).ToList();
			if (name.IndexOf('/') < 0) return scene.FirstOrDefault(g => g.name == name);
			bool fromRoot = name.StartsWith("/");
			string path = fromRoot ? name.Substring(1) : name;
			int slash = path.IndexOf('/');
			string first = slash < 0 ? path : path.Substring(0, slash), rest = slash < 0 ? null : path.Substring(slash + 1);
			foreach (var g in scene)
			{
				if (g.name != first || (fromRoot && g.m_transform.m_parent != null)) continue;
				var t = rest == null ? g.m_transform : g.m_transform.Find(rest);
				if (t != null && t.m_gameObject.IsLive) return t.m_gameObject;
			}
			return null;
		}

		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			// Unlike Unity, no collider is added: the sphere gets only a mesh filter and a
			// renderer.
			var go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
			go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
			return go;
		}
	}

	public class Component : Object
	{
		[NonSerialized] internal GameObject m_gameObject;

		public Component() { m_gameObject = Engine.s_constructingFor; }

		public GameObject gameObject { get { return m_gameObject; } }
		public Transform transform { get { return m_gameObject == null ? null : m_gameObject.m_transform; } }
		/// <summary>
		/// Write-only here; Unity's Component.tag can also be read.
		/// </summary>
		public string tag { set { m_gameObject.tag = value; } }
		internal override string GetName() { return m_gameObject == null ? "" : m_gameObject.name; }
		internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; }

		public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
		public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
		public Component[] GetComponentsInChildren(Type type) { return m_gameObject.GetComponentsInChildren(type); }
	}

	public class Behaviour : Component
	{
		internal bool m_enabled = true;
		[NonSerialized] internal bool m_awake, m_onEnabled, m_started, m_dying;

		public bool enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value) return;
				m_enabled = value;
				Engine.Refresh(this);
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

		public static void print(object message) { Debug.Log(message); }

		public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
		public void StopAllCoroutines() { foreach (var co in m_coroutines.ToArray()) Engine.StopCoroutine(co); }
	}

	public class Transform : Component, IEnumerable
	{
		internal Vector3 m_lp, m_ls = Vector3.one;
		internal Quaternion m_lr = Quaternion.identity;
		internal Transform m_parent;
		internal readonly List<Transform> m_children = new List<Transform>();

		internal Transform() { }

		internal IEnumerable<Transform> AllInTree(bool includeInactive = true)
		{
			if (!includeInactive && !m_gameObject.activeInHierarchy) yield break;
			yield return this;
			foreach (var c in m_children.ToArray())
				foreach (var t in c.AllInTree(includeInactive)) yield return t;
		}

		public Vector3 localPosition { get { return m_lp; } set { m_lp = value; } }
		public Quaternion localRotation { get { return m_lr; } set { m_lr = Quaternion.Normalize(value); } }
		public Vector3 localScale { get { return m_ls; } set { m_ls = value; } }
		public Vector3 localEulerAngles { get { return m_lr.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

		public Vector3 position
		{
			get { return m_parent == null ? m_lp : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_lp); }
			set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return m_parent == null ? m_lr : m_parent.rotation * m_lr; }
			set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
		}

		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 lossyScale { get { return m_parent == null ? m_ls : Vector3.Scale(m_parent.lossyScale, m_ls); } }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				var m = Matrix4x4.TRS(m_lp, m_lr, m_ls);
				return m_parent == null ? m : m_parent.localToWorldMatrix * m;
			}
		}

		public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

		public Vector3 forward { get { return rotation * Vector3.forward; } }

		public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
		public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }

		public void Rotate(float x, float y, float z) { localRotation = m_lr * Quaternion.Euler(x, y, z); }

		public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			var f = worldPosition - position;
			if (f.sqrMagnitude > 1E-12f) rotation = Quaternion.LookRotation(f, worldUp);
		}

		public Transform parent { get { return m_parent; } set { SetParent(value, true); } }

		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == m_parent) return;
			for (var t = p; t != null; t = t.m_parent)
				if (t == this) { Debug.LogError("Cannot make '" + name + "' a child of itself or its descendant"); return; }
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			if (m_parent != null) m_parent.m_children.Remove(this);
			m_parent = p;
			if (p != null) p.m_children.Add(this);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				Vector3 ps = p == null ? Vector3.one : p.lossyScale;
				localScale = new Vector3(ps.x == 0f ? scale.x : scale.x / ps.x, ps.y == 0f ? scale.y : scale.y / ps.y, ps.z == 0f ? scale.z : scale.z / ps.z);
			}
			Engine.RefreshHierarchy(m_gameObject);
		}

		public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
		public int childCount { get { return m_children.Count; } }
		public Transform GetChild(int index) { return m_children[index]; }

		/// <summary>Child by name or by path "a/b" (inactive children included).</summary>
		public Transform Find(string n)
		{
			if (n == null) return null;
			Transform cur = this;
			foreach (var part in n.Split('/'))
			{
				if (part.Length == 0) continue;
				if (part == "..") { cur = cur.m_parent; if (cur == null) return null; continue; }
				Transform next = null;
				foreach (var c in cur.m_children) if (c.name == part) { next = c; break; }
				if (next == null) return null;
				cur = next;
			}
			return cur;
		}

		public Transform FindChild(string n) { return Find(n); }

		public void DetachChildren() { foreach (var c in m_children.ToArray()) c.SetParent(null, true); }

		public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
	}

	public static class Debug
	{
		/// <summary>Messages go to standard error.</summary>
		static void Write(string prefix, object message)
		{
			Console.Error.WriteLine("[" + prefix + "] " + (message == null ? "Null" : message.ToString()));
		}

		public static void Log(object message) { Write("Log", message); }
		public static void LogError(object message) { Write("Error", message); }
		public static void LogException(Exception exception) { Write("Exception", exception); }
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
		public static int frameCount { get; internal set; }

		internal static void Reset()
		{
			deltaTime = time = 0f;
			frameCount = 0;
		}
	}

	public static class Resources
	{
		public static Object[] FindObjectsOfTypeAll(Type type) { return Engine.AllObjects().Where(type.IsInstanceOfType).ToArray(); }

		/// <summary>Forgets assets nothing refers to any more.</summary>
		public static void UnloadUnusedAssets()
		{
			// Unity's UnloadUnusedAssets runs asynchronously and returns an AsyncOperation; here
			// the pruning is done before the call returns, and nothing is returned.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			lock (Object.s_assets) Object.s_assets.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_destroyed);
		}
	}
}
