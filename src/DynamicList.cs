/*
 * Builds a scrollable table of list-item buttons from the entries that an AbstractListProvider on
 * the same object prepares, and passes clicks back to that provider. DisplayList waits for the
 * connectivity check and then runs CreateButtonList. That coroutine prepares the provider with the
 * current id tag, clears the old children, and adds a leading spacer, one item per entry and a
 * trailing spacer before repositioning the table. Setting IdTag or NameTag rebuilds the title from
 * the template, and any sign-in change clears all items. m_selectedListItems tracks which items
 * show as selected so that a click can clear their marks.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class DynamicList : MonoBehaviour {
	private AbstractListProvider m_listProvider;
	[SerializeField]
	private UILabel m_title;
	[SerializeField]
	private string m_titleTemplate; // add %ID% and %NAME% tags, which are replaced with their respective names. In that way the title are updated dynamically when either value is changed.
	
	[SerializeField]
	private GameObject m_draggablePanelObject;
	[SerializeField]
	private UITable m_tableOfObjects;
	private UIDraggablePanel m_draggablePanelScript;

	[SerializeField]
	private ListItemScript m_listItemPrefab;
    /// <summary>
    /// Holds the items whose entry is marked Selected. It is emptied whenever the table is cleared,
    /// and after each click it is cut down to the clicked item.
    /// </summary>
    private List<ListItemScript> m_selectedListItems = new List<ListItemScript>();

	/// <summary>
	/// Set at the end of a rebuild and consumed by the next Update, so that the bounds restriction
	/// runs on a later frame than the rebuild rather than inside it.
	/// </summary>
	private bool m_restrictWithinBoundsOnNextUpdate = false;
	
	[SerializeField]
	private GameObject m_tweenTarget;
	
	[SerializeField]
	private GameObject m_targetBackButton;
	
	[SerializeField]
	private ActivationScript m_activationScript;
	
	/// <summary>
	/// Passed to the provider's PrepareList and substituted for %ID% in the title.
	/// </summary>
	private string m_idTag;
	private string m_nameTag;

	public string IdTag{
		get{return m_idTag;}
		set{m_idTag = value; SetTitle();}
	}
	
	public string NameTag{
		get{return m_nameTag;}
		set{m_nameTag = value; SetTitle();}
	}
	
	private void SetTitle(){
		if(m_title != null && !string.IsNullOrEmpty(m_titleTemplate)){
			// Example: template "%NAME% (%ID%)" with NameTag "Maps" and IdTag "7" gives "Maps
			// (7)". Each setter rebuilds the whole title, so the other tag keeps its last value. A
			// tag that is still null removes its placeholder, because Replace treats a null
			// replacement as empty.
			m_title.text = m_titleTemplate.Replace("%ID%", m_idTag).Replace("%NAME%", m_nameTag);
		}
	}
	
	/// <summary>
	/// Writes the label directly; the next IdTag or NameTag assignment overwrites it with the
	/// template result.
	/// </summary>
	public string Title {
		get { return m_title != null ? m_title.text : null; }
		set {
			if (m_title != null) {
				m_title.text = value;
			}
		}
	}
	
	void Awake () {
		m_listProvider = GetComponent<AbstractListProvider>();
		if(m_listProvider == null){
			LogUtil.Error("Could not find an AbstractListProvider-component in gameobject " + gameObject.name);
		}
		if(m_tableOfObjects != null){
			// The draggable panel is looked up on the table's parent, so the table must sit
			// directly under the scroll panel object.
			m_draggablePanelScript = m_tableOfObjects.transform.parent.GetComponent<UIDraggablePanel>();
		}
		
		// Any sign-in change, in or out, removes every built item; the items come back only when
		// DisplayList runs again.
		SignInManager.Instance.onSignInStateChange += OnSignInStateChange;
	}
	
	private void OnSignInStateChange (bool isSignedIn) {
		RemoveButtons();
	}
	
	private void OnDestroy () {
		// Checked first so that teardown does not go through Instance when no manager exists.
		if(SignInManager.HasInstance){
			SignInManager.Instance.onSignInStateChange -= OnSignInStateChange;
		}
	}
	
	public void DisplayList () {
		// The list is built only from inside the connectivity callback; if the callback never
		// runs, nothing is rebuilt.
		m_activationScript.CheckConnectivity(() => {
			StartCoroutine(CreateButtonList());
		});
	}
	
	private void Update () {
		if(m_draggablePanelScript != null && m_restrictWithinBoundsOnNextUpdate){
			m_restrictWithinBoundsOnNextUpdate = false;
			m_draggablePanelScript.RestrictWithinBounds(true);
		}
	}
	
	private IEnumerator CreateButtonList () {
		if(m_listProvider == null){
			throw new System.InvalidOperationException("Missing an AbstractListProvider-component");
		}
		// Waits for the provider's preparation coroutine. A failed preparation ends here and
		// leaves the existing items untouched.
		yield return StartCoroutine(m_listProvider.PrepareList(m_idTag));
		if(! m_listProvider.PreviousPreparationSucceeded()){
			yield break;
		}
		List<ListItemScript.ListItemStruct> entryList = m_listProvider.GetList();
		// A null entry list, table or prefab skips the whole rebuild, which also keeps the old
		// items.
		if(entryList != null && m_tableOfObjects != null && m_listItemPrefab != null){
			if(m_draggablePanelObject != null){
				m_draggablePanelObject.SetActive(true);
				if(m_draggablePanelScript.panel != null){
					m_draggablePanelScript.ResetPosition();
				}
			}
			
			// Old items are removed only after preparation succeeded, so a failed refresh never
			// leaves an empty table.
			RemoveButtons();
			
			// this is a hack to get a spacing between the back button and the first item in the list
			GameObject spacerObject = new GameObject("000_Spacer", typeof(SpacerWidget));
			if(spacerObject != null){
				AddObjectToParent(spacerObject, m_tableOfObjects.gameObject);
			}
			
			for ( int i = 0; i < entryList.Count; ++i ) {
				ListItemScript.ListItemStruct entry = entryList[i];
				// Entries without an Id are skipped but i still advances, so names and shapes
				// follow positions in entryList, not the built items. For example, if the first
				// entry has no Id, no item gets the Top shape.
				if(string.IsNullOrEmpty(entry.Id)){
					continue;
				}

				GameObject listItemObject = Instantiate(m_listItemPrefab.gameObject) as GameObject;
				if(listItemObject == null){
					LogUtil.Error("Could not clone listItem-prefab, skipping...");
					continue;
				}

				// Example: i = 0 gives "001_listItem" and i = 41 gives "042_listItem". Zero-padded
				// names stay in order between "000_Spacer" and "999_Spacer" for up to 998 entries.
				listItemObject.name = (i + 1).ToString("D3") + "_listItem";
				ListItemScript listItemScript = listItemObject.GetComponent<ListItemScript>();
				if(listItemScript == null){
					LogUtil.Error("Could not get ListItemScript from cloned ListItem, skipping...");
					continue;
				}
                // Items built as already selected are recorded so that the next click can clear
                // their check marks.
                if (entry.Selected ) {
                    m_selectedListItems.Add(listItemScript);
                }

				// One entry gives Single. Otherwise index 0 is Top, the last index is Bottom and
				// the rest are Middle; for example, three entries give Top, Middle, Bottom.
				if(entryList.Count == 1){
					listItemScript.ButtonType = ListItemScript.ButtonTypeEnum.Single;
				}
				else if(i == 0){
					listItemScript.ButtonType = ListItemScript.ButtonTypeEnum.Top;
				}
				else if(i == entryList.Count - 1){
					listItemScript.ButtonType = ListItemScript.ButtonTypeEnum.Bottom;
				}
				else{
					listItemScript.ButtonType = ListItemScript.ButtonTypeEnum.Middle;
				}
				// Activated before Entry is assigned, because the Entry setter may start a
				// thumbnail coroutine, and Unity cannot start coroutines on an inactive object.
				listItemObject.SetActive(true);

				listItemScript.Entry = entry;

				UIEventListener.Get(listItemObject).onClick += OnItemClicked;
				AddObjectToParent(listItemObject, m_tableOfObjects.gameObject);
				
				// Only when a tween target is set does each item get a ButtonTransition from this
				// list to that target. It carries the target's back button as its return button
				// and passes "DisplayList" by name as the method to call at the end.
				if(m_tweenTarget != null){
					ButtonTransition btn = listItemObject.AddComponent<ButtonTransition>();
					btn.From = gameObject;
					btn.To = m_tweenTarget;
					btn.CallAtEndOnTo = "DisplayList";
					btn.ReturnButton = m_targetBackButton;
				}

			}
			
			// this is a hack to get an extra spacing at the end of the list
			GameObject spacerObject2 = new GameObject("999_Spacer", typeof(SpacerWidget));
			if(spacerObject2 != null){
				AddObjectToParent(spacerObject2, m_tableOfObjects.gameObject);
			}
			
			// The bounds restriction is deferred to Update, while the reposition and position
			// reset run now.
			m_restrictWithinBoundsOnNextUpdate = true;
			if(m_tableOfObjects != null){
				m_tableOfObjects.Reposition();
			}
			if(m_draggablePanelScript != null){
				m_draggablePanelScript.ResetPosition();
			}
		}
	}

	private void RemoveButtons () {
		if(m_tableOfObjects != null){
			List<GameObject> children = new List<GameObject>();
			// Children are collected first and destroyed afterwards, so the transform being
			// enumerated is not changed during the loop.
			foreach (Transform child in m_tableOfObjects.transform)
			{
				children.Add(child.gameObject);
			}
			children.ForEach(child => Destroy(child)); 
			// Destroy only takes effect at the end of the frame. Detaching now keeps the dying
			// children out of the table while new items are added right after.
			m_tableOfObjects.transform.DetachChildren();
            m_selectedListItems.Clear();
			System.GC.Collect();
		}
	}
	
	/// <summary>
	/// Setting transform.parent keeps the world position, so the saved local position and scale are
	/// re-applied afterwards. This way the child keeps its own local values under the new parent;
	/// for example, a fresh object at local (0,0,0), scale 1 stays at (0,0,0), scale 1 relative to
	/// the table.
	/// </summary>
	private void AddObjectToParent( GameObject goChild, GameObject goParent ) {
		// keep address for local coordinates 
		Vector3 local_position_original = goChild.transform.localPosition;
		Vector3 local_scale_original = goChild.transform.localScale;
		goChild.transform.parent = goParent.transform;
		goChild.transform.localScale = local_scale_original;
		goChild.transform.localPosition = local_position_original;
	}

	/// <summary>
	/// The clicked item is added before the loop so that it is included. Each tracked item gets
	/// Selected true only if it is the clicked one, and assigning Entry back refreshes its check
	/// icon. Afterwards only the clicked item stays tracked, so the next click has just that one to
	/// clear. Then the provider handles the click.
	/// </summary>
	private void OnItemClicked(GameObject go) {
		ListItemScript currSelected = go.GetComponent<ListItemScript>();
        m_selectedListItems.Add(currSelected);
		foreach (ListItemScript currButton in m_selectedListItems) {
			ListItemScript.ListItemStruct entry = currButton.Entry;
			entry.Selected = ReferenceEquals(currButton, currSelected);
			currButton.Entry = entry;
		}
        m_selectedListItems.Clear();
        m_selectedListItems.Add(currSelected);

		m_listProvider.OnItemClicked(go);
	}
}
