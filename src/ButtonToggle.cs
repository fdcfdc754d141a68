/*
 * Flips one on/off state on each click, applies it to every listed object and passes it by
 * SendMessage to an optional target method; Awake applies and reports the serialized starting
 * state once.
 */
using UnityEngine;
using System.Collections.Generic;

public class ButtonToggle : MonoBehaviour
{
	[SerializeField]
	private GameObject m_messageTarget;
	[SerializeField]
	private string m_messageFunctionName;
	
	[SerializeField]
	private List<GameObject> m_objectsToToggle = new List<GameObject>();
	[SerializeField]
	private bool m_state = true;

	void Awake()
	{
		SetState();
		MessageState();
	}

	//***Callback functions/events
	private void OnClick()
	{
		m_state = !m_state;
		SetState();
		MessageState();
	}

	private void SetState()
	{
		foreach (GameObject go in m_objectsToToggle)
		{
			go.SetActive(m_state);
		}
	}
	
	private void MessageState()
	{
		if (m_messageTarget == null || string.IsNullOrEmpty(m_messageFunctionName))
			return;
		// DontRequireReceiver means a target without that method is not treated as an error.
		m_messageTarget.SendMessage(m_messageFunctionName, m_state,
			SendMessageOptions.DontRequireReceiver);
	}
}
