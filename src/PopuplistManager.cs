/*
 * Fills a popup list with entries and widens the chooser button sprite to fit the widest entry
 * text, keeping the popup's box collider matched to that size.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(UIPopupList))]
public class PopuplistManager : MonoBehaviour {
    [SerializeField]
    private UISprite m_levelChooserButton;
    private UIPopupList m_popupList;

    public List<string> Entries { get { return m_popupList.items; } }
    public string selection { get { return m_popupList.selection; } set { m_popupList.selection = value; } }

    protected void Awake() {
        if (m_levelChooserButton == null) { 
            LogUtil.Error("LevelChoose-Button not set");
        }
        m_popupList = GetComponent<UIPopupList>();
        if (m_popupList == null) {
            LogUtil.Error("Could not find popuplist-component");
        }
    }

    private void SetCollider() {
        BoxCollider boxCollider = m_popupList.GetComponent<BoxCollider>();
        // Sizes the collider to the button's scale and moves its center to half the width, so the
        // collider spans x = 0 to the button width; the y and z of the center stay as they were.
        boxCollider.size = m_levelChooserButton.transform.localScale;
        boxCollider.center = new Vector3(boxCollider.size.x / 2, boxCollider.center.y, boxCollider.center.z);
    }

    public void ClearEntries() {
        m_popupList.items.Clear();
        m_popupList.selection = null;
        m_levelChooserButton.transform.localScale = Vector3.one;
        SetCollider();
        m_popupList.gameObject.SetActive(false);
    }

    public void AddEntry(string buttonString) {
        m_popupList.items.Add(buttonString);
        // The measured width takes in the label scale, plus the padding and the sprite border on
        // both sides.
        Vector2 buttonSize = m_popupList.font.CalculatePrintedSize(buttonString, true, UIFont.SymbolStyle.None);
        buttonSize.Scale(m_popupList.textLabel.transform.localScale);
        buttonSize = buttonSize + new Vector2((m_popupList.padding.x + m_levelChooserButton.border.x) * 2, 0f);
        // Vector3.Max only ever grows the button, so it ends as wide as the widest entry added
        // since the last ClearEntries, which resets the scale to one.
        m_levelChooserButton.transform.localScale = Vector3.Max(buttonSize, m_levelChooserButton.transform.localScale);
        
        SetCollider();
        m_popupList.gameObject.SetActive(false);
    }
}
