// Stands in for the game engine's player loop (UnityEngine): behaviour life cycle (Awake, OnEnable, Start,
// Update, LateUpdate, OnGUI, OnDisable, OnDestroy), coroutines and yield instructions, SendMessage,
// Instantiate (hierarchy clone with references remapped) and deferred Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable SYSLIB0050

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_seconds;
		public WaitForSeconds(float seconds) { m_seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public virtual void Reset() { }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour m_owner;
		internal readonly IEnumerator m_routine;
		internal bool m_done;
		internal object m_wait;
		internal int m_yieldFrame;
		internal float m_waitUntil;
		internal readonly List<Coroutine> m_waiters = new List<Coroutine>();

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }
	}

	/// <summary>Stand-in only: drives the engine's frame loop.</summary>
	public static class EngineLoop
	{
		/// <summary>When true, Run sleeps so the wall clock advances as frames run.</summary>
		public static bool realTime = true;

		/// <summary>One frame: Start, Input.NextFrame, Update, coroutines, LateUpdate, OnGUI, end-of-frame
		/// coroutines, then deferred Destroy.</summary>
		public static void Frame(float deltaTime)
		{
			Time.deltaTime = deltaTime;
			Time.time += deltaTime;
			Time.frameCount++;

			foreach (var b in Engine.s_behaviours.ToArray())
			{
				if (b.m_started || !b.m_onEnabled || b.m_destroyed) continue;
				b.m_started = true;
				Engine.Call(b, Engine.Magic(b).Start);
			}

			Input.NextFrame();
			Engine.CallAll(m => m.Update);
			Engine.ResumeCoroutines(false);
			Engine.CallAll(m => m.LateUpdate);

			if (Engine.s_behaviours.Any(b => b.m_onEnabled && Engine.Magic(b).OnGUI != null))
			{
				// Each queued event gets one OnGUI pass, then a single Repaint pass follows; this
				// stub sends no Layout event ahead of them, unlike Unity, which calls OnGUI with a
				// Layout event before each other event unless the behaviour turns off
				// useGUILayout.
				var queued = Event.TakeQueued();
				if (queued != null)
					foreach (var e in queued)
					{
						Event.current = e;
						Engine.CallAll(m => m.OnGUI);
					}
				Event.current = new Event { type = EventType.Repaint };
				Engine.CallAll(m => m.OnGUI);
				Event.current = null;
			}
			else
			{
				Event.TakeQueued();
			}

			Engine.ResumeCoroutines(true);
			Engine.ProcessDestroys();
		}

		/// <summary>Runs frames of <paramref name="step"/> seconds for <paramref name="seconds"/>.</summary>
		public static void Run(float seconds, float step = 1f / 30f)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			int frames = Math.Max(1, (int)Math.Ceiling(seconds / step - 1e-4));
			for (int i = 1; i <= frames; i++)
			{
				Frame(step);
				if (!realTime) continue;
				int wait = (int)(i * step * 1000 - clock.ElapsedMilliseconds);
				if (wait > 0) System.Threading.Thread.Sleep(wait);
			}
		}

		/// <summary>Activates scene roots as a scene load does: all of them are active (found by Find)
		/// before the first Awake runs; then each root's objects wake, root by root in the order given.</summary>
		public static void LoadScene(params GameObject[] roots)
		{
			foreach (var r in roots) r.m_activeSelf = true;
			foreach (var r in roots) Engine.RefreshHierarchy(r);
		}

		/// <summary>Calls the named method (with <paramref name="arg"/> when it takes one) on every active behaviour.</summary>
		public static void SendToAll(string message, object arg)
		{
			foreach (var b in Engine.s_behaviours.ToArray())
			{
				if (b.m_destroyed || !b.m_gameObject.IsLive) continue;
				var m = Engine.FindMessageMethod(b.GetType(), message, arg);
				if (m != null) Engine.Call(b, m, m.GetParameters().Length == 1 ? new[] { Engine.ArgFor(m, arg) } : null);
			}
		}

		/// <summary>Destroys every object and clears the engine's state (for tests).</summary>
		public static void Reset()
		{
			foreach (var go in Engine.s_gameObjects.ToArray())
				if (!go.m_destroyed && go.m_transform.m_parent == null) Engine.DestroyNow(go);
			Engine.s_constructingFor = null;
			Engine.s_gameObjects.Clear();
			Engine.s_behaviours.Clear();
			Engine.s_coroutines.Clear();
			Engine.s_pendingDestroy.Clear();
			lock (Object.s_assets) Object.s_assets.Clear();
			Camera.s_cameras.Clear();
			Time.Reset();
			RenderSettings.Reset();
			QualitySettings.Reset();
			Input.Reset();
			Caching.CleanCache();
		}
	}

	internal sealed class MagicMethods
	{
		public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
	}

	internal static class Engine
	{
		internal static GameObject s_constructingFor;
		internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
		internal static readonly List<Object> s_pendingDestroy = new List<Object>();
		static readonly Dictionary<Type, MagicMethods> s_magic = new Dictionary<Type, MagicMethods>();
		static readonly Dictionary<(Type, string), MethodInfo[]> s_messageMethods = new Dictionary<(Type, string), MethodInfo[]>();
		const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		internal static IEnumerable<Object> AllObjects()
		{
			foreach (var g in s_gameObjects.ToArray())
			{
				if (g.m_destroyed) continue;
				yield return g;
				foreach (var c in g.m_components.ToArray()) yield return c;
			}
			List<Object> assets = new List<Object>();
			lock (Object.s_assets)
				foreach (var w in Object.s_assets)
					if (w.TryGetTarget(out var o) && !o.m_destroyed) assets.Add(o);
			foreach (var o in assets) yield return o;
		}

		internal static IEnumerable<Object> FindObjects(Type type, bool first)
		{
			foreach (var g in s_gameObjects.ToArray())
			{
				if (!g.IsLive) continue;
				if (type.IsInstanceOfType(g)) yield return g;
				foreach (var c in g.m_components.ToArray())
					if (type.IsInstanceOfType(c)) yield return c;
			}
		}

		/// <summary>World box around local points placed by the transform (its position when there are none).</summary>
		internal static Bounds WorldBounds(Transform t, Vector3[] local)
		{
			if (local == null || local.Length == 0) return new Bounds(t.position, Vector3.zero);
			var m = t.localToWorldMatrix;
			var b = new Bounds(m.MultiplyPoint3x4(local[0]), Vector3.zero);
			foreach (var p in local) b.Encapsulate(m.MultiplyPoint3x4(p));
			return b;
		}

		// ---- magic methods ----

		internal static MagicMethods Magic(MonoBehaviour b)
		{
			var type = b.GetType();
			if (!s_magic.TryGetValue(type, out var m))
			{
				m = new MagicMethods
				{
					Awake = FindMagic(type, "Awake"), OnEnable = FindMagic(type, "OnEnable"), Start = FindMagic(type, "Start"),
					Update = FindMagic(type, "Update"), LateUpdate = FindMagic(type, "LateUpdate"), OnGUI = FindMagic(type, "OnGUI"),
					OnDisable = FindMagic(type, "OnDisable"), OnDestroy = FindMagic(type, "OnDestroy"),
				};
				s_magic[type] = m;
			}
			return m;
		}

		static MethodInfo FindMagic(Type type, string name)
		{
			for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				var m = t.GetMethod(name, Declared, null, Type.EmptyTypes, null);
				if (m != null) return m;
			}
			return null;
		}

		internal static void Call(MonoBehaviour b, MethodInfo m, object[] args = null)
		{
			if (m == null) return;
			try
			{
				var r = m.Invoke(b, args);
				if (r is IEnumerator e) StartCoroutine(b, e);
			}
			catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
			catch (Exception ex) { Debug.LogException(ex); }
		}

		internal static void CallAll(Func<MagicMethods, MethodInfo> pick)
		{
			foreach (var b in s_behaviours.ToArray())
			{
				if (!b.m_started || !b.m_onEnabled || b.m_destroyed) continue;
				var m = pick(Magic(b));
				if (m != null) Call(b, m);
			}
		}

		// ---- components and activation ----

		internal static Component AddComponent(GameObject go, Type type, bool requireComponents)
		{
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
			{
				Debug.LogError("AddComponent: '" + type + "' is not a component type that can be added");
				return null;
			}
			if (type == typeof(Transform)) return go.m_transform;
			if (requireComponents)
				foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
					if (rc.m_Type0 != null && go.GetComponent(rc.m_Type0) == null && !rc.m_Type0.IsAbstract) AddComponent(go, rc.m_Type0, true);
			var prev = s_constructingFor;
			s_constructingFor = go;
			Component c;
			try { c = (Component)Activator.CreateInstance(type, true); }
			catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
			finally { s_constructingFor = prev; }
			c.m_gameObject = go;
			go.m_components.Add(c);
			if (c is MonoBehaviour mb) s_behaviours.Add(mb);
			if (c is Behaviour b) Refresh(b);
			return c;
		}

		/// <summary>Brings a behaviour's Awake/OnEnable/OnDisable state in line with its object and flag.</summary>
		internal static void Refresh(Behaviour b)
		{
			if (b.m_destroyed || b.m_gameObject == null) return;
			var go = b.m_gameObject;
			var mb = b as MonoBehaviour;
			if (go.IsLive && !b.m_awake && !b.m_dying)
			{
				b.m_awake = true;
				if (mb != null) Call(mb, Magic(mb).Awake);
			}
			bool on = b.m_awake && b.m_enabled && !b.m_dying && go.IsLive;
			if (on && !b.m_onEnabled)
			{
				b.m_onEnabled = true;
				if (mb != null) Call(mb, Magic(mb).OnEnable);
			}
			else if (!on && b.m_onEnabled)
			{
				b.m_onEnabled = false;
				if (mb != null) Call(mb, Magic(mb).OnDisable);
			}
			if (mb != null && mb.m_coroutines.Count > 0 && (!go.IsLive || b.m_dying))
				foreach (var co in mb.m_coroutines.ToArray()) StopCoroutine(co);
		}

		internal static void RefreshHierarchy(GameObject root)
		{
			foreach (var t in root.m_transform.AllInTree().ToArray())
				foreach (var c in t.m_gameObject.m_components.ToArray())
					if (c is Behaviour b) Refresh(b);
		}

		// ---- SendMessage ----

		internal static MethodInfo FindMessageMethod(Type type, string name, object arg)
		{
			var key = (type, name);
			if (!s_messageMethods.TryGetValue(key, out var list))
			{
				var found = new List<MethodInfo>();
				for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
					found.AddRange(t.GetMethods(Declared).Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition));
				list = found.ToArray();
				s_messageMethods[key] = list;
			}
			MethodInfo noArg = null, oneArg = null;
			foreach (var m in list)
			{
				var ps = m.GetParameters();
				if (ps.Length == 0) { if (noArg == null) noArg = m; }
				else if (oneArg == null && (arg == null || ps[0].ParameterType.IsInstanceOfType(arg))) oneArg = m;
			}
			return arg == null ? noArg ?? oneArg : oneArg ?? noArg;
		}

		internal static object ArgFor(MethodInfo m, object arg)
		{
			var pt = m.GetParameters()[0].ParameterType;
			return arg == null && pt.IsValueType ? Activator.CreateInstance(pt) : arg;
		}

		/// <summary>Calls the method on every behaviour of the object; true if one received it.</summary>
		internal static bool Send(GameObject go, string name, object arg, SendMessageOptions options)
		{
			bool received = false;
			if (go != null && go.IsLive)
				foreach (var c in go.m_components.ToArray())
				{
					if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
					var m = FindMessageMethod(mb.GetType(), name, arg);
					if (m == null) continue;
					received = true;
					Call(mb, m, m.GetParameters().Length == 1 ? new[] { ArgFor(m, arg) } : null);
				}
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + name + " has no receiver!");
			return received;
		}

		// ---- coroutines ----

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
			if (owner.m_destroyed || !owner.m_gameObject.IsLive)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			var co = new Coroutine(owner, routine);
			owner.m_coroutines.Add(co);
			s_coroutines.Add(co);
			Step(co);
			return co;
		}

		internal static void StopCoroutine(Coroutine co)
		{
			co.m_done = true;
			co.m_owner.m_coroutines.Remove(co);
			s_coroutines.Remove(co);
		}

		static void Step(Coroutine co)
		{
			if (co.m_done) return;
			object cur;
			try
			{
				if (!co.m_routine.MoveNext()) { Finish(co); return; }
				cur = co.m_routine.Current;
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
				Finish(co);
				return;
			}
			if (co.m_done) return;
			co.m_wait = cur;
			co.m_yieldFrame = Time.frameCount;
			if (cur is WaitForSeconds w) co.m_waitUntil = Time.time + w.m_seconds;
			else if (cur is Coroutine child)
			{
				if (!child.m_done) child.m_waiters.Add(co);
				else co.m_wait = null;
			}
			else if (cur is IEnumerator nested && !(cur is CustomYieldInstruction))
			{
				var sub = new Coroutine(co.m_owner, nested);
				co.m_wait = sub;
				sub.m_waiters.Add(co);
				co.m_owner.m_coroutines.Add(sub);
				s_coroutines.Add(sub);
				Step(sub);
			}
		}

		static void Finish(Coroutine co)
		{
			StopCoroutine(co);
			foreach (var parent in co.m_waiters.ToArray())
				if (!parent.m_done && parent.m_wait == co) Step(parent);
		}

		internal static void ResumeCoroutines(bool endOfFrame)
		{
			foreach (var co in s_coroutines.ToArray())
			{
				if (co.m_done) continue;
				if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.IsLive) { StopCoroutine(co); continue; }
				var w = co.m_wait;
				if (endOfFrame != (w is WaitForEndOfFrame) || w is Coroutine) continue;
				if (!endOfFrame && Time.frameCount <= co.m_yieldFrame) continue;
				if (w is WaitForSeconds && Time.time < co.m_waitUntil) continue;
				if (w is CustomYieldInstruction cy)
				{
					bool wait;
					try { wait = cy.keepWaiting; }
					catch (Exception ex) { Debug.LogException(ex); StopCoroutine(co); continue; }
					if (wait) continue;
				}
				Step(co);
			}
		}

		// ---- Destroy ----

		internal static void QueueDestroy(Object obj)
		{
			if (obj == null) return;
			s_pendingDestroy.Add(obj);
		}

		internal static void ProcessDestroys()
		{
			if (s_pendingDestroy.Count == 0) return;
			var due = s_pendingDestroy.ToList();
			s_pendingDestroy.Clear();
			foreach (var o in due) DestroyNow(o);
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj == null) return;
			if (obj is GameObject go) DestroyGameObject(go);
			else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
			else if (obj is Component c) DestroyComponent(c);
			else obj.m_destroyed = true;
		}

		static void DestroyGameObject(GameObject go)
		{
			if (go.m_destroyed) return;
			var tree = go.m_transform.AllInTree().Select(t => t.m_gameObject).ToArray();
			foreach (var g in tree) g.m_dying = true;
			RefreshHierarchy(go);
			foreach (var g in tree)
				foreach (var c in g.m_components.ToArray())
					if (c is MonoBehaviour mb && mb.m_awake && !mb.m_destroyed) Call(mb, Magic(mb).OnDestroy);
			var parent = go.m_transform.m_parent;
			if (parent != null) parent.m_children.Remove(go.m_transform);
			foreach (var g in tree)
			{
				foreach (var c in g.m_components)
				{
					c.m_destroyed = true;
					if (c is MonoBehaviour mb) { s_behaviours.Remove(mb); foreach (var co in mb.m_coroutines.ToArray()) StopCoroutine(co); }
				}
				g.m_destroyed = true;
				s_gameObjects.Remove(g);
			}
		}

		static void DestroyComponent(Component c)
		{
			if (c.m_destroyed) return;
			if (c is Behaviour b)
			{
				b.m_dying = true;
				Refresh(b);
				if (b is MonoBehaviour mb && mb.m_awake) Call(mb, Magic(mb).OnDestroy);
			}
			c.m_gameObject.m_components.Remove(c);
			c.m_destroyed = true;
			if (c is MonoBehaviour m) { s_behaviours.Remove(m); foreach (var co in m.m_coroutines.ToArray()) StopCoroutine(co); }
		}

		// ---- Instantiate ----

		static readonly HashSet<Type> s_engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
		static readonly object Skip = new object();

		internal static Object Clone(Object original)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			if (!(original is GameObject) && !(original is Component))
			{
				var copy = original.CloneAsset();
				copy.m_destroyed = false;
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var src = original is GameObject g ? g : ((Component)original).m_gameObject;
			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			var clone = CloneTree(src, null, map);
			clone.m_building = true;
			clone.name = src.name + "(Clone)";
			var ct = clone.m_transform;
			ct.m_lp = src.m_transform.position;
			ct.m_lr = src.m_transform.rotation;
			ct.m_ls = src.m_transform.m_ls;
			foreach (var kv in map)
				if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, kv.Value, sc.GetType(), map, 0);
			clone.m_building = false;
			RefreshHierarchy(clone);
			return original is GameObject ? clone : map[original];
		}

		static GameObject CloneTree(GameObject src, GameObject parent, Dictionary<Object, Object> map)
		{
			var go = new GameObject(src.name) { m_activeSelf = src.m_activeSelf, tag = src.tag };
			if (parent == null) go.m_building = true;
			map[src] = go;
			map[src.m_transform] = go.m_transform;
			if (parent != null)
			{
				go.m_transform.m_parent = parent.m_transform;
				parent.m_transform.m_children.Add(go.m_transform);
				go.m_transform.m_lp = src.m_transform.m_lp;
				go.m_transform.m_lr = src.m_transform.m_lr;
				go.m_transform.m_ls = src.m_transform.m_ls;
			}
			foreach (var c in src.m_components)
			{
				if (c is Transform) continue;
				var nc = AddComponent(go, c.GetType(), false);
				if (nc is Behaviour nb) nb.m_enabled = ((Behaviour)c).m_enabled;
				map[c] = nc;
			}
			foreach (var child in src.m_transform.m_children.ToArray()) CloneTree(child.m_gameObject, go, map);
			return go;
		}

		static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
		{
			for (var t = type; t != null && !s_engineBases.Contains(t) && t != typeof(object); t = t.BaseType)
				foreach (var f in t.GetFields(Declared))
				{
					if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
					var v = Convert(f.GetValue(src), map, depth);
					if (v != Skip) f.SetValue(dst, v);
				}
		}

		static object Convert(object v, Dictionary<Object, Object> map, int depth)
		{
			if (v == null) return null;
			if (v is Object o) return map.TryGetValue(o, out var r) ? r : o;
			var type = v.GetType();
			if (v is string || type.IsValueType) return v;
			if (v is Delegate || depth > 7) return Skip;
			if (v is Array a)
			{
				var na = Array.CreateInstance(type.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) { var e = Convert(a.GetValue(i), map, depth + 1); na.SetValue(e == Skip ? a.GetValue(i) : e, i); }
				return na;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var nl = (IList)Activator.CreateInstance(type);
				foreach (var e in (IList)v) { var ne = Convert(e, map, depth + 1); nl.Add(ne == Skip ? e : ne); }
				return nl;
			}
			if ((type.Attributes & TypeAttributes.Serializable) != 0 && !(type.Namespace ?? "").StartsWith("System") && type.GetConstructor(Type.EmptyTypes) != null)
			{
				var n = Activator.CreateInstance(type);
				CopyFields(v, n, type, map, depth + 1);
				return n;
			}
			return Skip;
		}
	}
}
