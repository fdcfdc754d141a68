/*
 * Coroutine that gathers application, device and graphics details, and optionally the accumulated
 * log text and a PNG screenshot, into one form, posts it to a fixed logging endpoint and waits for
 * the request to finish before disposing it. Callers must run it with StartCoroutine, as
 * LoadProduct does on Shift+L.
 */
using UnityEngine;
using System.Collections;

public class UploadData : MonoBehaviour
{
    public IEnumerator SendInfo(bool includeLog, bool includeScreenshot)
    {
        WWWForm form = new WWWForm();

        // Include static data about device, for later analysis
        form.AddField("unityVersion", Application.unityVersion);
        // Booleans and enums are sent as their ToString text; the integer fields further down use
        // the int overload of AddField.
        form.AddField("isWebPlayer", Application.isWebPlayer.ToString());
        form.AddField("streamedBytes", Application.streamedBytes.ToString());
        form.AddField("dataPath", Application.dataPath);
        form.AddField("streamingAssetsPath", Application.streamingAssetsPath);
        form.AddField("persistentDataPath", Application.persistentDataPath);
        form.AddField("temporaryCachePath", Application.temporaryCachePath);
        form.AddField("srcValue", Application.srcValue);
        form.AddField("absoluteURL", Application.absoluteURL);
        form.AddField("systemLanguage", Application.systemLanguage.ToString());

        form.AddField("operatingSystem", SystemInfo.operatingSystem);
        form.AddField("processorType", SystemInfo.processorType);
        form.AddField("processorCount", SystemInfo.processorCount);
        form.AddField("systemMemorySize", SystemInfo.systemMemorySize);

        form.AddField("graphicsMemorySize", SystemInfo.graphicsMemorySize);
        form.AddField("graphicsDeviceName", SystemInfo.graphicsDeviceName);
        form.AddField("graphicsDeviceVendor", SystemInfo.graphicsDeviceVendor);
        form.AddField("graphicsDeviceID", SystemInfo.graphicsDeviceID);
        form.AddField("graphicsDeviceVendorID", SystemInfo.graphicsDeviceVendorID);
        form.AddField("graphicsDeviceVersion", SystemInfo.graphicsDeviceVersion);
        form.AddField("graphicsShaderLevel", SystemInfo.graphicsShaderLevel);
        form.AddField("graphicsPixelFillrate", SystemInfo.graphicsPixelFillrate);

        // A per-device identifier sent in plain form data, so uploads from one device can be
        // grouped.
        form.AddField("deviceUniqueIdentifier", SystemInfo.deviceUniqueIdentifier);
        form.AddField("deviceName", SystemInfo.deviceName);
        form.AddField("deviceModel", SystemInfo.deviceModel);
        form.AddField("deviceType", SystemInfo.deviceType.ToString());

        form.AddField("supportedRenderTargetCount", SystemInfo.supportedRenderTargetCount);
        form.AddField("supportsShadows", SystemInfo.supportsShadows.ToString());
        form.AddField("supportsRenderTextures", SystemInfo.supportsRenderTextures.ToString());
        form.AddField("supportsImageEffects", SystemInfo.supportsImageEffects.ToString());

        form.AddField("supportsAccelerometer", SystemInfo.supportsAccelerometer.ToString());
        form.AddField("supportsGyroscope", SystemInfo.supportsGyroscope.ToString());
        form.AddField("supportsLocationService", SystemInfo.supportsLocationService.ToString());
        form.AddField("supportsVibration", SystemInfo.supportsVibration.ToString());

        form.AddField("supportsVertexPrograms", SystemInfo.supportsVertexPrograms.ToString());

        // With neither option set, only the device fields are sent and the coroutine yields only
        // for the request.
        if (includeLog)
        {
            // The leading line break starts the log on its own line in the received field.
            form.AddField("logText", "\r\n" + LogUtil.LogText);
        }
        if (includeScreenshot)
        {
            // ReadPixels copies from the active render target, so waiting for the end of the frame
            // ensures the finished image is captured rather than a partly drawn one.
            yield return new WaitForEndOfFrame();
            // Matches the screen size with RGB24, which drops alpha, and no mipmaps, which a
            // one-off PNG does not need.
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            var bytes = tex.EncodeToPNG();
            // Textures hold native memory that Unity frees only on Destroy, so it is released once
            // the PNG bytes are taken.
            Destroy(tex);
            form.AddBinaryData("screenShot", bytes, "screenshot.png", "image/png");
        }
        {
            var url = "https://log.example/levelviewer.php";
            // Supplying a form makes WWW send a POST; yielding it suspends the coroutine until the
            // request completes.
            var www = new WWW(url, form);
            yield return www;
            // Releases the request's resources; the response is never read.
            www.Dispose();
        }
    }
}
