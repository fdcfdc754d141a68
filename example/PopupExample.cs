// The `popup` scene's one OnGUI caller of Popup.List: a button at (10, 10) opening a list of
// view modes below it; the picked entry is printed.
using System;
using UnityEngine;

public class PopupExample : MonoBehaviour
{
	public Action<string> onPick;

	static readonly GUIContent[] s_entries = { new GUIContent("Fly"), new GUIContent("First person"), new GUIContent("Male"), new GUIContent("Female") };
	readonly GUIStyle m_listStyle = new GUIStyle { fixedHeight = 20f };
	bool m_showList;
	int m_entry;

	void OnGUI()
	{
		if (Popup.List(new Rect(10f, 10f, 120f, 20f), 120f, true, true, ref m_showList, ref m_entry,
			new GUIContent(s_entries[m_entry].text), new GUIContent(s_entries[m_entry].text), new GUIContent(s_entries[m_entry].text),
			s_entries, m_listStyle))
		{
			if (onPick != null) onPick("Picked " + m_entry + " " + s_entries[m_entry].text);
		}
	}
}
