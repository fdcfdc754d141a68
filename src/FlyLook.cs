/*
 * Orbits a camera around m_origin on a sphere, using NavWheel axes for movement and a NavSlider
 * for field of view. Update turns the horizontal axis into an angle m_theta (degrees, wrapped to
 * [0,360)) and the vertical axis into m_r, a horizontal radius fraction clamped to [0.01, m_maxR].
 * LateUpdate then places this transform from those values and aims it at the origin.
 * UpdateCameraRadius sets the sphere radius so an object of ObjectRadius fits the slider's widest
 * field of view. While AutoPlay is on and there is no horizontal input, the orbit eases into a
 * slow spin; pressing the wheel's center eases m_r and the slider back to their initial values.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(NavWheel))]
[RequireComponent(typeof(NavSlider))]
public class FlyLook : MonoBehaviour
{
    /// <summary>
    /// Awake reads the Camera from this transform, and that camera gets the field of view and clip
    /// planes. If it is unassigned, Awake logs an error and disables this component.
    /// </summary>
    [SerializeField]                        private Transform m_cameraTransform;
    [SerializeField]                        private Vector3 m_origin = Vector3.zero;

                                            private Camera m_camera;
    /// <summary>
    /// LateUpdate rotates this light each frame to follow the yaw of this transform, plus
    /// m_deltaLightEuler.
    /// </summary>
    [SerializeField]                        private Transform m_lightTransform;            
    [SerializeField]                        private Vector3 m_deltaLightEuler;

    /// <summary>
    /// Lowest camera height above the origin, in world units. UpdateCameraRadius turns it into
    /// m_maxR and caps it at CameraRadius.
    /// </summary>
    [SerializeField]                        private float m_minHeight = 1.75f;

    private NavWheel m_navWheel;
    private NavSlider m_fovSlider;

    /// <summary>
    /// Degrees of orbit per second at full horizontal axis.
    /// </summary>
    [SerializeField]                        private float m_sensitivityX = 50.0f;
    /// <summary>
    /// Change in m_r per second at full vertical axis.
    /// </summary>
    [SerializeField]                        private float m_sensitivityY = 0.25f;


    /// <summary>
    /// Starting value of m_r, and the value a center-press reset returns to.
    /// </summary>
    [SerializeField]                        private float m_initialR = 0.75f;
    [SerializeField]                        private float m_initialTheta = 145.0f;
    
    /// <summary>
    /// Fraction of CameraRadius in the horizontal plane. The height is CameraRadius*sqrt(1-r²), so
    /// r near 0 is overhead and r near 1 is level with the origin.
    /// </summary>
    private float m_r;
    private float m_theta;
    private float m_maxR;
    private bool m_auto;
    /// <summary>
    /// Time.time when AutoPlay last changed. SmoothStep clamps its third argument to [0,1], so spin
    /// ramps measured from here last one second.
    /// </summary>
    private float m_timeSinceAuto;
    
    private bool m_gotoCenter;
    /// <summary>
    /// Start time of the current center-press reset. Its easing ramp also lasts one second.
    /// </summary>
    private float m_timeSinceGotoCenter;
     
    private float m_objectRadius = 1.0f;
    
    /// <summary>
    /// Minimum gap between the camera and the object's surface, and the lowest near clip plane.
    /// </summary>
    private float m_nearestCameraDistance = 0.1f;

    public Transform LightTransform
    {
        get
        {
            return m_lightTransform;
        }
        set
        {
            m_lightTransform = value;
        }
    }

    public Vector3 Origin
    {
        get
        {
            return m_origin;
        }
        set
        {
            m_origin = value;
        }
    }

    public float ObjectRadius
    {
        get
        {
            return m_objectRadius;
        }
        // The setter recomputes the radius and clip planes at once, so it needs m_camera and
        // m_fovSlider, which Awake sets.
        set
        {
            m_objectRadius = value;

            UpdateCameraRadius();
        }
    }

    public bool AutoPlay
    {
        get
        {
            return m_auto;
        }
        // Restarts the spin ramp timer only on an actual change, so repeated identical assignments
        // don't restart the ease-in.
        set
        {
            if(value != m_auto)
            {
                m_auto = value;

                m_timeSinceAuto = Time.time;
            }
        }
    }

    /// <summary>
    /// Distance from the origin to the camera. Only UpdateCameraRadius sets it.
    /// </summary>
    private float CameraRadius { get; set; }

    private float MaxHeight
    {
        get
        {
            return CameraRadius;
        }
    }
    

    /// <summary>
    /// Places the camera, then tags it MainCamera so Unity's Camera.main lookup finds it.
    /// </summary>
    public void TurnOnLightsAndCamera()
    {
        SetCameraTransform();
        
        m_cameraTransform.tag = "MainCamera";
    }

    public void SetInitialValues()
    {
        m_r = m_initialR;
        m_theta = m_initialTheta;
        m_auto = false;
        if (m_auto)
        {
            m_timeSinceAuto = Time.time;
        }
        else
        {           
            // Back-dating the timer by 1000 s puts the ease-out ramp in Update far past its
            // one-second window, so it yields 0 and there is no leftover spin.
            m_timeSinceAuto = Time.time - 1000;
        }
        m_gotoCenter = false;
        m_timeSinceGotoCenter = Time.time;
        SetCameraTransform();
    }

    /// <summary>
    /// The order matters: the camera and slider lookups come first because UpdateCameraRadius uses
    /// them, and SetInitialValues positions the camera from the CameraRadius computed just before
    /// it.
    /// </summary>
    private void Awake()
    {
        if(!m_cameraTransform)
        {
            LogUtil.Error("Please assign a camera to the FlyLook script.");
            
            enabled = false;
        }
        else
        {
            m_camera = m_cameraTransform.GetComponent<Camera>();
        }
        
        if(m_camera == null)
        {
            LogUtil.Error("Could not find camera");
        }
        m_navWheel = GetComponent<NavWheel>();
        m_fovSlider = GetComponent<NavSlider>();
        UpdateCameraRadius();
        SetInitialValues();
    }

    private void Start()
    {
        // Subscribed in Start rather than Awake, after the required components' own Awake has run.
        // A center press begins a reset, and moving the slider in the GUI cancels it.
        m_navWheel.onCenterPressed += StartReset;
        m_fovSlider.onSliderValueChangedFromGui += StopReset;
    }

    private void StartReset()
    {
        // Only the first press records the start time, so repeated presses don't restart the
        // easing.
        if (!m_gotoCenter)
        {
            m_timeSinceGotoCenter = Time.time;
            m_gotoCenter = true;
        }
    }

    private void StopReset()
    {
        m_gotoCenter = false;
    }

    private void UpdateCameraRadius()
    {
        m_camera.fieldOfView = m_fovSlider.SliderValue;
        
        // This is the tangent of half the slider's maximum angle, not an angle. Multiplying by
        // aspect gives the horizontal half-width tangent, and the smaller of the two limits the
        // fit.
        float verticalFov = Mathf.Tan(m_fovSlider.MaxValue * Mathf.Deg2Rad * 0.5f);
        float horizontalFov = verticalFov * m_camera.aspect;
        float fov = Mathf.Min(verticalFov, horizontalFov);
        
        // Example: MaxValue 60° and aspect 16/9 give tan 30° = 0.577. With ObjectRadius 2 the
        // radius is max(2/0.577 = 3.46, 2.1) = 3.46. The second bound keeps the camera outside the
        // object at very wide angles.
        CameraRadius = Mathf.Max(ObjectRadius / fov, ObjectRadius + m_nearestCameraDistance);
        
        // m_maxR is the r at which height CameraRadius*sqrt(1-r²) equals m_minHeight. For radius
        // 3.46 and minHeight 1.75: 1.75/3.46 = 0.505, and sqrt(1-0.255) = 0.86. If minHeight
        // reaches the radius, this falls to the 0.01 floor.
        m_maxR = Mathf.Max(Mathf.Sqrt(1 - Mathf.Pow((Mathf.Min(m_minHeight, CameraRadius) / CameraRadius), 2.0f)), 0.01f);
        // The near plane sits at the object's nearest surface. The far plane at 2R covers the
        // object's far side, because R+ObjectRadius ≤ 2R.
        m_camera.nearClipPlane = Mathf.Max(CameraRadius - ObjectRadius, m_nearestCameraDistance);
        m_camera.farClipPlane = CameraRadius * 2;
        
        QualitySettings.shadowDistance = m_camera.farClipPlane;
    }

    private void Update()
    {
        m_navWheel.UpdateAxes();
        
        float deltaTheta = m_navWheel.GetAxis("Horizontal", false, false) * m_sensitivityX;
        float deltaR = m_navWheel.GetAxis("Vertical", false, false) * m_sensitivityY;

        // During a reset, vertical input above the threshold cancels it. Otherwise deltaR and the
        // slider are driven toward their initial values.
        if (m_gotoCenter)
        {
            // if user force a change, stop goto
            if (Mathf.Abs(deltaR) > 0.005f)
            {
                StopReset();
            }
            else
            {
                bool gotoCenter = false;

                float distanceR = m_r - m_initialR;
                if (Mathf.Abs(distanceR) > 0.001f)
                {
                    // Example: m_r 0.85, initial 0.75, sensitivity 0.25. After one second deltaR =
                    // 0.1*0.25*10 = 0.25 per second. It is positive, and subtracting it below
                    // moves m_r down toward the initial value.
                    deltaR = Mathf.SmoothStep(0, distanceR, Time.time - m_timeSinceGotoCenter) * m_sensitivityY * 10.0f;
                    gotoCenter = true;
                }

                float previousFovSlider = m_fovSlider.SliderValue;
                float distanceFovSlider = previousFovSlider - m_fovSlider.InitialValue;
                if (Mathf.Abs(distanceFovSlider) > 0.001f)
                {
                    float smoothFovSlider = Mathf.SmoothStep(0, distanceFovSlider, Time.time - m_timeSinceGotoCenter) * 5.0f;

                    // Subtracting distance*5*deltaTime moves the slider toward InitialValue at a
                    // rate proportional to the remaining gap.
                    m_fovSlider.SliderValue = (previousFovSlider - (smoothFovSlider * Time.deltaTime));
                    gotoCenter = true;
                }

                // The reset ends once both m_r and the slider are within 0.001 of their targets.
                if (!gotoCenter)
                {
                    StopReset();
                }
            }
        }

        if (m_auto)
        {
            // if user force a change, stop auto
            if (Mathf.Abs(deltaTheta) > 0.005f)
            {
                m_auto = false;
            }
            else
            {
                // The spin is negative, so theta decreases. It ramps from 0 to a quarter of
                // m_sensitivityX over the first second after AutoPlay was turned on.
                deltaTheta = -Mathf.SmoothStep(0, m_sensitivityX * 0.25f, Time.time - m_timeSinceAuto);
            }
        }
        else 
        {
            // if user no longer force a change, start auto
            if (Mathf.Abs(deltaTheta) < 0.005f)
            {
                // With no input, the residual spin decays from a quarter of m_sensitivityX to 0
                // over one second after m_timeSinceAuto.
                deltaTheta = -Mathf.SmoothStep(m_sensitivityX * 0.25f, 0, Time.time - m_timeSinceAuto);
            }
        }

        if (deltaR < 0)
        {
            // Negative deltaR grows m_r toward the horizon, and this brakes it: the factor 1-r^10
            // is 0.999 at r=0.5 and 0.65 at r=0.9.
            deltaR *= 1.0f - Mathf.Pow(m_r, 10.0f);
        }

        m_theta += deltaTheta * Time.deltaTime;
        // Positive vertical input lowers m_r, which raises the camera toward overhead.
        m_r -= deltaR * Time.deltaTime;

        // Wrap
        if (m_theta >= 360.0f)
        {
            // One correction is enough while a single frame turns less than 360°.
            m_theta -= 360.0f;
        }
        if (m_theta < 0.0f)
        {
            m_theta += 360.0f;
        }
        // Clamp
        m_r = Mathf.Clamp(m_r, 0.01f, m_maxR);
    }

    private void LateUpdate()
    {
        // This runs after every Update, so it picks up any slider change a reset made this frame
        // before positioning.
        m_camera.fieldOfView = m_fovSlider.SliderValue;
        SetCameraTransform();

        // The light's yaw follows this transform, which faces the origin, so the light keeps the
        // viewing direction plus the fixed offset.
        m_lightTransform.localEulerAngles = new Vector3(0,transform.localEulerAngles.y,0) + m_deltaLightEuler;
    }

    private void SetCameraTransform()
    {        
        float theta = m_theta * Mathf.Deg2Rad;
        
        // x, z and y satisfy x²+y²+z² = CameraRadius², so the camera always stays at CameraRadius
        // from the origin. Example: radius 2 and r 0.6 give a horizontal distance of 1.2 and a
        // height of 1.6.
        float x = (CameraRadius * m_r) * Mathf.Cos(theta);
        float z = (CameraRadius * m_r) * Mathf.Sin(theta);
        float y = CameraRadius * Mathf.Sqrt(1 - (m_r * m_r));
        
        transform.localPosition = m_origin + new Vector3(x, y, z);
        transform.LookAt(m_origin);
    }
}
