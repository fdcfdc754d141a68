using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Every list script should derive from this script and have a function
/// "IEnumerator PrepareList()" that properly generates the list.
///
/// If the preparation of the list runs asynchronously, either wait until
/// it is prepared (or cancel it) in the PrepareList() function, or
/// implement the IsPrepared() so that the list does not get enabled prematurely.
/// If the function just blocks until completion (e.g. just loops over the list
/// of items and instantiates them via the Instantiate() function),
/// no further programming is needed.
/// </summary>
public abstract class AbstractListProvider : MonoBehaviour, IListProvider
{
	/// <summary>
	/// Runs as a coroutine; idTag is passed through by the caller.
	/// </summary>
	public abstract IEnumerator PrepareList(string idTag);
	/// <summary>
	/// Must stay false until asynchronous preparation ends, so the list is not enabled early.
	/// </summary>
	public abstract bool IsPrepared();
	public abstract bool PreviousPreparationSucceeded();
	public abstract List<ListItemScript.ListItemStruct> GetList();
	public abstract void OnItemClicked(GameObject go);
}
