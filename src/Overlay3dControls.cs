/*
 * Exposes the overlay's control groups. When auto placement is on, it also lays out the navigation
 * buttons and the menu button in one row across the screen after each resolution change.
 */
using UnityEngine;

public class Overlay3dControls : MonoBehaviour {
    [SerializeField]
    private NavControls m_navControls;
    [SerializeField]
    private ModeControls m_modeControls;
    [SerializeField]
    private ZoomControls m_zoomControls;
    [SerializeField]
    private GameObject m_menuButton;

    [SerializeField]
    private bool m_autoMobilePlacement;

    public NavControls NavControls { get { return m_navControls; } }
    public ModeControls ModeControls { get { return m_modeControls; } }
    public ZoomControls ZoomControls { get { return m_zoomControls; } }
    public GameObject MenuButton { get { return m_menuButton; } }

    private void Awake() {
        if (m_autoMobilePlacement) {
            RefManager.ActivationScriptInstance.onResolutionChange += OnResolutionChange;
        }
    }

    private void OnResolutionChange() {
        if (m_autoMobilePlacement) {
            float screenWidth = ActivationScript.NguiScreenWidth;
            // Gives every nav button and the menu button an equal slot. With width 1000, four nav
            // buttons and a menu button, slots are 200 wide, the nav buttons land at -400, -200, 0
            // and 200, and the menu takes the last slot at 400.
            int numButtonSlots = (m_menuButton != null ? 1 : 0) +
                (m_navControls != null ? m_navControls.ButtonCount : 0);
            float buttonWidth = screenWidth / numButtonSlots;
            float navButtonsWidth = buttonWidth * (m_navControls != null ? m_navControls.ButtonCount : 0);
            float startOffset = -0.5f * screenWidth;
            if (m_navControls != null) {
                m_navControls.DistributeButtonsHorizontally(navButtonsWidth, startOffset);
            }
            if (m_menuButton != null) {
                m_menuButton.transform.localPosition = new Vector3(startOffset + (numButtonSlots - 0.5f) * buttonWidth, 0.0f, 0.0f);
            }
        }
    }
}
