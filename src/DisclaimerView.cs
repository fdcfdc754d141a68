/*
 * Shows ProjectInfoManager's disclaimer text when enabled, or hides itself at once if there is
 * none. With a display time of zero or less the user dismisses it through the OK button; otherwise
 * it hides itself after that many seconds. Hiding clears the text, so later enables hide at once,
 * and fires the onDisclaimerHide callback a single time before clearing it.
 */
using UnityEngine;
using System.Collections;

public class DisclaimerView : MonoBehaviour
{
    [SerializeField]
    private GameObject m_okButton;
    [SerializeField]
    private UILabel m_disclaimerBody;

    public delegate void OnDisclaimerHide();
    public OnDisclaimerHide onDisclaimerHide;


    private void OnEnable()
    {
        if (string.IsNullOrEmpty(ProjectInfoManager.DisclaimerText))
        {
            gameObject.SetActive(false);
        }
        else
        {
            StartCoroutine(Show());
        }
    }

    public IEnumerator Show()
    {
        m_disclaimerBody.text = ProjectInfoManager.DisclaimerText;

        int dispTime = ProjectInfoManager.DisclaimerDisplayTime;
        if (dispTime <= 0)
        {
            UIEventListener.Get(m_okButton).onClick += Hide;
            m_okButton.SetActive(true);
        }
        else
        {
            m_okButton.SetActive(false);
            yield return new WaitForSeconds(dispTime);
            Hide(null);
        }
    }

    private void Hide(GameObject go)
    {
        gameObject.SetActive(false);
        ProjectInfoManager.DisclaimerText = string.Empty;

        if (onDisclaimerHide != null)
        {
            onDisclaimerHide();
            onDisclaimerHide = null;
        }
    }
}
