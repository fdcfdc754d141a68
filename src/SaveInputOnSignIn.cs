/*
 * Remembers the text of a UIInput in PlayerPrefs, under a key chosen by an enum. Awake restores
 * the saved text and subscribes to sign-in changes. Signing in saves the current text, and signing
 * out can clear the field and remove the saved value. The static helpers read the same keys for
 * other callers.
 */
using UnityEngine;
using System;

[RequireComponent(typeof(UIInput))]
public class SaveInputOnSignIn : MonoBehaviour {
    public enum PlayerPrefsEnum {
        UserEmail,
        UserPassword
    }
    
    [SerializeField]
    private PlayerPrefsEnum m_playerPrefsType;
    [SerializeField]
    private bool m_clearOnSignOut;
    [SerializeField]
    private bool m_selectOnEnable;

    private UIInput m_input;

    public static string GetPlayerPrefsKey(PlayerPrefsEnum ppType) {
        switch(ppType) {
            case PlayerPrefsEnum.UserEmail:
                return "UserEmail";
            case PlayerPrefsEnum.UserPassword:
                return "UserPassword";
            default:
                throw new ArgumentException("Invalid PlayerPrefs type " + ppType.ToString());
        }
    }

    /// <summary>
    /// Leaves playerPref unchanged and returns false when the key has never been saved; an unknown
    /// enum value throws in GetPlayerPrefsKey.
    /// </summary>
    public static bool TryGetPlayerPref(PlayerPrefsEnum ppType, ref string playerPref) {
        string key = GetPlayerPrefsKey(ppType);
        if (!String.IsNullOrEmpty(key) && PlayerPrefs.HasKey(key)) {
            playerPref = PlayerPrefs.GetString(key);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null when nothing has been saved under the key.
    /// </summary>
    public static string GetPlayerPref(PlayerPrefsEnum ppType) {
        string pref = null;
        TryGetPlayerPref(ppType, ref pref);
        return pref;
    }

    private void Awake() {
        m_input = GetComponent<UIInput>();
        m_input.selected = false;

        string pref = string.Empty;
        if (TryGetPlayerPref(m_playerPrefsType, ref pref)) {
            m_input.text = pref;
        }

        SignInManager.Instance.onSignInStateChange += OnSignInStateChange;
    }

    private void OnDestroy() {
        if (SignInManager.HasInstance) {
            SignInManager.Instance.onSignInStateChange -= OnSignInStateChange;
        }
    }

    private void OnEnable() {
        // Only password fields get the selection toggling. Without m_selectOnEnable, the field is
        // selected and deselected, and whatever object was selected before is then selected again.
        if (m_input.isPassword) {
            if (m_selectOnEnable) {
                m_input.selected = false;
                m_input.selected = true;
            }
            else {
                // get around quirk in NGUI when UIinput has isPassword and keyboardType enabled
                GameObject selObj = UICamera.selectedObject;
                m_input.selected = true;
                m_input.selected = false;
                UICamera.selectedObject = selObj;
            }
        }
    }

    private void OnSignInStateChange(bool isSignedIn) {
        if (isSignedIn) {
            SaveToPlayerPrefs();
        }
        else if(m_clearOnSignOut) {
            m_input.selected = false;
            m_input.text = string.Empty;
            SaveToPlayerPrefs();
        }
    }

    /// <summary>
    /// Stores the text only when it is non-empty and differs from the input's default text, and
    /// deletes the key otherwise, so clearing on sign-out removes the saved value. Save then writes
    /// the change to disk at once.
    /// </summary>
    private void SaveToPlayerPrefs() {
        string key = GetPlayerPrefsKey(m_playerPrefsType);
        if (!string.IsNullOrEmpty(key)) {
            if (!string.IsNullOrEmpty(m_input.text) &&
                m_input.text != m_input.defaultText) {
                PlayerPrefs.SetString(key, m_input.text);
            }
            else {
                PlayerPrefs.DeleteKey(key);
            }
            PlayerPrefs.Save();
        }
    }
}
