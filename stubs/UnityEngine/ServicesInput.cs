// Stand-in for the game engine's input service (UnityEngine.Input, KeyCode, Touch, TouchPhase): the host sets
// keys held, touches and the mouse position; the frame loop calls NextFrame() to compute key edges.
namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Delete = 127,
		Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
		KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
		UpArrow = 273, DownArrow, RightArrow, LeftArrow,
		RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
		Mouse0 = 323, Mouse1, Mouse2,
	}

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public float deltaTime { get; set; }
		public int tapCount { get; set; }
		public TouchPhase phase { get; set; }
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_prev = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_up = new HashSet<KeyCode>();
		static Touch[] s_touches = new Touch[0];
		static Vector3 s_mouse;

		public static bool multiTouchEnabled { get; set; } = true;

		/// <summary>Stand-in only: a key held (true) or released (false) from now on.</summary>
		public static void SetKey(KeyCode key, bool held)
		{
			if (held) s_held.Add(key); else s_held.Remove(key);
		}

		/// <summary>Stand-in only: the touches of the frames to come.</summary>
		public static void SetTouches(Touch[] touches) { s_touches = touches ?? new Touch[0]; }

		/// <summary>Stand-in only: what mousePosition answers.</summary>
		public static void SetMousePosition(Vector3 position) { s_mouse = position; }

		/// <summary>Called by the frame loop at the start of a frame: keys pressed/released since the last frame.</summary>
		public static void NextFrame()
		{
			s_down = new HashSet<KeyCode>(s_held.Where(k => !s_prev.Contains(k)));
			s_up = new HashSet<KeyCode>(s_prev.Where(k => !s_held.Contains(k)));
			s_prev = new HashSet<KeyCode>(s_held);
		}

		/// <summary>Stand-in only: no key, touch or mouse position left.</summary>
		public static void Reset()
		{
			s_held.Clear(); s_prev.Clear(); s_down.Clear(); s_up.Clear();
			s_touches = new Touch[0];
			s_mouse = default(Vector3);
			multiTouchEnabled = true;
		}

		public static bool GetKey(KeyCode key) => s_held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
		public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);

		/// <summary>"Horizontal" from the left/right arrows, "Vertical" from the down/up arrows: -1, 0 or 1.</summary>
		public static float GetAxis(string axisName)
		{
			if (axisName == "Horizontal") return (GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) ? 1f : 0f);
			if (axisName == "Vertical") return (GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) ? 1f : 0f);
			return 0f;
		}

		public static float GetAxisRaw(string axisName) => GetAxis(axisName);

		public static Vector3 mousePosition => s_mouse;
		public static int touchCount => s_touches.Length;
		public static Touch[] touches => (Touch[])s_touches.Clone();
		public static Touch GetTouch(int index) => s_touches[index];
	}
}
