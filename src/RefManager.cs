/*
 * Static lazy lookups of scene-wide objects by root path: the activation object and its
 * ActivationScript, and the first ErrorBox under the 2D root, inactive ones included. Each getter
 * caches what it finds and searches again on later calls while the cache is still null, logging an
 * error on each failed search. Error box clones are stacked one unit further along negative local
 * z each time, and can be created and shown with a message in one call.
 */
using UnityEngine;

/// <summary>
///  Handles getting references to singleton objects
/// </summary>
public static class RefManager
{
    private static GameObject m_activationObject;
    private static ActivationScript m_activationScript;

    private static GameObject FindRootGameObject(string name)
    {
        // The leading slash limits Find to root-level objects, and Find returns only active ones.
        var root = GameObject.Find("/" + name);
        if (root == null)
        {
            LogUtil.Error("RefManager: Could not find /" + name + "");
        }
        return root;
    }

    private static GameObject ActivationObject
    {
        get
        {
            // Unity's null check also treats a destroyed object as null, so a destroyed cached
            // object triggers a new search.
            if (m_activationObject == null)
            {
                m_activationObject = FindRootGameObject("ActivationObject");
            }
            return (m_activationObject);
        }
    }

    private static GameObject m_2dRoot;

    private static GameObject Root2d
    {
        get
        {
            if (m_2dRoot == null)
            {
                m_2dRoot = FindRootGameObject("2D Root");
            }
            return (m_2dRoot);
        }
    }

    public static ActivationScript ActivationScriptInstance
    {
        get
        {
            if (m_activationScript == null && ActivationObject != null)
            {
                m_activationScript = ActivationObject.GetComponent<ActivationScript>();
                if (m_activationScript == null)
                {
                    LogUtil.Error("RefManager: Could not get find ActivationScript in ActivationObject");
                }
            }
            return m_activationScript;
        }
    }

    private static ErrorBox m_errorBox;

    public static ErrorBox ErrorBoxInstance
    {
        get
        {
            if (m_errorBox == null && Root2d != null)
            {
                // Passing true includes inactive children, so a hidden error box used as a
                // template is still found.
                ErrorBox[] errObjs = Root2d.GetComponentsInChildren<ErrorBox>(true);
                if (errObjs.Length == 0)
                {
                    LogUtil.Error("Could not find ErrorBox in hierachy under 2D Root.");
                }
                else
                {
                    if (errObjs.Length > 1)
                    {
                        LogUtil.Warning("Found more than 1 ErrorBox in hierachy under 2D root, choosing the first.");
                    }
                    m_errorBox = errObjs[0];
                }
            }
            return m_errorBox;
        }
    }

    /// <summary>
    /// Shared across all clones and raised before each use: the first clone sits 11 below the
    /// template's local z, the second 12, and so on.
    /// </summary>
    private static float dzTowardsCamera = 10f;// Increment by 1 for each new

    public static ErrorBox GetClonedErrorBox(string name)
    {
        ErrorBox result = null;
        if (ErrorBoxInstance != null)
        {
            result = RsNguiUtils.CloneComponent<ErrorBox>(ErrorBoxInstance, name);
            // Place the Error Box in front of any previous clones
            var pos = result.transform.localPosition;
            dzTowardsCamera += 1;
            result.transform.localPosition = new Vector3(pos.x, pos.y, pos.z - dzTowardsCamera);
        }
        // Covers both a missing template box and a failed clone.
        if (result == null) {
            LogUtil.Error("Failed to create cloned ErrorBox");
        }
        return result;
    }


    /// <summary>
    /// Returns null without displaying anything when no clone could be made; the null defaults are
    /// passed to DisplayErrorBox unchanged.
    /// </summary>
    public static ErrorBox DisplayClonedErrorBox(string goName, string msg=null, string title=null, string errorCode=null)
    {
        var errBox = GetClonedErrorBox(goName);
        if (errBox != null)
        {
            errBox.DisplayErrorBox(msg, title, errorCode);
        }
        return errBox;
    }





}
