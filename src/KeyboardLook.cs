/*
 * While either Shift key is held, tilts this transform's pitch with the vertical input axis and
 * keeps it between minV and maxV degrees.
 */
using UnityEngine;

public class KeyboardLook : MonoBehaviour 
{
	public float tiltSensitivity	= 50.0f;
	public float minV = -80;
	public float maxV = 80;
	
	void Update()
	{
		bool shiftPressed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
		if (shiftPressed)
		{
			// Gather the axes and invert them
			float deltaTilt = Input.GetAxis ("Vertical") * tiltSensitivity * Time.deltaTime;
			if (Mathf.Abs(deltaTilt) > 0.005f)
			{
				Vector3 euler = transform.localEulerAngles;
				
				euler.x -= deltaTilt;
				
				// Unity reports euler angles in [0,360). Mapping them to [-180,180) first lets the
				// clamp treat an upward tilt such as 350 as -10.
				while (euler.x < -180)
				{
					euler.x += 360;
				}
				while (euler.x >= 180)
				{
					euler.x -= 360;
				}
				
				euler.x = Mathf.Clamp (euler.x, minV, maxV);
				
				// Map back to [0,360) before writing the angles back.
				while (euler.x <    0)
				{
					euler.x += 360;
				}
				while (euler.x >= 360)
				{
					euler.x -= 360;
				}
				
				transform.localEulerAngles = euler;
			}
		}
	}
}
