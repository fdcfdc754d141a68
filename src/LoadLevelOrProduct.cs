/*
 * A MonoBehaviour with Unity message methods and public entry points for launching from a request
 * or XML, setting a profile, and showing projects, products, images, levels and scenes; every body
 * is empty, so calling any member changes nothing.
 */
using UnityEngine;

public class LoadLevelOrProduct : MonoBehaviour
{
    protected void Awake()
    {

    }

    protected void Start()
    {
    }

    protected void Update()
    {

    }

    protected void OnGui()
    {
    }

    public void ShowMenu()
    {
    }

    /// <summary>
    /// The request string is accepted but not read, so no level or product is loaded.
    /// </summary>
    public void Launch(string talvonia_req)
    {
    }

    public void SetProfile(string url)
    {
    }

    public void LaunchFromXml(string xml)
    {
    }

    private void LoadProfile(string url)
    {
    }

    private void LoadProject(string url)
    {
    }

    private void ShowProject(string ctxt, string pid, string lkey)
    {
    }

    private void ShowProduct(string pkey)
    {
    }

    private void ShowImages()
    {
    }

    private void Show3D()
    {
    }


    private void ShowLevel(string levelkey)
    {
    }

    private void ShowLevelScene(string levelkey)
    {
    }

    private void ClearLevels()
    {
    }

    private void ShowProductScene()
    {
    }
}
