/*
 * On click, copies its non-empty name and id tags to the target DynamicList, whose tag setters
 * rebuild its title; empty tags leave the list's previous values in place.
 */
using UnityEngine;

public class LoadedListSetter : MonoBehaviour {
	
	[SerializeField]
	private DynamicList m_targetList;
	
	[SerializeField]
	private string m_nameTag;
	[SerializeField]
	private string m_idTag;

	public DynamicList TargetList{
		get{return m_targetList;}
		set{ m_targetList = value; }
	}
	
	public string NameTag{
		get{return m_nameTag;}
		set{ m_nameTag = value; }
	}
	
	public string IdTag{
		get{return m_idTag;}
		set{ m_idTag = value; }
	}
	
	/// <summary>
	/// Private, yet still reached by the OnClick message, because Unity's message delivery also
	/// calls non-public methods.
	/// </summary>
	private void OnClick () {
		if(m_targetList != null){
			if(!string.IsNullOrEmpty(m_nameTag)){
				m_targetList.NameTag = m_nameTag;
			}
			if(!string.IsNullOrEmpty(m_idTag)){
				m_targetList.IdTag = m_idTag;
			}
		}
	}

}
