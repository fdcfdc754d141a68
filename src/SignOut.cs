/*
 * Button handler that signs the current user out through the shared SignInManager.
 */
using UnityEngine;

public class SignOut : MonoBehaviour
{
	public void OnClick()
	{
		SignInManager.Instance.SignOut();
	}
}
