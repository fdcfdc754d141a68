/*
 * Shows one item or one material from asset bundles in a viewer whose camera orbits the result.
 * Awake caches the BundleLoader, FlyLook and UploadData components, replaces the scene root, sets
 * the starting camera pose and tells the hosting page it is ready; Start then runs a one-time init
 * that sets the background, base URL and first item. ShowItem and ShowMaterial register a key with
 * a day-based cache version, and their coroutines wait for the loader, replace the single current
 * clone under the scene root, and call ShowScene to fit the FlyLook orbit to the combined renderer
 * bounds. Update maps keys to replay, diagnostic upload and re-init.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

[RequireComponent(typeof(BundleLoader))]
[RequireComponent(typeof(FlyLook))]
public class LoadProduct : MonoBehaviour
{
    /// <summary>
    /// Public entry points return early while this is null, so a missing BundleLoader turns them
    /// into no-ops instead of exceptions.
    /// </summary>
    private BundleLoader m_bundleLoader;
    private FlyLook m_flyLook;
    /// <summary>
    /// Only one displayed object exists at a time; each successful load destroys this before
    /// creating the next.
    /// </summary>
    private GameObject m_currentClone;
    /// <summary>
    /// If a root was assigned in the Inspector, Awake destroys it and creates a fresh empty
    /// "_WholeScene", so every load starts from an empty parent.
    /// </summary>
    [SerializeField]
    private GameObject m_wholeScene;
    /// <summary>
    /// Start sets this, so later Shift+M presses in Update return from ManualInit at once.
    /// </summary>
    private bool m_hasRunManualInit;
    private UploadData m_uploadData;

    /// <summary>
    /// Expects six hex digits RRGGBB, e.g. "A0A0FF" gives bytes 160, 160, 255 and the colour
    /// (0.627, 0.627, 1.0); all three channels are parsed before the camera is touched, so bad hex
    /// or null input is caught and logged and leaves the camera as it was.
    /// </summary>
    public void SetBackgroundColor(string colorStr)
    {
        try
        {
            if (colorStr.Length != 6)
            {
                LogUtil.Error("Color input string (" + colorStr + ") must be exactly 6 characters long.");
                return;
            }
            byte r = Convert.ToByte(colorStr.Substring(0, 2), 16), g = Convert.ToByte(colorStr.Substring(2, 2), 16), b = Convert.ToByte(colorStr.Substring(4, 2), 16);
            Camera.main.clearFlags = CameraClearFlags.SolidColor;
            Camera.main.backgroundColor = new Color(r / 255f, g / 255f, b / 255f);
            LogUtil.Debug("Background load screen color set to " + Camera.main.backgroundColor);
        }
        catch (System.Exception ex)
        {
            LogUtil.Error("Could not convert '" + colorStr + "' to a background color. Error: " + ex.Message);
        }
    }

    public void SetUnityBaseUrl(string url)
    {
        if (m_bundleLoader == null)
        {
            return;
        }
        m_bundleLoader.AddUnityBaseUrl(url);
        LogUtil.Info("Added UnityBaseUrl = '" + url + "'");
    }

    /// <summary>
    /// Day count since 2000, so registrations made on the same day share a cache version and the
    /// version changes once a day.
    /// </summary>
    private int CacheVersion()
    {
        return (TimeUtils.DaysSince2000());
    }

    public void ShowItem(string itemKey)
    {
        LogUtil.Info("ShowItem(" + itemKey + ")");
        if (m_bundleLoader == null)
        {
            return;
        }
        // The material list load runs alongside and is not awaited; only the item wait below gates
        // LoadItem.
        StartCoroutine(m_bundleLoader.LoadStockAndItempartsMaterialList());
        // Registration happens before LoadItem starts waiting, so the wait covers this item.
        m_bundleLoader.RegisterItem(itemKey, CacheVersion());
        StartCoroutine(LoadItem(itemKey));
    }

    public void ShowMaterial(string materialKey)
    {
        LogUtil.Info("ShowMaterial(" + materialKey + ")");
        if (m_bundleLoader == null)
        {
            return;
        }
        m_bundleLoader.RegisterMaterial(materialKey, CacheVersion());
        StartCoroutine(LoadMaterial(materialKey));
    }

    private void Awake()
    {
        LogUtil.Info("LoadProduct.Awake()");

        m_bundleLoader = GetComponent<BundleLoader>();
        if (m_bundleLoader == null)
        {
            LogUtil.Error("Could not find BundleLoader in the same Game Object!");
        }
        // Make sure we got rid of the previous instance
        if (m_wholeScene != null)
        {
            Destroy(m_wholeScene);
        }
        m_wholeScene = new GameObject("_WholeScene");

        m_flyLook = GetComponent<FlyLook>();
        // Turns on automatic camera motion so the viewer starts moving without input.
        m_flyLook.AutoPlay = true;

        m_uploadData = GetComponent<UploadData>();

        // Starting pose before any content loads: 15 up, 25 back, pitched 27 degrees down toward
        // the origin.
        Camera.main.transform.position = new Vector3(0, 15, -25);
        Camera.main.transform.eulerAngles = new Vector3(27, 0, 0);

        // Let JavaScript know we are ready to received calls
        Application.ExternalCall("UnityIsReady");

        LogUtil.Info("Awake() done");
    }

    private void Start()
    {
        LogUtil.Info("LoadProduct.Start()");
        ManualInit();
        LogUtil.Info("Start() done");
    }

    protected void Update()
    {
        // GetKey fires every frame the key is held, which only re-sets the same flag.
        if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.Space))
        {
            // Using Return or Space to re-play
            m_flyLook.AutoPlay = true;
        }

        // Upload the log text (and optionally a screenshot) for testing
        if ((Input.GetKeyDown(KeyCode.L)) && (Input.GetKey(KeyCode.LeftShift)))
        {
            // Shift+L (fresh L press) uploads the log; also holding left Alt adds a screenshot.
            var includeScreenshot = Input.GetKey(KeyCode.LeftAlt);
            StartCoroutine(m_uploadData.SendInfo(true, includeScreenshot));
        }

        if (Input.GetKey(KeyCode.LeftShift) && Input.GetKeyDown(KeyCode.M))
        {
            ManualInit();
        }
    }

    private void ManualInit()
    {
        if (m_hasRunManualInit)
        {
            return;
        }
        m_hasRunManualInit = true;

        LogUtil.Info("Start(): Calling manual init functions");
        // The base URL is set before ShowItem because LoadItem depends on it, as its summary
        // states.
        SetBackgroundColor("A0A0FF");
        SetUnityBaseUrl("http://unityprod.example/");
        UrlManager.ItemInfoBaseUrl = "http://item.example/";
        ShowItem("d03a8b38-bf67-11e0-9a6e-d8d385b261c8");
    }
    

    /// <summary>
    /// Load the given item.
    /// UnityBaseUrl must be set or coroutine will not do anything.
    /// </summary>
    /// <param name="itemKey">Ready register item with this cache version (use CacheVersion())</param>
    /// <returns>Unity coroutine handle</returns>
    private System.Collections.IEnumerator LoadItem(string itemKey)
    {
        LogUtil.Info("LoadItem(" + itemKey + ")");
        // With no scene root the load is skipped, but ShowScene still runs below.
        if (m_wholeScene != null)
        {
            yield return StartCoroutine(m_bundleLoader.WaitUntilItemsLoaded());
            LogUtil.Debug("m_bundleLoader.WaitUntilItemsLoaded() finished");
            var itmGo = m_bundleLoader.GetGameObject(itemKey);
            if (itmGo != null)
            {
                // Remove current previous instance
                if (m_currentClone != null)
                {
                    // Immediate destruction keeps the old clone out of the renderer search in
                    // GetBounds, which runs in this same frame; deferred Destroy would leave it
                    // under the root until the frame ends.
                    DestroyImmediate(m_currentClone);
                }
                m_currentClone = (GameObject)Instantiate(itmGo);
                if (m_currentClone != null)
                {
                    // Reparenting keeps world placement, so the original's local values are copied
                    // afterwards to place the clone relative to the scene root as the original sat
                    // relative to its own parent.
                    m_currentClone.transform.parent = m_wholeScene.transform;
                    // Save the translations of the original object into the clone
                    m_currentClone.transform.localEulerAngles = itmGo.transform.localEulerAngles;
                    m_currentClone.transform.localPosition = itmGo.transform.localPosition;
                    m_currentClone.transform.localScale = itmGo.transform.localScale;
                }
            }
            else
            {
                LogUtil.Error("Could not load asset (GameObject) " + itemKey);
            }
        }
        ShowScene();
    }

    private System.Collections.IEnumerator LoadMaterial(string materialKey)
    {
        LogUtil.Info("LoadMaterial(" + materialKey + ")");
        if (m_wholeScene != null)
        {
            yield return StartCoroutine(m_bundleLoader.WaitUntilMaterialsLoaded());
            var mat = m_bundleLoader.GetMaterial(materialKey);
            if (mat != null)
            {
                // Remove current previous instance
                if (m_currentClone != null)
                {
                    DestroyImmediate(m_currentClone);
                }
                // A material is previewed on a unit sphere at the root's origin with identity
                // rotation and scale, so its bounds are a box of size 1.
                m_currentClone = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                m_currentClone.GetComponent<Renderer>().material = mat;
                m_currentClone.transform.parent = m_wholeScene.transform;
                m_currentClone.transform.localEulerAngles = Vector3.zero;
                m_currentClone.transform.localPosition = Vector3.zero;
                m_currentClone.transform.localScale = Vector3.one;
            }
            else
            {
                LogUtil.Error("Could not load asset (Material) " + materialKey);
            }
        }
        ShowScene();
    }

    /// <summary>
    /// Grows from the first renderer's own box instead of the default unit box so the origin is not
    /// forced into the union; with no renderers the unit box at the origin is returned.
    /// </summary>
    private Bounds GetBounds()
    {
        LogUtil.Info("GetBounds()");
        var bounds = new Bounds(Vector3.zero, Vector3.one);
        var isFirst = true;
        foreach (Renderer childRenderer in m_wholeScene.GetComponentsInChildren(typeof(Renderer)))
        {
            if (isFirst)
            {
                bounds = new Bounds(childRenderer.bounds.center, childRenderer.bounds.size);
                isFirst = false;
            }
            else
            {
                bounds.Encapsulate(childRenderer.bounds);
            }
        }
        return bounds;
    }

    private void ShowScene()
    {
        LogUtil.Info("ShowScene");
        var bounds = GetBounds();
        // A zero-size box would give a zero orbit radius, so it is replaced by a unit box at the
        // origin.
        if (bounds.size.sqrMagnitude == 0)
        {
            LogUtil.Error("Bounding box has zero size");
            bounds = new Bounds(Vector3.zero, Vector3.one);
        }
        var extents = bounds.extents;
        // Half the box diagonal, the radius of a sphere enclosing the box: extents (1, 1, 1) give
        // about 1.732, and 2.078 after the 1.2 margin.
        var rad = Mathf.Sqrt(extents.x * extents.x + extents.y * extents.y + extents.z * extents.z);
        rad = rad * 1.2f; // Give margin
        m_flyLook.Origin = bounds.center;
        m_flyLook.ObjectRadius = rad;
        m_flyLook.TurnOnLightsAndCamera();
        LogUtil.Info(m_bundleLoader.GetLoadedBundlesReport());
    }
}
