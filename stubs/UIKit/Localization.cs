// Stand-in for the NGUI-style UI kit's localization: Localization (language TextAssets of
// `key = value` lines) and UILocalize (sets its label's text from the current language).
using System.Collections.Generic;
using UnityEngine;

public class Localization : MonoBehaviour
{
	static Localization mInst;

	public string startingLanguage;
	public TextAsset[] languages;

	Dictionary<string, string> mDictionary = new Dictionary<string, string>();
	string mLanguage;

	/// The Localization in the scene, or a new one on "_Localization" when there is none.
	public static Localization instance
	{
		get
		{
			if (mInst == null)
			{
				mInst = FindObjectOfType(typeof(Localization)) as Localization;
				if (mInst == null)
				{
					GameObject go = new GameObject("_Localization");
					DontDestroyOnLoad(go);
					mInst = go.AddComponent<Localization>();
				}
			}
			return mInst;
		}
	}

	/// The name of the loaded language; at first use it is the saved one ("Language" pref), else
	/// startingLanguage, else the first asset. Setting it loads the asset of that name (saving the
	/// choice) and sends "OnLocalize" to all UI; an unknown name empties the dictionary.
	public string currentLanguage
	{
		get
		{
			if (string.IsNullOrEmpty(mLanguage))
			{
				currentLanguage = PlayerPrefs.GetString("Language");
				if (string.IsNullOrEmpty(mLanguage)) currentLanguage = startingLanguage;
				if (string.IsNullOrEmpty(mLanguage) && languages != null && languages.Length > 0 && languages[0] != null)
					currentLanguage = languages[0].name;
			}
			return mLanguage;
		}
		set
		{
			if (mLanguage == value) return;
			if (!string.IsNullOrEmpty(value) && languages != null)
			{
				foreach (TextAsset asset in languages)
				{
					if (asset != null && asset.name == value) { Load(asset); return; }
				}
			}
			mDictionary.Clear();
			PlayerPrefs.DeleteKey("Language");
		}
	}

	void Awake()
	{
		if (mInst == null) { mInst = this; DontDestroyOnLoad(gameObject); }
		else if (mInst != this) Destroy(gameObject);
	}

	void OnDestroy() { if (mInst == this) mInst = null; }

	void Load(TextAsset asset)
	{
		mLanguage = asset.name;
		PlayerPrefs.SetString("Language", mLanguage);
		mDictionary = new Dictionary<string, string>();
		foreach (string raw in asset.text.Split('\n'))
		{
			string line = raw.Trim();
			int eq = line.IndexOf('=');
			if (line.Length == 0 || line.StartsWith("//") || eq < 0) continue;
			mDictionary[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
		}
		UIRoot.Broadcast("OnLocalize", this);
	}

	/// The text of key in the current language; a missing key gives the key itself.
	public string Get(string key)
	{
		string lang = currentLanguage;
		string val;
		return key != null && mDictionary.TryGetValue(key, out val) ? val : key;
	}
}

public class UILocalize : MonoBehaviour
{
	/// Empty: the label's text at first localization (or else the object's name) is the key.
	public string key;

	string mLanguage;
	bool mStarted;

	void OnLocalize(Localization loc)
	{
		if (mLanguage == loc.currentLanguage) return;
		UILabel lbl = GetComponent<UILabel>();
		if (string.IsNullOrEmpty(mLanguage) && string.IsNullOrEmpty(key) && lbl != null) key = lbl.text;
		string val = string.IsNullOrEmpty(key) ? loc.Get(name) : loc.Get(key);
		if (lbl != null)
		{
			UIInput input = NGUITools.FindInParents<UIInput>(gameObject);
			if (input != null && input.label == lbl) input.defaultText = val;
			else lbl.text = val;
		}
		mLanguage = loc.currentLanguage;
	}

	/// Applies the key again now, e.g. after it was changed.
	public void OnForceUpdate()
	{
		mLanguage = null;
		OnLocalize(Localization.instance);
	}

	void OnEnable() { if (mStarted) OnLocalize(Localization.instance); }

	void Start() { mStarted = true; OnLocalize(Localization.instance); }
}
