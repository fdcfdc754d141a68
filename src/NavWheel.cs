/*
 * Turns on-screen arrow buttons and single-touch drags into axis values that a caller reads
 * alongside Unity's input axes. SetNavControls subscribes to the buttons of a NavControls; the
 * press handlers set held flags, and OnDrag stores a per-event drag offset. UpdateAxes must be
 * called once per frame: it clears the drag when none arrived since the last call, and otherwise
 * ramps the button axes. GetAxis prefers a hardware axis, then the drag, then the button state.
 */
using UnityEngine;

public class NavWheel : MonoBehaviour {
    public delegate void OnNavButtonPressed();
    public OnNavButtonPressed onCenterPressed;

    private GameObject m_upButton;
    private GameObject m_downButton;
    private GameObject m_leftButton;
    private GameObject m_rightButton;
    private GameObject m_centerButton;

    private bool m_pressedLeft;
    private bool m_pressedRight;
    private bool m_pressedUp;
    private bool m_pressedDown;

    private float m_axisH;
    private float m_axisV;
    private float m_dragH;
    private float m_dragV;

    private bool m_isDraggingThisUpdate;

    [SerializeField]
    private bool m_enableTouch = true;
    [SerializeField]
    private float m_dragSensitivityX = 0.0024f;
    [SerializeField]
    private float m_dragSensitivityY = 0.0075f;
    [SerializeField]
    private float m_buttonSensitivityX = 0.2f;
    [SerializeField]
    private float m_buttonSensitivityY = 0.2f;

    private bool m_scaleDragWithScreenSize = true;

    private bool TouchEnabled {
        get { return m_enableTouch; }
    }

    /// <summary>
    /// Takes the buttons from the given controls, subscribes press handlers to the four arrows and
    /// a click handler to the center, and skips any button that is not set; null leaves everything
    /// unchanged.
    /// </summary>
    public void SetNavControls(NavControls navControls) {
        if (navControls != null) {
            m_upButton = navControls.UpButton;
            m_downButton = navControls.DownButton;
            m_leftButton = navControls.LeftButton;
            m_rightButton = navControls.RightButton;
            m_centerButton = navControls.CenterButton;
            if (m_upButton != null) { UIEventListener.Get(m_upButton).onPress += OnUpPress; }
            if (m_downButton != null) { UIEventListener.Get(m_downButton).onPress += OnDownPress; }
            if (m_leftButton != null) { UIEventListener.Get(m_leftButton).onPress += OnLeftPress; }
            if (m_rightButton != null) { UIEventListener.Get(m_rightButton).onPress += OnRightPress; }
            if (m_centerButton != null) { UIEventListener.Get(m_centerButton).onClick += OnCenterClick; }
        }
    }

    public void Reset() {
        m_axisH = 0.0f;
        m_axisV = 0.0f;
        m_dragH = 0.0f;
        m_dragV = 0.0f;
        m_pressedLeft = false;
        m_pressedRight = false;
        m_pressedUp = false;
        m_pressedDown = false;
    }

    private void OnDrag(Vector2 delta) {
        // Only single-touch drags count, and nothing is stored when touch is disabled.
        if (!TouchEnabled || UICamera.touchCount != 1) { return; }

        // NGUI messes up drag delta when the screen size changes significantly
        // so we'll scale it ourselves based on the resolution
        if (m_scaleDragWithScreenSize) {
            // Scales by 600 over the screen size. At a width of 1200, a 10-pixel drag with
            // sensitivity 0.0024 gives -0.0024 * 10 * 600 / 1200 = -0.012.
            m_dragH = -m_dragSensitivityX * delta.x * 600.0f / Screen.width;
            m_dragV = -m_dragSensitivityY * delta.y * 600.0f / Screen.height;
        }
        else {
            m_dragH = -delta.x * m_dragSensitivityX;
            m_dragV = -delta.y * m_dragSensitivityY;
        }

        // Tells the next UpdateAxes call to keep this drag instead of clearing it.
        m_isDraggingThisUpdate = true;
    }

