// Stand-in for the NGUI-style UI kit's containers: UIRoot, UIPanel, UIDrawCall.Clipping, UITable,
// UIDraggablePanel and NGUITools. They keep the state callers set; UITable lays children out.
using System.Collections.Generic;
using UnityEngine;

public class UIDrawCall
{
	public enum Clipping { None, HardClip, AlphaClip }
}

public class UIRoot : MonoBehaviour
{
	static readonly List<UIRoot> mRoots = new List<UIRoot>();

	public int manualHeight = 720;

	void OnEnable() { if (!mRoots.Contains(this)) mRoots.Add(this); }
	void OnDisable() { mRoots.Remove(this); }

	/// Sends funcName to every active object under every active root.
	public static void Broadcast(string funcName, object param)
	{
		foreach (UIRoot root in mRoots.ToArray())
			if (root != null) Send(root.transform, funcName, param);
	}

	static void Send(Transform t, string funcName, object param)
	{
		if (!t.gameObject.activeInHierarchy) return;
		t.gameObject.SendMessage(funcName, param, SendMessageOptions.DontRequireReceiver);
		for (int i = 0; i < t.childCount; ++i) Send(t.GetChild(i), funcName, param);
	}
}

public class UIPanel : MonoBehaviour
{
	public UIDrawCall.Clipping clipping = UIDrawCall.Clipping.None;
	public Vector4 clipRange;
	public float alpha = 1f;
}

public class UITable : MonoBehaviour
{
	public int columns = 0;

	/// Places the active children in rows of `columns` (0 = one row), left to right and top down,
	/// each cell as large as the biggest widget scale inside that child.
	public void Reposition()
	{
		List<Transform> list = new List<Transform>();
		for (int i = 0; i < transform.childCount; ++i)
		{
			Transform c = transform.GetChild(i);
			if (c.gameObject.activeSelf) list.Add(c);
		}

		float x = 0f, y = 0f, rowHeight = 0f;
		int col = 0;
		foreach (Transform c in list)
		{
			Vector2 size = Size(c);
			c.localPosition = new Vector3(x, -y, c.localPosition.z);
			x += size.x;
			rowHeight = Mathf.Max(rowHeight, size.y);
			if (columns > 0 && ++col >= columns)
			{
				col = 0; x = 0f; y += rowHeight; rowHeight = 0f;
			}
		}
	}

	static Vector2 Size(Transform t)
	{
		Vector2 size = Vector2.zero;
		foreach (UIWidget w in t.GetComponentsInChildren<UIWidget>())
		{
			Vector3 s = w.transform.localScale;
			size = new Vector2(Mathf.Max(size.x, s.x), Mathf.Max(size.y, s.y));
		}
		return size;
	}
}

[RequireComponent(typeof(UIPanel))]
public class UIDraggablePanel : MonoBehaviour
{
	public bool repositionClipping = false;

	Vector3 mStartPos;
	bool mStarted;

	public UIPanel panel { get { return GetComponent<UIPanel>(); } }

	void Awake() { mStartPos = transform.localPosition; mStarted = true; }

	/// Moves the panel back to where it started, keeping the clip area in place on screen.
	public void ResetPosition()
	{
		if (!mStarted) Awake();
		Vector3 offset = mStartPos - transform.localPosition;
		transform.localPosition = mStartPos;
		UIPanel p = panel;
		if (p != null) p.clipRange = new Vector4(p.clipRange.x - offset.x, p.clipRange.y - offset.y, p.clipRange.z, p.clipRange.w);
	}

	/// Nothing is dragged in this stand-in, so the content never needs to move back.
	public bool RestrictWithinBounds(bool instant) { return false; }

	void LateUpdate()
	{
		if (repositionClipping) { repositionClipping = false; ResetPosition(); }
	}
}

public static class NGUITools
{
	public static T FindInParents<T>(GameObject go) where T : Component
	{
		for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
		{
			T comp = t.GetComponent<T>();
			if (comp != null) return comp;
		}
		return null;
	}
}
