/*
 * Shows or hides listed objects when the sign-in state or the planner state changes, relative to
 * how each object was set up in the scene. Awake records each object's own active flag by instance
 * ID and subscribes only to the events whose list is non-empty. On each change, every object in
 * the matching list is set to its initial flag XORed with the new state, then the table is
 * repositioned and the draggable panel reset.
 */
using UnityEngine;
using System.Collections.Generic;


public class ObjectStateManager : MonoBehaviour {

    [SerializeField]
    private UITable m_tableOfObjects;
    
    private UIDraggablePanel m_draggablePanel;

    [SerializeField]
    private List<GameObject> m_toggleWhenSignedIn = new List<GameObject>();
    [SerializeField]
    private List<GameObject> m_toggleWhenPlanner = new List<GameObject>();

    private Dictionary<int, bool> m_initialStates = new Dictionary<int, bool>();
    
    /// <summary>
    /// An object listed twice, within one list or across both, throws here because its instance ID
    /// is added to the dictionary a second time.
    /// </summary>
    private void Init(GameObject go) {
        if (go != null) {
            m_initialStates.Add(go.GetInstanceID(), go.activeSelf);
            if (!go.activeInHierarchy) {
                // An object that is inactive in the hierarchy is briefly activated and then
                // restored, together with any inactive parents.
                TurnOnAndOff(go);
            }
        }
    }
    
    private void Awake(){
        m_draggablePanel = NGUITools.FindInParents<UIDraggablePanel>(m_tableOfObjects.gameObject);
        
        // Gather initial states if we are going to have to toggle them
        foreach (GameObject go in m_toggleWhenSignedIn) {
            Init (go);
        }
        if (m_toggleWhenSignedIn.Count > 0) {
            SignInManager.Instance.onSignInStateChange += CheckSigninState;
        }

        foreach (GameObject go in m_toggleWhenPlanner) {
            Init (go);
        }
        if (m_toggleWhenPlanner.Count > 0) {
            LoadLevel.onIsPlannerChanged += CheckIsPlanner;
        }
    }
    
    private void OnDestroy() {
        if (SignInManager.HasInstance) {
            SignInManager.Instance.onSignInStateChange -= CheckSigninState;
        }
        // Removed without a check; removing a handler that was never added does nothing.
        LoadLevel.onIsPlannerChanged -= CheckIsPlanner;
    }

    private void OnEnable() {
        // Reposition table whenever shown in case menu items have been added/removed
        if (m_tableOfObjects != null) {
            m_tableOfObjects.Reposition();
        }
    }

    /// <summary>
    /// Activates the object, recursing up through its parents while it is still inactive in the
    /// hierarchy, then puts each one back to its own original flag, so the net active states end up
    /// unchanged.
    /// </summary>
    private void TurnOnAndOff(GameObject go) {
        bool initialState = go.activeSelf;
        if (!go.activeSelf) {
            go.SetActive(true);
        }
        if (!go.activeInHierarchy) {
            TurnOnAndOff(go.transform.parent.gameObject);
        }
        go.SetActive(initialState);
    }

    private void CheckState(bool state, List<GameObject> list) {
        foreach (GameObject go in list) {
            if (go != null) {
                // An object that was initially active is hidden when the state is true; one that
                // was initially inactive is shown.
                go.SetActive (m_initialStates[go.GetInstanceID()] ^ state); // falseXORfalse = false, trueXORfalse = true, trueXORtrue = false!
            }
        }

        if (m_tableOfObjects != null) {
            m_tableOfObjects.Reposition();
        }
        if (m_draggablePanel != null) {
            m_draggablePanel.ResetPosition();
        }
    }

    private void CheckSigninState(bool isSignedIn) {
        CheckState(isSignedIn, m_toggleWhenSignedIn);
    }

    private void CheckIsPlanner(bool isPlanner) {
        CheckState(isPlanner, m_toggleWhenPlanner);
    }
}
