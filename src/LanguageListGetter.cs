/*
 * Supplies one list entry per language asset of the Localization component, using the asset name
 * as both id and text and marking the current language as selected. Clicking an entry switches the
 * language and, if a back button is set, sends it OnClick to leave the list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LanguageListGetter : AbstractListProvider {
	[SerializeField]
	private Localization m_localization;
	[SerializeField]
	private GameObject m_backButton;
	private bool m_previousPreparationSucceeded = false;

	private List<ListItemScript.ListItemStruct> m_list = new List<ListItemScript.ListItemStruct>();
	
	public override IEnumerator PrepareList (string idTag) {
		// Reset first, so that a run with no languages reports failure. DynamicList then keeps its
		// old items.
		m_previousPreparationSucceeded = false;
		m_list.Clear();
		
		if(m_localization != null){
			foreach (TextAsset lang in m_localization.languages) {
				m_list.Add(new ListItemScript.ListItemStruct(lang.name, lang.name, null, (lang.name == m_localization.currentLanguage)));
			}
		}
		else{
			LogUtil.Error("LanguageListGetter.PrepareList(): Localization not set in gameobject " + gameObject.name);
		}
		
		if(IsPrepared()){
			m_previousPreparationSucceeded = true;
		}
		
		// All the work is synchronous; this single yield only makes the method a coroutine that
		// finishes one frame later.
		yield return null;
	}
	public override bool IsPrepared () {
		return m_list.Count > 0;
	}
	public override bool PreviousPreparationSucceeded () {
		return m_previousPreparationSucceeded;
	}
	public override List<ListItemScript.ListItemStruct> GetList () {
		return m_list;
	}
	
	public override void OnItemClicked (GameObject go) {
		ListItemScript listItemScript = go.GetComponent<ListItemScript>();
		if(listItemScript != null){
			LogUtil.Debug("Setting language to " + listItemScript.Entry.Id);
			m_localization.currentLanguage = listItemScript.Entry.Id;
			if(m_backButton != null){
				// DontRequireReceiver keeps the message from raising an error when the back button
				// has no OnClick handler.
				m_backButton.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
			}
		}
	}

}
