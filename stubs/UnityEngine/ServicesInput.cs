// Stand-in for the game engine's input service (UnityEngine.Input, KeyCode, Touch): the host sets
// keys held (there are no touches); the frame loop calls NextFrame() to compute key edges.
namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Return = 13, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		KeypadMinus = 269, KeypadPlus,
		UpArrow = 273, DownArrow, RightArrow, LeftArrow,
		RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
	}

	public struct Touch
	{
		public Vector2 position { get; }
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_prev = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_down = new HashSet<KeyCode>();

		public static bool multiTouchEnabled { get; set; } = true;

		/// <summary>Stand-in only: a key held (true) or released (false) from now on.</summary>
		public static void SetKey(KeyCode key, bool held)
		{
			if (held) s_held.Add(key); else s_held.Remove(key);
		}

		/// <summary>Called by the frame loop at the start of a frame: keys pressed since the last frame.</summary>
		public static void NextFrame()
		{
			s_down = new HashSet<KeyCode>(s_held.Where(k => !s_prev.Contains(k)));
			s_prev = new HashSet<KeyCode>(s_held);
		}

		/// <summary>Stand-in only: no key held.</summary>
		public static void Reset()
		{
			s_held.Clear(); s_prev.Clear(); s_down.Clear();
			multiTouchEnabled = true;
		}

		public static bool GetKey(KeyCode key) => s_held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

		/// <summary>"Horizontal" from the left/right arrows, "Vertical" from the down/up arrows: -1, 0 or 1.</summary>
		public static float GetAxis(string axisName)
		{
			if (axisName == "Horizontal") return (GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) ? 1f : 0f);
			if (axisName == "Vertical") return (GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) ? 1f : 0f);
			return 0f;
		}

		public static float GetAxisRaw(string axisName) => GetAxis(axisName);

		public static int touchCount => 0;
		public static Touch GetTouch(int index) => throw new IndexOutOfRangeException();
	}
}
