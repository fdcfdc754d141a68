/*
 * Holds references to up to five navigation buttons and can lay out the assigned ones evenly in a
 * row.
 */
using UnityEngine;
using System.Collections.Generic;

public class NavControls : MonoBehaviour {
    [SerializeField]
    private GameObject m_upButton;
    [SerializeField]
    private GameObject m_downButton;
    [SerializeField]
    private GameObject m_leftButton;
    [SerializeField]
    private GameObject m_rightButton;
    [SerializeField]
    private GameObject m_centerButton;

    private List<GameObject> m_buttons;

    public GameObject UpButton {
        get { return m_upButton; }
    }

    public GameObject DownButton {
        get { return m_downButton; }
    }

    public GameObject LeftButton {
        get { return m_leftButton; }
    }

    public GameObject RightButton {
        get { return m_rightButton; }
    }

    public GameObject CenterButton {
        get { return m_centerButton; }
    }

    /// <summary>
    /// Builds the list of non-null buttons in up, down, left, right, center order on first read and
    /// caches it, so later changes to the button fields are not reflected in the count or the
    /// layout.
    /// </summary>
    public int ButtonCount {
        get {
            if (m_buttons == null) {
                m_buttons = new List<GameObject>();
                if (m_upButton != null) { m_buttons.Add(m_upButton); }
                if (m_downButton != null) { m_buttons.Add(m_downButton); }
                if (m_leftButton != null) { m_buttons.Add(m_leftButton); }
                if (m_rightButton != null) { m_buttons.Add(m_rightButton); }
                if (m_centerButton != null) { m_buttons.Add(m_centerButton); }
            }
            return m_buttons.Count;
        }
    }

    /// <summary>
    /// Splits width into equal slots, one per button, and centers each button in its slot starting
    /// at startOffset. For example, width 300 with three buttons and offset 0 puts them at x = 50,
    /// 150 and 250. Reading ButtonCount first is what fills m_buttons.
    /// </summary>
    public void DistributeButtonsHorizontally(float width, float startOffset = 0.0f) {
        float buttonWidth = width / ButtonCount;
        for (int i = 0; i < m_buttons.Count; ++i) {
            m_buttons[i].transform.localPosition = new Vector3(startOffset + (i + 0.5f) * buttonWidth, 0.0f, 0.0f);
        }
    }
}