    public void UpdateAxes() {
        // When a drag arrived since the last call, the drag and the button axes are left as they
        // were.
        if(!m_isDraggingThisUpdate) {
            m_dragH = 0.0f;
            m_dragV = 0.0f;

            float sensitivityX = m_buttonSensitivityX;
            float sensitivityY = m_buttonSensitivityY;

            // Holding a button moves the axis by the sensitivity on each call, and left wins over
            // right. When released, the axis steps back toward zero and snaps to zero once it is
            // within one step. With a sensitivity of 0.2, a value of 0.5 goes 0.3, 0.1, then 0.
            if (m_pressedLeft) {
                m_axisH -= sensitivityX;
            }
            else if (m_pressedRight) {
                m_axisH += sensitivityX;
            }
            else if (Mathf.Abs(m_axisH) < sensitivityX) {
                m_axisH = 0.0f;
            }
            else {
                m_axisH -= sensitivityX * Mathf.Sign(m_axisH);
            }

            if (m_pressedUp) {
                m_axisV += sensitivityY;
            }
            else if (m_pressedDown) {
                m_axisV -= sensitivityY;
            }
            else if (Mathf.Abs(m_axisV) < sensitivityY) {
                m_axisV = 0.0f;
            }
            else {
                m_axisV -= sensitivityY * Mathf.Sign(m_axisV);
            }

            m_axisH = Mathf.Clamp(m_axisH, -1.0f, 1.0f);
            m_axisV = Mathf.Clamp(m_axisV, -1.0f, 1.0f);
        }

        m_isDraggingThisUpdate = false;
    }

    /// <summary>
    /// A hardware axis beyond 0.005 in magnitude wins. Otherwise, while any drag is stored, the
    /// drag offset divided by the frame time is returned as a rate: -0.012 over 0.02 s gives -0.6.
    /// Without a drag, rawSoftware returns -1, 1 or 0 from the held buttons, and otherwise the
    /// ramped axis is returned. Axis names other than Horizontal and Vertical give 0.
    /// </summary>
    public float GetAxis(string axis, bool rawHardware, bool rawSoftware) {
        float hwAxis = rawHardware ? Input.GetAxisRaw(axis) : Input.GetAxis(axis);
        if (Mathf.Abs(hwAxis) > 0.005f) {
            return hwAxis;
        }

        if (axis == "Horizontal") {
            // we should drag based on the drag plane not the screen center
            // but I'm too lazy to make the system for that, so here's a hack
            if (m_dragH != 0.0f || m_dragV != 0.0f) {
                // A zero frame time returns 0 instead of dividing by it.
                return (Time.deltaTime > 0.0f ? m_dragH / Time.deltaTime : 0.0f);
            }
            else if (rawSoftware) {
                if (m_pressedLeft) { return -1.0f; }
                if (m_pressedRight) { return 1.0f; }
            }
            else {
                return m_axisH;
            }
        }

        if (axis == "Vertical") {
            if (m_dragH != 0.0f || m_dragV != 0.0f) {
                return (Time.deltaTime > 0.0f ? m_dragV / Time.deltaTime : 0.0f);
            }
            else if (rawSoftware) {
                if (m_pressedDown) { return -1.0f; }
                if (m_pressedUp) { return 1.0f; }
            }
            else {
                return m_axisV;
            }
        }

        return 0.0f;
    }

    private void OnUpPress(GameObject go, bool isPressed) {
        m_pressedUp = isPressed;
    }

    private void OnDownPress(GameObject go, bool isPressed) {
        m_pressedDown = isPressed;
    }

    private void OnLeftPress(GameObject go, bool isPressed) {
        m_pressedLeft = isPressed;
    }

    private void OnRightPress(GameObject go, bool isPressed) {
        m_pressedRight = isPressed;
    }

    private void OnCenterClick(GameObject go) {
        if (onCenterPressed != null) {
            onCenterPressed();
        }
    }
}
