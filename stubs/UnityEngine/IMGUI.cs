// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIStyleState, GUIContent,
// GUISkin, Event, EventType). It draws nothing: each control answers from Event.current (a MouseUp
// inside a toggle flips it, a press on a slider sets it) and uses the event it acts on.
// GUILayout stacks controls top-down from the area's origin, each 20 px high and as wide as the area.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum EventType { MouseDown, MouseUp, Repaint, Used }

	public class Event
	{
		static Event sCurrent;
		static readonly List<Event> sQueue = new List<Event>();

		public EventType type;
		public Vector2 mousePosition;

		/// The event OnGUI handles now; setting it starts a new GUI pass (GUI.changed false).
		public static Event current
		{
			get { return sCurrent; }
			set { sCurrent = value; GUI.changed = false; }
		}

		public void Use() { type = EventType.Used; }

		// Stand-in: the host queues input events; the frame loop takes them for OnGUI.
		public static void Post(Event e) { lock (sQueue) sQueue.Add(e); }
		public static Event[] TakeQueued()
		{
			lock (sQueue) { Event[] a = sQueue.ToArray(); sQueue.Clear(); return a; }
		}
	}

	public class GUIContent
	{
		public string text;
		public GUIContent(string text) { this.text = text; }
	}

	public class GUIStyleState
	{
		public Color textColor = Color.black;
	}

	public class GUIStyle
	{
		public string name = "";
		public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
		public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
		public float fixedHeight;

		public GUIStyle() { }
		public GUIStyle(GUIStyle other) { name = other.name; fixedHeight = other.fixedHeight; }

		/// The skin's style of that name ("button", "box", "label", "toggle").
		public static implicit operator GUIStyle(string str) { return GUI.skin.GetStyle(str); }

		/// One line: fixedHeight when set, else 20.
		public float CalcHeight(GUIContent content, float width) { return fixedHeight > 0f ? fixedHeight : 20f; }
	}

	public class GUISkin
	{
		public GUIStyle label = new GUIStyle { name = "label" };
		public GUIStyle toggle = new GUIStyle { name = "toggle" };
		public GUIStyle button = new GUIStyle { name = "button" };
		public GUIStyle box = new GUIStyle { name = "box" };

		public GUIStyle GetStyle(string styleName)
		{
			foreach (GUIStyle s in new[] { label, toggle, button, box })
				if (string.Equals(s.name, styleName, System.StringComparison.OrdinalIgnoreCase)) return s;
			return new GUIStyle { name = styleName };
		}
	}

	public static class GUI
	{
		public static GUISkin skin = new GUISkin();
		/// True once a control changed its value during the current event.
		public static bool changed;

		/// True when the current event is of that type and inside r; the event is then used.
		internal static bool Hit(Rect r, EventType t)
		{
			Event e = Event.current;
			if (e == null || e.type != t || !r.Contains(e.mousePosition)) return false;
			e.Use();
			return true;
		}

		public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
		{
			if (!Hit(position, EventType.MouseUp)) return value;
			changed = true;
			return !value;
		}

		public static void Box(Rect position, string text, GUIStyle style) { }

		/// A release inside picks the cell under the pointer (xCount cells a row).
		public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style)
		{
			Event e = Event.current;
			if (contents == null || contents.Length == 0 || xCount < 1) return selected;
			Vector2 p = e != null ? e.mousePosition : Vector2.zero;
			if (!Hit(position, EventType.MouseUp)) return selected;
			int rows = (contents.Length + xCount - 1) / xCount;
			int col = Mathf.Min(xCount - 1, (int)((p.x - position.x) / (position.width / xCount)));
			int row = Mathf.Min(rows - 1, (int)((p.y - position.y) / (position.height / rows)));
			int picked = Mathf.Min(contents.Length - 1, row * xCount + col);
			if (picked != selected) changed = true;
			return picked;
		}

		/// A press inside sets the value from the pointer's x; the result is clamped.
		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
		{
			Event e = Event.current;
			if (e != null && position.width > 0f && Hit(position, EventType.MouseDown))
			{
				float v = leftValue + (e.mousePosition.x - position.x) / position.width * (rightValue - leftValue);
				if (v != value) changed = true;
				value = v;
			}
			return Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
		}
	}

	public static class GUILayout
	{
		const float kLine = 20f;
		static readonly Stack<Rect> sAreas = new Stack<Rect>();
		static Rect sArea;
		static float sY;

		public static void BeginArea(Rect screenRect)
		{
			sAreas.Push(new Rect(sArea.x, sY, sArea.width, sArea.height));
			sArea = screenRect;
			sY = screenRect.y;
		}

		public static void EndArea()
		{
			Rect prev = sAreas.Count > 0 ? sAreas.Pop() : new Rect(0, 0, 0, 0);
			sArea = prev;
			sY = prev.y;
		}

		static Rect Next()
		{
			Rect r = new Rect(sArea.x, sY, sArea.width, kLine);
			sY += kLine;
			return r;
		}

		public static void Label(string text) { Next(); }

		public static bool Toggle(bool value, string text) { return GUI.Toggle(Next(), value, new GUIContent(text), GUI.skin.toggle); }

		public static float HorizontalSlider(float value, float leftValue, float rightValue) { return GUI.HorizontalSlider(Next(), value, leftValue, rightValue); }
	}
}
