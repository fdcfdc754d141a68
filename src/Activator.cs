/*
 * Keeps this object active in Awake only when UrlManager.IsMobile() matches the serialized mobile
 * flag.
 */
using UnityEngine;

public class Activator : MonoBehaviour
{
	[SerializeField]
	private bool m_mobileGameobject = false;

	public bool IsMobileGameObject{ get { return m_mobileGameobject; } }
	
	void Awake()
	{
		gameObject.SetActive(
			UrlManager.IsMobile() == m_mobileGameobject
		);
	}
}
