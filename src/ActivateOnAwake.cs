/*
 * On Awake, switches on every listed object, then switches off every listed object, skipping null
 * entries; an object in both lists ends inactive.
 */
using UnityEngine;
using System.Collections.Generic;

public class ActivateOnAwake : MonoBehaviour
{
	[SerializeField]
	private List<GameObject> m_gameobjectsToActivate = new List<GameObject>();
	[SerializeField]
	private List<GameObject> m_gameobjectsToDeactivate = new List<GameObject>();


	void Awake()
	{
		foreach (GameObject go in m_gameobjectsToActivate)
		{
			if (go != null)
				go.SetActive(true);
		}
		
		foreach (GameObject go in m_gameobjectsToDeactivate)
		{
			if (go != null)
				go.SetActive(false);
		}
	}
}
