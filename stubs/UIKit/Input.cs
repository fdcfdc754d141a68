// Stand-in for the NGUI-style UI kit's input side: UICamera (touch routing, selection),
// UIEventListener, UIInput, UISlider, UIPopupList and UIButtonColor.
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour
{
	static GameObject mSel;

	/// The object touches go to when they hit no UI object (null: they go nowhere).
	public static GameObject fallThrough;
	// Stand-in: counted from the OnPress messages passed to Notify; the host may also set it.
	public static int touchCount { get; set; }

	/// Selecting an object sends OnSelect(false) to the old one and OnSelect(true) to the new one.
	public static GameObject selectedObject
	{
		get { return mSel; }
		set
		{
			if (mSel == value) return;
			if (mSel != null) Notify(mSel, "OnSelect", false);
			mSel = value;
			if (mSel != null) Notify(mSel, "OnSelect", true);
		}
	}

	/// Delivers a UI message (e.g. "OnClick" null, "OnPress" true/false, "OnDrag" Vector2) to go,
	/// or to fallThrough when go is null. An inactive object gets nothing.
	public static void Notify(GameObject go, string funcName, object obj)
	{
		if (go == null) go = fallThrough;
		if (funcName == "OnPress" && obj is bool down) touchCount = Mathf.Max(0, touchCount + (down ? 1 : -1));
		if (go == null || !go.activeInHierarchy) return;
		bool fakeTouch = funcName == "OnDrag" && touchCount == 0;
		if (fakeTouch) touchCount = 1;
		try { go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver); }
		finally { if (fakeTouch) touchCount = 0; }
	}
}

public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate(GameObject go);
	public delegate void BoolDelegate(GameObject go, bool state);

	public VoidDelegate onClick;
	public BoolDelegate onPress;

	void OnClick() { if (onClick != null) onClick(gameObject); }
	void OnPress(bool isPressed) { if (onPress != null) onPress(gameObject, isPressed); }

	/// Finds the listener on go, adding one when there is none.
	public static UIEventListener Get(GameObject go)
	{
		UIEventListener listener = go.GetComponent<UIEventListener>();
		if (listener == null) listener = go.AddComponent<UIEventListener>();
		return listener;
	}
}

public class UIInput : MonoBehaviour
{
	public UILabel label;
	public bool isPassword;

	string mText = "";
	string mDefaultText;

	/// The label's text at first use, shown while the input is empty and not selected.
	public string defaultText
	{
		get { Init(); return mDefaultText; }
		set { Init(); mDefaultText = value ?? ""; UpdateLabel(selected); }
	}

	/// The typed text (the host types by setting it).
	public string text
	{
		get { return mText; }
		set { Init(); mText = value ?? ""; UpdateLabel(selected); }
	}

	public bool selected
	{
		get { return UICamera.selectedObject == gameObject; }
		set
		{
			if (value) UICamera.selectedObject = gameObject;
			else if (UICamera.selectedObject == gameObject) UICamera.selectedObject = null;
		}
	}

	void Init()
	{
		if (mDefaultText == null) mDefaultText = label != null ? label.text : "";
	}

	void OnSelect(bool isSelected) { Init(); UpdateLabel(isSelected); }

	void UpdateLabel(bool isSelected)
	{
		if (label == null) return;
		if (mText.Length == 0 && !isSelected) label.text = mDefaultText;
		else label.text = isPassword ? new string('*', mText.Length) : mText;
	}
}

public class UISlider : MonoBehaviour
{
	public delegate void OnValueChange(float val);

	public OnValueChange onValueChange;
	// Stand-in: the slider's length in pixels, for drags.
	public Vector2 fullSize = new Vector2(100f, 20f);

	[SerializeField] float rawValue = 1f;

	/// Clamped to 0..1; a change calls onValueChange.
	public float sliderValue
	{
		get { return rawValue; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (v == rawValue) return;
			rawValue = v;
			if (onValueChange != null) onValueChange(v);
		}
	}

	void OnDrag(Vector2 delta) { if (fullSize.x > 0f) sliderValue += delta.x / fullSize.x; }
}

public class UIPopupList : MonoBehaviour
{
	public delegate void OnSelectionChange(string item);

	public List<string> items = new List<string>();
	public UIFont font;
	public UILabel textLabel;
	public Vector2 padding = new Vector2(4f, 4f);
	public OnSelectionChange onSelectionChange;

	[SerializeField] string mSelectedItem;

	/// Setting a different item shows it on textLabel and calls onSelectionChange; clearing it (null) tells nobody.
	public string selection
	{
		get { return mSelectedItem; }
		set
		{
			if (mSelectedItem == value) return;
			mSelectedItem = value;
			if (value == null) return;
			if (textLabel != null) textLabel.text = value;
			if (onSelectionChange != null) onSelectionChange(value);
		}
	}
}

public class UIButtonColor : MonoBehaviour
{
	public GameObject tweenTarget;
	public Color pressed = Color.gray;
	public float duration = 0.2f;

	Color mColor;
	bool mInit;

	/// The target's resting colour (else read from its widget at first use).
	public Color defaultColor { set { Init(); mColor = value; } }

	void Start() { Init(); }

	void Init()
	{
		if (mInit) return;
		mInit = true;
		if (tweenTarget == null) tweenTarget = gameObject;
		UIWidget w = tweenTarget.GetComponent<UIWidget>();
		mColor = w != null ? w.color : Color.white;
	}

	void OnPress(bool isPressed)
	{
		if (!enabled) return;
		Init();
		TweenColor.Begin(tweenTarget, duration, isPressed ? pressed : mColor);
	}
}
