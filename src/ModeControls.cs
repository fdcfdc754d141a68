/*
 * Keeps four mode buttons in step with the mode held by an ActivationScript. Start wires each
 * assigned button's click to the matching switch method on that script and subscribes to its
 * onModeChanged event, so a click goes to the script and comes back here as a mode change. Each
 * change updates CurrentMode and calls SetButtons, which tints the current mode's widget with the
 * selected color and the others with the unselected color. The UIButtonColor found for each button
 * is cached once in Start and is switched off while its mode is selected.
 */
using UnityEngine;

public class ModeControls : MonoBehaviour {
    [SerializeField]
    private ActivationScript m_activationScript;
    [SerializeField]
    private GameObject m_firstPersonButton;
    [SerializeField]
    private GameObject m_maleButton;
    [SerializeField]
    private GameObject m_femaleButton;
    [SerializeField]
    private GameObject m_flyButton;
    [SerializeField]
    private UIWidget m_firstPersonWidget;
    [SerializeField]
    private UIWidget m_maleWidget;
    [SerializeField]
    private UIWidget m_femaleWidget;
    [SerializeField]
    private UIWidget m_flyWidget;

    private UIButtonColor m_firstPersonColor;
    private UIButtonColor m_maleColor;
    private UIButtonColor m_femaleColor;
    private UIButtonColor m_flyColor;

    [SerializeField]
    private Color m_selectedColor = Color.gray;
    [SerializeField]
    private Color m_unselectedColor = Color.white;
    [SerializeField]
    private float m_tweenDuration = 0.2f;

    /// <summary>
    /// Starts as Fly, so Fly is shown selected until the script reports a different mode.
    /// </summary>
    private ActivationScript.Mode m_currentMode = ActivationScript.Mode.Fly;

    public ActivationScript.Mode CurrentMode {
        get { return m_currentMode; }
        set {
            // Ignores unchanged values and enum values outside the four button modes, so an
            // out-of-range value never leaves every button unselected.
            if (m_currentMode != value && IsValidMode(value)) {
                m_currentMode = value;
                SetButtons();
            }
        }
    }

    private bool IsValidMode(ActivationScript.Mode mode) {
        switch (mode) {
        case ActivationScript.Mode.FirstPerson:
        case ActivationScript.Mode.Male:
        case ActivationScript.Mode.Female:
        case ActivationScript.Mode.Fly:
            return true;
        default:
            return false;
        }
    }

    /// <summary>
    /// Looks through the button and its children for the first enabled UIButtonColor whose tween
    /// target is the given widget. It sets that component's default color and the widget's color to
    /// the unselected color, then returns it. It returns null when there is no button, no widget or
    /// no match.
    /// </summary>
    private UIButtonColor GetAndSetColor(GameObject button, UIWidget widget) {
        if (button == null) {
            return null;
        }

        UIButtonColor[] buttonColors = button.GetComponentsInChildren<UIButtonColor>();
        foreach (UIButtonColor buttonColor in buttonColors) {
            if (buttonColor.enabled &&
                widget != null &&
                buttonColor.tweenTarget == widget.gameObject) {
                buttonColor.defaultColor = m_unselectedColor;
                widget.color = m_unselectedColor;
                return buttonColor;
            }
        }

        return null;
    }

    private void Awake() {
        LogUtil.Info("ModeControls.Awake()");
        // Only logs here; Start uses this reference without a check.
        if (m_activationScript == null) {
            LogUtil.Error("m_activationScript == null");
        }
    }

    private void Start() {
        LogUtil.Info("ModeControls.Start()");
        m_activationScript.onModeChanged += OnModeChanged;

        if (m_firstPersonButton != null) {
            m_firstPersonColor = GetAndSetColor(m_firstPersonButton, m_firstPersonWidget);
            UIEventListener.Get(m_firstPersonButton).onClick += m_activationScript.SwitchToFirstPerson;
        }

        if (m_maleButton != null) {
            m_maleColor = GetAndSetColor(m_maleButton, m_maleWidget);
            UIEventListener.Get(m_maleButton).onClick += m_activationScript.SwitchToMale;
        }

        if (m_femaleButton != null) {
            m_femaleColor = GetAndSetColor(m_femaleButton, m_femaleWidget);
            UIEventListener.Get(m_femaleButton).onClick += m_activationScript.SwitchToFemale;
        }

        if (m_flyButton != null) {
            m_flyColor = GetAndSetColor(m_flyButton, m_flyWidget);
            UIEventListener.Get(m_flyButton).onClick += m_activationScript.SwitchToFly;
        }

        // Applies the starting mode once the cached colors for every assigned button are known.
        SetButtons();
    }

    private void OnModeChanged(ActivationScript.Mode oldMode, ActivationScript.Mode newMode) {
        LogUtil.Info("ModeControls.OnModeChanged() :" + newMode.ToString());
        CurrentMode = newMode;
        SetButtons();
    }

    private void SetButtonState(UIButtonColor buttonColor, UIWidget widget, bool isSelected) {
        if(buttonColor != null) {
            // Disables the selected button's UIButtonColor and re-enables the others.
            // GetAndSetColor only picks enabled components, so the lookup must run in Start before
            // any call here.
            buttonColor.enabled = !isSelected;
        }
        if (widget != null) {
            // Each call starts a color tween of m_tweenDuration seconds on the widget's object
            // toward the selected or unselected tint.
            TweenColor.Begin(widget.gameObject, m_tweenDuration, isSelected ? m_selectedColor : m_unselectedColor);
        }
    }

    private void SetButtons() {
        SetButtonState(m_firstPersonColor, m_firstPersonWidget, m_currentMode == ActivationScript.Mode.FirstPerson);
        SetButtonState(m_maleColor, m_maleWidget, m_currentMode == ActivationScript.Mode.Male);
        SetButtonState(m_femaleColor, m_femaleWidget, m_currentMode == ActivationScript.Mode.Female);
        SetButtonState(m_flyColor, m_flyWidget, m_currentMode == ActivationScript.Mode.Fly);
    }
}
