/*
 * Keeps the UILabel on the same object showing one kind of status text chosen in the inspector:
 * project title, loaded item counts, signed-in user, environment or version. Awake subscribes only
 * to the event source for the chosen kind, while OnDestroy unsubscribes from all of them. Every
 * update goes through ChangeInfo, which fits the text into the label with an ellipsis.
 */
using UnityEngine;

public class InfoWatcher : MonoBehaviour {
	
	private UILabel m_label;

	public enum InfoTypeEnum {
		ProjectTitle,
		NumItemsLoaded,
		SignedInEmail,
		Environment,
		VersionString
	}

	[SerializeField]
	private InfoTypeEnum m_infoType;
	[SerializeField]
	private BundleLoader m_bundleLoader;

	private void Awake () {
		LogUtil.Info("InfoWatcher.Awake()");
		m_label = GetComponent<UILabel>();

		// Without a UILabel nothing is subscribed, so the object stays inert.
		if(m_label != null){
			switch(m_infoType){
			case InfoTypeEnum.ProjectTitle:
				ProjectInfoManager.onTitleChange += ChangeInfo;
				break;
			case InfoTypeEnum.NumItemsLoaded:
				if(m_bundleLoader != null){
					m_bundleLoader.onNumItemsChanged += ChangeNumItems;
				}
				else{
					LogUtil.Error("InfoWatcher.Awake(): When choosing NumItemsLoaded, m_bundleLoader must be set");
				}
				break;
			case InfoTypeEnum.SignedInEmail:
				SignInManager.Instance.onSignInStateChange += OnSignInStateChange;
				break;
			
			case InfoTypeEnum.Environment:
				UrlManager.onEnvironmentChange += OnEnvironmentChange;
				// The environment and version kinds fill the label at once; the other kinds wait
				// for their first event.
				OnEnvironmentChange(UrlManager.Environment);
				break;
			case InfoTypeEnum.VersionString:
				m_label.text = "Version " + ActivationScript.Version;
				break;
			
			default:
				LogUtil.Error("Invalid InfoType: " + m_infoType.ToString());
				break;
			}
		}
		else{
			LogUtil.Error("InfoWatcher.Awake(): No UILabel component attached to gameobject '" + gameObject.name + "'");
		}
	}

	private void OnDestroy () {
		// Removing a handler that was never added does nothing for C# events, so every source can
		// be unsubscribed whatever kind was chosen.
		ProjectInfoManager.onTitleChange -= ChangeInfo;
		if(m_bundleLoader != null){
			m_bundleLoader.onNumItemsChanged -= ChangeNumItems;
		}
		if(SignInManager.HasInstance){
			SignInManager.Instance.onSignInStateChange -= OnSignInStateChange;
		}
		UrlManager.onEnvironmentChange -= OnEnvironmentChange;
	}

	private void ChangeInfo (string newText) {
		RsNguiUtils.FitTextIntoLabel(newText, m_label, "...");
	}
	private void ChangeNumItems (int numItemsStartedLoading, int numItemsFinishedLoading) {
		// Example: 3 finished out of 5 started shows "3 / 5".
		ChangeInfo(numItemsFinishedLoading.ToString() + " / " + numItemsStartedLoading.ToString());
	}
	
	private void OnSignInStateChange (bool signInState) {
		// Later checks overwrite earlier ones, so the email wins over the name stored under the
		// facebookUsername preference, which wins over the username. If all are empty, the label
		// is blanked; signing out shows "-".
		if(signInState){
			string email = string.Empty;
			if(!string.IsNullOrEmpty(SignInManager.Instance.Username)){
				LogUtil.Debug(" We have a username, use this " + SignInManager.Instance.Username);
				email = SignInManager.Instance.Username;
			}
			string loggedinFb = PlayerPrefs.GetString("facebookUsername");
			if(!string.IsNullOrEmpty(loggedinFb)){
				LogUtil.Debug(" We have a facebook username, use this " + loggedinFb);
				email = loggedinFb;
			}
			if(!string.IsNullOrEmpty(SignInManager.Instance.Email)){
				LogUtil.Debug(" We have a email, use this " + SignInManager.Instance.Email);
				email = SignInManager.Instance.Email;
			}
			
			ChangeInfo(email);
		}
		else{
			ChangeInfo("-");
		}
	}
	
	private void OnEnvironmentChange (string newEnv) {
		// An empty environment clears the label instead of showing a bare prefix.
		ChangeInfo(string.IsNullOrEmpty(newEnv) ? string.Empty : "Environment: " + newEnv);
	}
	
}
