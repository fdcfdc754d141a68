/*
 * Sets a global shadow distance of 20 and four shadow cascades once, at Start.
 */
using UnityEngine;

public class InitializeSettings : MonoBehaviour
{
    private void Start()
    {
        QualitySettings.shadowDistance = 20;
        QualitySettings.shadowCascades = 4;
    }
}
