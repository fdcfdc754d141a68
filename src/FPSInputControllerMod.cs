using UnityEngine;

/// <summary>
/// First-person walk controller: each frame the NavWheel's Vertical axis walks the controller
/// forward or back (not while Shift is held, when KeyboardLook tilts the view with that axis) and
/// its Horizontal axis turns it; the camera's field of view follows the NavSlider. The NavWheel's
/// centre button returns to the pose given by SetStart. Walking goes through the CharacterController,
/// which the level's colliders stop and carry.
/// </summary>
[RequireComponent(typeof(NavWheel))]
[RequireComponent(typeof(NavSlider))]
[RequireComponent(typeof(CharacterController))]
public class FPSInputControllerMod : MonoBehaviour
{
	[SerializeField] private float m_walkSpeed = 1.5f;	// scene units per second at full axis
	[SerializeField] private float m_turnSpeed = 90.0f;	// degrees per second at full axis

	private NavWheel m_navWheel;
	private NavSlider m_fovSlider;
	private Camera m_camera;

	private Vector3 m_startPosition;
	private Vector3 m_startEulerAngles;
	private Vector3 m_startScale = Vector3.one;

	// Looked up when first needed: the state methods of ActivationScript may call in while the
	// controller is inactive and has not woken yet.
	private NavWheel Wheel
	{
		get
		{
			if (m_navWheel == null) m_navWheel = GetComponent<NavWheel>();
			return m_navWheel;
		}
	}

	private NavSlider Slider
	{
		get
		{
			if (m_fovSlider == null) m_fovSlider = GetComponent<NavSlider>();
			return m_fovSlider;
		}
	}

	private Camera Cam
	{
		get
		{
			if (m_camera == null)
			{
				Camera[] cameras = GetComponentsInChildren<Camera>(true);
				m_camera = cameras.Length > 0 ? cameras[0] : null;
			}
			return m_camera;
		}
	}

	/// <summary>
	/// The camera's tilt in degrees, -180 to 180 (positive looks down).
	/// </summary>
	public float Pitch
	{
		get
		{
			if (Cam == null) return 0.0f;
			float x = Cam.transform.localEulerAngles.x;
			return x >= 180.0f ? x - 360.0f : x;
		}
		set
		{
			if (Cam == null) return;
			Vector3 euler = Cam.transform.localEulerAngles;
			euler.x = value;
			Cam.transform.localEulerAngles = euler;
		}
	}

	public float FieldOfView
	{
		get { return Cam != null ? Cam.fieldOfView : Slider.SliderValue; }
		set
		{
			Slider.SliderValue = value;
			if (Cam != null) Cam.fieldOfView = value;
		}
	}

	/// <summary>
	/// The pose the centre button returns to; rotation in radians.
	/// </summary>
	public void SetStart(Vector3 position, Vector3 rotation, Vector3 scale)
	{
		m_startPosition = position;
		m_startEulerAngles = rotation * Mathf.Rad2Deg;
		m_startScale = scale;
	}

	private void Start()
	{
		Wheel.onCenterPressed += ReturnToStart;
	}

	private void ReturnToStart()
	{
		transform.localPosition = m_startPosition;
		transform.localEulerAngles = m_startEulerAngles;
		transform.localScale = m_startScale;
		Pitch = 0.0f;
	}

	private void Update()
	{
		Wheel.UpdateAxes();
		float turn = Wheel.GetAxis("Horizontal", false, false);
		float walk = Wheel.GetAxis("Vertical", false, false);
		if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
		{
			walk = 0.0f;
		}

		if (Mathf.Abs(turn) > 0.005f)
		{
			Vector3 euler = transform.localEulerAngles;
			euler.y = Mathf.Repeat(euler.y + turn * m_turnSpeed * Time.deltaTime, 360.0f);
			transform.localEulerAngles = euler;
		}
		if (Mathf.Abs(walk) > 0.005f)
		{
			float yaw = transform.localEulerAngles.y * Mathf.Deg2Rad;
			Vector3 forward = new Vector3(Mathf.Sin(yaw), 0.0f, Mathf.Cos(yaw));
			GetComponent<CharacterController>().Move(forward * (walk * m_walkSpeed * Time.deltaTime));
		}
	}

	private void LateUpdate()
	{
		if (Cam != null)
		{
			Cam.fieldOfView = Slider.SliderValue;
		}
	}
}
