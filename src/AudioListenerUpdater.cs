/*
 * In LateUpdate, copies FollowCamera's position onto this object while that camera is set, enabled
 * and active.
 */
using UnityEngine;

public class AudioListenerUpdater : MonoBehaviour
{
	public Camera FollowCamera { get; set; }

	protected void LateUpdate()
	{
		if (FollowCamera != null && FollowCamera.enabled && FollowCamera.gameObject.activeInHierarchy)
			transform.position = FollowCamera.transform.position;
	}
}
