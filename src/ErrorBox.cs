/*
 * Shows an error panel with a title and a message, optionally followed by an error code, and
 * exposes its button so that callers can attach click handlers.
 */
using System;
using UnityEngine;

public class ErrorBox : MonoBehaviour {
	[SerializeField]
	private UILabel m_errorTitle;
	[SerializeField]
	private UILabel m_errorMessage;
	[SerializeField]
	private GameObject m_button;

	public GameObject Button { 
		get { return m_button; }
	}

	public void AddOnButtonClickDelegate(UIEventListener.VoidDelegate onClick) {
		UIEventListener.Get(m_button).onClick += onClick;
	}

	/// <summary>
	/// An empty title falls back to a fixed default, and an empty message falls back to the
	/// localized "ErrorRequest" text. With a code such as "42", the message gains a blank line,
	/// then the localized "ErrorCode" text directly followed by "42".
	/// </summary>
	public void DisplayErrorBox(string msg = null, string title = null, string errorCode = null) {
		gameObject.SetActive(true);
		
		if (String.IsNullOrEmpty(title)) {
			title = "TalvoNia";
		}
		if(m_errorTitle != null){
			m_errorTitle.text = title;
		}
		if (String.IsNullOrEmpty(msg)) {
			msg = Localization.instance.Get("ErrorRequest");
		}
		if (! String.IsNullOrEmpty(errorCode)) {
			msg = msg + "\n\n" + Localization.instance.Get("ErrorCode") + errorCode;
		}
		
		if(m_errorMessage != null){
			m_errorMessage.text = msg;
		}
	}
}
