/*
 * Changes a UISlider continuously while either of two UI objects is held down. The press and
 * release callbacks adjust m_delta, and Update moves the slider by m_delta*m_sensitivity per
 * second.
 */
using UnityEngine;

public class ZoomControls : MonoBehaviour
{
    [SerializeField] private GameObject m_increaseValueObject;
    [SerializeField] private GameObject m_decreaseValueObject;
    [SerializeField] private UISlider   m_slider;

    [SerializeField] private float m_sensitivity = 0.5f;

    /// <summary>
    /// +1 while the increase object is held and -1 while the decrease object is held. Releasing
    /// undoes the change, so holding both gives 0.
    /// </summary>
    private int m_delta;

    public float ZoomValue
    {
        get { return m_slider.sliderValue; }
        set { m_slider.sliderValue = value; }
    }

    private void Start()
    {
        if(m_slider != null)
        {
            if(m_increaseValueObject != null)
            {
                UIEventListener.Get(m_increaseValueObject).onPress += IncreaseValue;
            }
            if(m_decreaseValueObject != null)
            {
                UIEventListener.Get(m_decreaseValueObject).onPress += DecreaseValue;
            }
        }
    }

    private void Update()
    {
        if (m_delta != 0)
        {
            // Scaled by deltaTime, so the speed is m_sensitivity per second at any frame rate.
            m_slider.sliderValue += m_delta * m_sensitivity * Time.deltaTime;
        }
    }

    private void IncreaseValue(GameObject go, bool isPressed) 
    {
        if (isPressed)
        {
            m_delta++;
        }
        else
        {
            m_delta--;
        }
    }

    private void DecreaseValue(GameObject go, bool isPressed) 
    {
        if (isPressed)
        {
            m_delta--;
        }
        else
        {
            m_delta++;
        }
    }

    //----------------------------

    public void AddOnValueChangeCallback(UISlider.OnValueChange callback)
    {
        if (m_slider != null)
        {
            m_slider.onValueChange += callback;
        }
    }

    public void RemoveOnValueChangeCallback(UISlider.OnValueChange callback)
    {
        // Checks that onValueChange is not null before removing the callback.
        if (m_slider != null && m_slider.onValueChange != null)
        {
            m_slider.onValueChange -= callback;
        }
    }
}
