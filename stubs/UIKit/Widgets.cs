// Stand-in for the NGUI-style UI kit's widgets (UIWidget, UILabel, UISprite, UITexture, UIFont):
// they draw nothing but hold what callers set; UIFont measures text with a fixed glyph width.
using System.Text.RegularExpressions;
using UnityEngine;

public class UIWidget : MonoBehaviour
{
	[SerializeField] protected Color mColor = Color.white;
	Transform mTrans;

	public Color color { get { return mColor; } set { mColor = value; } }
	public float alpha { get { return mColor.a; } set { Color c = mColor; c.a = value; mColor = c; } }
	public Transform cachedTransform { get { if (mTrans == null) mTrans = transform; return mTrans; } }

	protected virtual void Awake() { mTrans = transform; }

	// Sizes come from art this stand-in does not have, so the scale stays as it is.
	public virtual void MakePixelPerfect() { }
}

public class UILabel : UIWidget
{
	[SerializeField] string mText = "";
	public UIFont font;
	public int lineWidth;

	public string text { get { return mText; } set { mText = value ?? ""; } }
}

public class UISprite : UIWidget
{
	public string spriteName;
	// Stand-in: the sprite's border in pixels, set by whoever builds the sprite (no atlas here).
	public Vector4 border;
}

public class UITexture : UIWidget
{
	public Texture mainTexture;
	public Shader shader;
}

public class UIFont : MonoBehaviour
{
	public enum SymbolStyle { None }

	// Stand-in: every glyph is this wide, in units of the line height.
	public float glyphWidth = 0.5f;

	static readonly Regex sColorCode = new Regex(@"\[([0-9a-fA-F]{6}|-)\]");

	/// Size of the printed text in line-height units (scale by the label's size to get pixels).
	public Vector2 CalculatePrintedSize(string text, bool encoding, SymbolStyle symbolStyle)
	{
		if (string.IsNullOrEmpty(text)) return Vector2.zero;
		if (encoding) text = sColorCode.Replace(text, "");
		string[] lines = text.Split('\n');
		int longest = 0;
		foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
		return new Vector2(longest * glyphWidth, lines.Length);
	}
}
