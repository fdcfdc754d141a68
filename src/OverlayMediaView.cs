/*
 * Assigns a click handler to the menu button, replacing any handler set before.
 */
using UnityEngine;

public class OverlayMediaView : MonoBehaviour {
    [SerializeField]
    private GameObject m_menuButton;

    public void SetOnMenuClicked(UIEventListener.VoidDelegate onClicked) {
        if (m_menuButton != null) {
            UIEventListener.Get(m_menuButton).onClick = onClicked;
        }
    }
}
