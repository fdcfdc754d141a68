/*
 * Opens the URL that UrlManager gives for the configured type when clicked, and does nothing if
 * that URL is empty.
 */
using UnityEngine;

public class LaunchUrl : MonoBehaviour {
	[SerializeField]
	private UrlManager.LaunchUrlType m_urlType;
	
	public void OnClick () {
		string url = UrlManager.GetLaunchUrl(m_urlType);
		if(!string.IsNullOrEmpty(url)){
			LogUtil.Debug("Launching url: " + url);
			Application.OpenURL(url);
		}
	}
}
