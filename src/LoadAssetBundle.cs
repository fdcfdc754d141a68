/*
 * Places the main camera at a fixed position and angle on wake, looks up a BundleLoader on the
 * same GameObject, then notifies the hosting page; SetBackgroundColor turns a six-digit hex string
 * into a solid camera clear color.
 */
using System;
using UnityEngine;

using DbScene;

public class LoadAssetBundle : MonoBehaviour
{
    private BundleLoader m_bundleLoader;

    public void SetBackgroundColor(string colorStr)
    {
        // Strings of any other length leave the camera unchanged; "FF8000" gives r=255, g=128,
        // b=0.
        if (colorStr.Length == 6)
        {
            byte r = Convert.ToByte(colorStr.Substring(0, 2), 16);
            byte g = Convert.ToByte(colorStr.Substring(2, 2), 16);
            byte b = Convert.ToByte(colorStr.Substring(4, 2), 16);
            Camera.main.clearFlags = CameraClearFlags.SolidColor;
            // Dividing by 255 maps each byte into Unity's 0–1 color range.
            Camera.main.backgroundColor = new Color(r / 255f, g / 255f, b / 255f);
        }
    }

    //-------------------------------------------------------------------------------------------------------
    // Unity hooks
    //-------------------------------------------------------------------------------------------------------
    private void Awake()
    {
        LogUtil.Info("LoadAssetBundle.Awake()");

        //Init bundle loader
        m_bundleLoader = GetComponent<BundleLoader>();
        if (m_bundleLoader == null)
        {
            LogUtil.Error("Could not find BundleLoader in the same Game Object!");
        }

        //Init camera
        Camera.main.transform.position = new Vector3(0, 15, -25);
        Camera.main.transform.eulerAngles = new Vector3(27, 0, 0);

        Application.ExternalCall("UnityIsReady");
    }
}
