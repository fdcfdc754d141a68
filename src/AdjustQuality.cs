/*
 * Draws a panel at the screen's top right showing shadow distance and cascade count, with a slider
 * that sets the global shadow distance.
 */
using UnityEngine;

public class AdjustQuality : MonoBehaviour
{
    // ========== Methods ==========
    void Start()
    {
    }

    protected void OnGUI()
    {
        GUI.skin.label.normal.textColor = Color.black;

        GUILayout.BeginArea(new Rect(Screen.width - 210, 120, 200, 100));
        GUILayout.Label("Shadow distance = " + QualitySettings.shadowDistance.ToString("###"));
        float shadowDistance = GUILayout.HorizontalSlider(QualitySettings.shadowDistance, 1f, 200.0f);
        GUILayout.Label("Shadow cascades = " + QualitySettings.shadowCascades.ToString());

        // The value is written back only when a control reported a change this frame.
        if (GUI.changed)
        {
            QualitySettings.shadowDistance = shadowDistance;
        }

        GUILayout.EndArea();
    }
}
