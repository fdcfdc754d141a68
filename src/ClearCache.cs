/*
 * On click, calls Unity's Caching.CleanCache to empty the asset bundle cache.
 */
using UnityEngine;

public class ClearCache : MonoBehaviour
{
	public void OnClick()
	{
		Caching.CleanCache();
	}
}
