using UnityEngine;

/// <summary>
/// Person walk controller (male and female figures): each frame the NavWheel's Horizontal axis
/// turns the move direction and its Vertical axis walks along it, and the figure faces its move
/// direction. The NavWheel's centre button returns to the pose given by SetStart. Walking goes
/// through the CharacterController, which the level's colliders stop and carry.
/// </summary>
[RequireComponent(typeof(NavWheel))]
[RequireComponent(typeof(CharacterController))]
public class ThirdPersonControllerMod : MonoBehaviour
{
	[SerializeField] private float m_walkSpeed = 1.5f;	// scene units per second at full axis
	[SerializeField] private float m_turnSpeed = 90.0f;	// degrees per second at full axis

	private NavWheel m_navWheel;
	private Vector3 m_moveDirection = Vector3.forward;

	private Vector3 m_startPosition;
	private Vector3 m_startEulerAngles;
	private Vector3 m_startScale = Vector3.one;

	private NavWheel Wheel
	{
		get
		{
			if (m_navWheel == null) m_navWheel = GetComponent<NavWheel>();
			return m_navWheel;
		}
	}

	public Vector3 GetMoveDirection()
	{
		return m_moveDirection;
	}

	/// <summary>
	/// Only the horizontal part counts; a zero direction is ignored.
	/// </summary>
	public void SetMoveDirection(Vector3 direction)
	{
		direction.y = 0.0f;
		if (direction.sqrMagnitude > 0.000001f)
		{
			m_moveDirection = direction.normalized;
			FaceMoveDirection();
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
		transform.localScale = m_startScale;
		float yaw = m_startEulerAngles.y * Mathf.Deg2Rad;
		SetMoveDirection(new Vector3(Mathf.Sin(yaw), 0.0f, Mathf.Cos(yaw)));
	}

	private void Update()
	{
		Wheel.UpdateAxes();
		float turn = Wheel.GetAxis("Horizontal", false, false);
		float walk = Wheel.GetAxis("Vertical", false, false);

		if (Mathf.Abs(turn) > 0.005f)
		{
			m_moveDirection = Quaternion.AngleAxis(turn * m_turnSpeed * Time.deltaTime, Vector3.up) * m_moveDirection;
		}
		if (Mathf.Abs(walk) > 0.005f)
		{
			GetComponent<CharacterController>().Move(m_moveDirection * (walk * m_walkSpeed * Time.deltaTime));
		}
		FaceMoveDirection();
	}

	private void FaceMoveDirection()
	{
		transform.localEulerAngles = new Vector3(0.0f, Mathf.Atan2(m_moveDirection.x, m_moveDirection.z) * Mathf.Rad2Deg, 0.0f);
	}
}
