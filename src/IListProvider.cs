/*
 * Contract for a source that prepares a list by tag in a coroutine, reports status, returns items
 * and handles clicks.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


interface IListProvider
{
    IEnumerator PrepareList(string idTag);
    bool IsPrepared();
    bool PreviousPreparationSucceeded();
    List<ListItemScript.ListItemStruct> GetList();
    void OnItemClicked(GameObject go);
}
