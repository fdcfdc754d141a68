/*
 * Resizes the clip area of the draggable panel on the same object to fill the screen below a
 * header bar whenever the ActivationScript reports a resolution change. A change that arrives
 * while the object is inactive is remembered and applied on the next OnEnable.
 */
using UnityEngine;

[RequireComponent(typeof(UIDraggablePanel))]
public class MenuPanelClippingUpdater : MonoBehaviour {
	
	[SerializeField]
	private float m_headerbarHeight;
	
	private bool m_updateOnEnable = false;
	private ActivationScript m_activationScript;
	
	private UIDraggablePanel m_draggablePanel;
	
	private void Awake () {
		m_draggablePanel = GetComponent<UIDraggablePanel>();
		m_activationScript = (ActivationScript)FindObjectOfType(typeof(ActivationScript));
		if(m_activationScript != null){
			m_activationScript.onResolutionChange += OnResolutionChange;
		}
	}
	
	private void OnDestroy () {
		if(m_activationScript != null){
			m_activationScript.onResolutionChange -= OnResolutionChange;
		}
	}
	
	private void OnEnable () {
		if(m_updateOnEnable){
			m_updateOnEnable = false;
			OnResolutionChange();
		}
	}
	
	private void OnResolutionChange () {
		if(gameObject.activeInHierarchy){
			UIPanel panel = m_draggablePanel.panel;
			// Only clipping panels are adjusted; a panel with any other clipping mode is left
			// unchanged.
			if(panel.clipping == UIDrawCall.Clipping.AlphaClip || panel.clipping == UIDrawCall.Clipping.HardClip){
				m_draggablePanel.ResetPosition();
				
				// Example: a screen height of 768 and a header of 88 give height 680 and a centre
				// y of -88 - 340 = -428. That is a clip area from -88 down to -768, with the fixed
				// menu width.
				float height = ActivationScript.NguiScreenHeight - m_headerbarHeight;
				float yCoord =
					- m_headerbarHeight
					- height/2.0f;
				panel.clipRange = new Vector4(
					0.0f,
					yCoord,
					ActivationScript.HardcodedMenuWidth,
					height
					);
				
				// Tells the draggable panel that its clipping changed, after its position was
				// reset above.
				m_draggablePanel.repositionClipping = true;
			}
		}
		else{
			m_updateOnEnable = true;
		}
	}
	
	
}
