/*
 * Password sign-in form. Awake wires the button so that a click passes OnClickSignIn to the
 * activation script's connectivity check. An empty password is rejected locally; otherwise
 * SignInManager.SignIn runs with a 30 second timeout and this view's callbacks, which toggle the
 * loading message and show the returned error.
 */
using UnityEngine;

public class SignInView : MonoBehaviour
{
	[SerializeField] private GameObject m_signInButton;
	[SerializeField] private UIInput m_email;
	[SerializeField] private UIInput m_password;
	[SerializeField] private GameObject m_loadingMessage;
	[SerializeField] private GameObject m_errorMessage;
	[SerializeField] private GameObject m_backButton;

	void Awake()
	{
		LogUtil.Info("SignInView.Awake()");

		if (m_signInButton != null)
		{
			UIEventListener.Get(m_signInButton).onClick += delegate(GameObject go) {
				RefManager.ActivationScriptInstance.CheckConnectivity(OnClickSignIn);
			};
		}
	}


	void OnClickSignIn()
	{
		// Only the password is checked here; an empty email still goes to the server.
		if (m_password.text.Length < 1) {
			UILocalize localizeErrMsg = m_errorMessage.GetComponent<UILocalize>();
			localizeErrMsg.key = "ErrorLoginFailed";
			localizeErrMsg.OnForceUpdate();
			m_errorMessage.SetActive(true);
		} else {
			StartCoroutine(SignInManager.Instance.SignIn(m_email.text, m_password.text, 30, IsSigningIn, OnSignInCompleted, OnSignInFailure));
		}
	}
	
	void IsSigningIn(bool state)
	{
		if (m_loadingMessage != null)
		{
			m_loadingMessage.SetActive(state);
		}
	}

	void OnSignInFailure(string errorMsg, string errorCode)
	{
		RefManager.DisplayClonedErrorBox("_SignInFailureErrorBox", errorMsg, null, errorCode);
	}

	/// <summary>
	/// The error label is re-keyed on every completion but shown only when hasError is true. On
	/// success, OnClick is sent to the back button, and nothing happens if no component handles it.
	/// </summary>
	void OnSignInCompleted(bool success, bool hasError, string errorMessage)
	{
		if (m_errorMessage != null)
		{
			UILocalize localizeErrMsg = m_errorMessage.GetComponent<UILocalize>();
			localizeErrMsg.key = errorMessage;
			localizeErrMsg.OnForceUpdate();
			m_errorMessage.SetActive(hasError);
		}

		SignInManager signInMgr = SignInManager.Instance;

		string logMessage = "Sign in completed";
		if (signInMgr.IsSignedIn)
		{
			logMessage += ". Sign in SUCCEEDED";
			logMessage += ". Username = " + signInMgr.Username;
			logMessage += ". License = " + signInMgr.LicenseName;
			logMessage += ".";

			if (m_backButton != null)
			{
				m_backButton.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
			}	
		}
		else
		{
			logMessage += ". Sign in FAILED.";
		}

		LogUtil.Debug(logMessage);
	}
}
