/*
 * Finds the SSAOEffect on the main camera once at start, then on every GUI pass draws a top-right
 * panel with a toggle that enables it and a slider for its radius.
 */
using UnityEngine;

public class AdjustSettings : MonoBehaviour
{
    // ========== Fields ==========
    private SSAOEffect ssaoScript;

    // ========== Methods ==========
    void Start()
    {
        // On either failure the error is only logged and ssaoScript stays null.
        if (Camera.main != null)
        {
            ssaoScript = Camera.main.GetComponent<SSAOEffect>();
            if (ssaoScript == null)
            {
                LogUtil.Error("ssaoScript == null");
            }
        }
        else
        {
            LogUtil.Error("Camera.main == null");
        }
    }

    protected void OnGUI()
    {
        // GUI.skin is shared, so these colours also apply to GUI panels drawn later.
        GUI.skin.label.normal.textColor = Color.black;
        GUI.skin.toggle.normal.textColor = Color.black;
        GUI.skin.toggle.hover.textColor = Color.blue;
        GUI.skin.toggle.active.textColor = Color.gray;
        GUI.skin.toggle.onNormal.textColor = Color.green;
        GUI.skin.toggle.onHover.textColor = Color.blue;
        GUI.skin.toggle.onActive.textColor = Color.gray;

        GUILayout.BeginArea(new Rect(Screen.width - 210, 10, 200, 100));

        ssaoScript.enabled = GUILayout.Toggle(ssaoScript.enabled, "SSAO");
        GUILayout.Label("Radius = " + ssaoScript.m_Radius.ToString("0.0"));
        // The slider keeps the radius between 0.1 and 1.0 and writes it back on every pass.
        ssaoScript.m_Radius = GUILayout.HorizontalSlider(ssaoScript.m_Radius, 0.1f, 1.0f);

        GUILayout.EndArea();
    }
}
