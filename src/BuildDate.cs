/*
 * Logs a revision number from PlayerPrefs on awake, in edit mode too, and on request shows it in
 * parentheses on the assigned label.
 */
using UnityEngine;

[ExecuteInEditMode]
public class BuildDate : MonoBehaviour
{
    // ========== Fields ==========
    [SerializeField]
    private UILabel m_label;

    // ========== Methods ==========
    private void Awake()
    {
        LogUtil.Info("BuildDate.Awake()" + PlayerPrefs.GetInt("revison", -1));
    }

    private void Start()
    {
    }

    public void UpdateBuildLabel()
    {
        if (m_label != null)
        {
            // If the key is absent, the label shows "(-1)".
            m_label.text = "(" + PlayerPrefs.GetInt("revison", -1) + ")";
        }
    }
}
