/*
 * Activates a message box, sets its text and shows or hides its continue button on each call.
 */
using UnityEngine;

public class IncompBox : MonoBehaviour {
	[SerializeField]
	private UILabel m_errorMessage;
	[SerializeField]
	private GameObject m_continueButton;
	[SerializeField]
	private GameObject m_appstoreButton;

	public void DisplayBox(string msg, bool showContinue) {
		gameObject.SetActive(true);
		if(m_errorMessage != null){
			m_errorMessage.text = msg;
		}

		m_continueButton.SetActive(showContinue);
	}
}
