/*
 * Keeps a slider value between MinValue and MaxValue. Each frame the value is driven by a
 * two-finger pinch on multitouch devices, or by the keypad plus and minus keys otherwise. When a
 * ZoomControls is attached, the value lives in that control as a 0 to 1 zoom value, optionally
 * inverted, and SliderValue converts in both directions; without one it is kept in m_sliderValue.
 * Changes that come from the attached control raise onSliderValueChangedFromGui, while changes
 * made through the setter do not.
 */
using UnityEngine;

public class NavSlider : MonoBehaviour {
    [SerializeField]
    private float m_initialValue;
    [SerializeField]
    private float m_minValue;
    [SerializeField]
    private float m_maxValue;
    [SerializeField]
    private bool m_invertZoom = true;
    [SerializeField]
    private bool m_enableTouch = true;

    public float InitialValue { get { return m_initialValue; } }
    public float MinValue { get { return m_minValue; } }
    public float MaxValue { get { return m_maxValue; } }

    public delegate void OnSliderValueChangedFromGui();
    public OnSliderValueChangedFromGui onSliderValueChangedFromGui;

    private ZoomControls m_zoomControls;
    private float m_sliderValue;
    private bool m_disableCallback;
    private float m_prevFingerDistance = -1.0f;
    private int m_currentFallthroughPresses = 0;

    private bool MultiTouchEnabled {
        get { return m_enableTouch && Input.multiTouchEnabled; }
    }

    public float SliderValue {
        get {
            if (m_zoomControls != null) {
                float zv = m_zoomControls.ZoomValue;
                if (m_invertZoom) { zv = 1.0f - zv; }
                // Maps the zoom value linearly onto the range: with min 10, max 50 and inversion
                // on, a zoom value of 0.25 gives 10 + 0.75 * 40 = 40.
                return MinValue + (zv * (MaxValue - MinValue));
            }
            return m_sliderValue;
        }
        set {
            if (m_zoomControls != null) {
                float zoomValue = (value - MinValue) / (MaxValue - MinValue);
                if (m_invertZoom) { zoomValue = 1.0f - zoomValue; }
                // The flag is raised only around this assignment, so OnValueChanged can tell
                // setter-driven changes from changes made through the control.
                m_disableCallback = true;
                m_zoomControls.ZoomValue = zoomValue;
                m_disableCallback = false;
            }
            else {
                m_sliderValue = value;
            }
        }
    }

    private void Awake() {
        m_sliderValue = InitialValue;
    }

    /// <summary>
    /// Detaches any previous control first, then pushes the locally kept value into the new one.
    /// Passing null copies the control's current value back into m_sliderValue before
    /// unsubscribing.
    /// </summary>
    public void SetZoomControls(ZoomControls zoomControls) {
        if (zoomControls != null) {
            if (m_zoomControls != null) SetZoomControls(null);
            m_zoomControls = zoomControls;
            m_zoomControls.AddOnValueChangeCallback(OnValueChanged);
            SliderValue = m_sliderValue;
        }
        else  if (m_zoomControls != null) {
            m_sliderValue = SliderValue;
            m_zoomControls.RemoveOnValueChangeCallback(OnValueChanged);
            m_zoomControls = null;
        }
    }

    public void Reset() {
        SliderValue = InitialValue;
    }

    private void Start() {
        LogUtil.Info("NavSlider.Start()");
        Reset();
    }

    /// <summary>
    /// Counts presses minus releases received by this object, kept between 0 and the current touch
    /// count.
    /// </summary>
    private void OnPress(bool isPressed) {
        if (isPressed) {
            m_currentFallthroughPresses++;
        }
        else {
            m_currentFallthroughPresses--;
        }
        m_currentFallthroughPresses = Mathf.Max(0, m_currentFallthroughPresses);
        m_currentFallthroughPresses = Mathf.Min(Input.touchCount, m_currentFallthroughPresses);
    }

    private void OnValueChanged(float newScaledValue) {
        if (!m_disableCallback) {
            if (onSliderValueChangedFromGui != null) {
                onSliderValueChangedFromGui.Invoke();
            }
        }
    }

    private void Update() {
        float slideValue = SliderValue;

        // update with multitouch if on device that supports it
        if (MultiTouchEnabled) {
            float fingerDistance = -1.0f;
            // A pinch only counts when exactly two touches are down and the press count has
            // reached two.
            if(Input.touchCount == 2 && m_currentFallthroughPresses == 2) {
                fingerDistance = Vector2.Distance(Input.GetTouch(1).position, Input.GetTouch(0).position);
            }
            if (fingerDistance >= 0.0f) {
                // The first frame of a pinch only records the distance. Later frames move the
                // value by a tenth of the change, and spreading the fingers lowers it: a 50-pixel
                // spread lowers it by 5.
                if(m_prevFingerDistance < 0.0f) {
                    m_prevFingerDistance = fingerDistance;
                }
                else {
                    float fingerDistanceDelta = fingerDistance - m_prevFingerDistance;
                    slideValue -= fingerDistanceDelta * 0.1f;
                    m_prevFingerDistance = fingerDistance;
                }
            }
            else {
                m_prevFingerDistance = -1.0f;
            }
        }
        // otherwise update with keyboard
        else {
            float keyInput = 0.0f;
            // Keypad minus raises the value and keypad plus lowers it, each at 20 units per
            // second.
            if (Input.GetKey(KeyCode.KeypadMinus)) { keyInput += 20.0f * Time.deltaTime; }
            if (Input.GetKey(KeyCode.KeypadPlus)) { keyInput -= 20.0f * Time.deltaTime; }
            slideValue += keyInput;
        }
        // Clamping here keeps both input paths inside the range before the value is written back.
        slideValue = Mathf.Clamp(slideValue, MinValue, MaxValue);
        SliderValue = slideValue;
    }
}
