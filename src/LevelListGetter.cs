/*
 * Lists the level names of the LoadLevel's level list manager and marks the current selection. The
 * first click on a level makes it the selection, and clicking the already selected level switches
 * to the 3D view.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LevelListGetter : AbstractListProvider {

	[SerializeField]
	private LoadLevel m_loadLevel;
	[SerializeField]
	private ActivationScript m_activationScript;
	private bool m_previousPreparationSucceeded = false;

	private List<ListItemScript.ListItemStruct> m_list = new List<ListItemScript.ListItemStruct>();
	
	public override IEnumerator PrepareList (string idTag) {
		m_previousPreparationSucceeded = false;
		m_list.Clear();
		
		if(m_loadLevel != null){
			foreach (string level in m_loadLevel.LevelListManager.Entries) {
				// Each name serves as both id and text, so duplicate level names give entries that
				// a click cannot tell apart.
				m_list.Add(new ListItemScript.ListItemStruct(level, level, null, (m_loadLevel.LevelListManager.selection == level)));
			}
		}
		else{
			LogUtil.Error("LevelListGetter.PrepareList(): LoadLevel not set in gameobject " + gameObject.name);
		}
		
		// Succeeds only with at least one level; an unset LoadLevel or an empty list leaves the
		// flag false.
		if(IsPrepared()){
			m_previousPreparationSucceeded = true;
		}
		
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
			// Example: with selection "A", clicking "B" selects B, and clicking "B" again calls
			// SwitchTo3dView.
			if (m_loadLevel.LevelListManager.selection != listItemScript.Entry.Id)
			{
				m_loadLevel.LevelListManager.selection = listItemScript.Entry.Id;
			}
			else
			{
				m_activationScript.SwitchTo3dView(go);
			}
		}
	}

}
