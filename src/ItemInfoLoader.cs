using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using DbScene;

// Retrieves item infos and applies them to all items in m_itemsToApplyInfo.
// 
// EXPLANATION OF THIS CLASS
// An item's Load should define a callback to ExtractItemInfo(), which parses the retrieved info and grabs
// (local) appearance and screen position from it.
//
// Use RegisterItem for all items / combis whose info should be extracted and applied after loading is finished.
// 
// Store the item in m_itemsToApplyInfo, we'll call item.ExtractItemInfo(info) when its info has been loaded.
// What we then do with the info is completely up to the item. For example, give it layering / appearance details,
// change its BaseDepth, etc. 

public class ItemInfoLoader : MonoBehaviour {
    private readonly int m_maxAllowedConcurrentDownloads = 10;
    private int m_maxRegisteredCurrentDownloads;

    private Dictionary<string, XMLMiniReader.XMLNode> m_infos;		// url -> XMLMiniReader.XMLNode
    private Set<string> m_infosStartedLoading;                          // infos we have started to load
    private Set<string> m_infosFailedLoading;                           // infos we have given up loading before they finished
    private Set<string> m_infosCancelledLoading;                        // infos we started loading, but did not finish / give up on
    private List<DbItemBase> m_itemsToApplyInfo;						// items to give some info (appearance, etc.) only when all info is successfully loaded
    private Set<string> m_postponedItems;								// item infos we postponed because we do not want our memory to explode
    private Set<LoadCompressedResponse> m_currentlyLoading;             // currently loading infos
    private bool m_cancelLoads;                                         // to cancel ongoing load loops, not the load operations themselves (which we keep so we do not get a nullpointer when they return)

    // Stats.
    public int NumStartedLoading { get { return m_infosStartedLoading.Count; }}
    public int NumFinishedLoading { get { return m_infos.Count + m_infosFailedLoading.Count + m_infosCancelledLoading.Count; }}

    // Some scenes spawn dozens of items at a time, which really hits memory hard. This allows to postpone some loads until required.
    // Use StartLoadingPostponedItems to launch the delayed loads.
    public bool LoadImmediately { get; set; }
    
    //-------------------------------------------------------------------------------------------------------
	// Unity hooks and public functions.
    //-------------------------------------------------------------------------------------------------------

    public void Awake() {
		LogUtil.Info("ItemInfoLoader.Awake()");
		
        m_infos = new Dictionary<string, XMLMiniReader.XMLNode>();
        m_infosStartedLoading = new Set<string>();
        m_infosFailedLoading = new Set<string>();
        m_infosCancelledLoading = new Set<string>();
        m_itemsToApplyInfo = new List<DbItemBase>();
        m_postponedItems = new Set<string>();

        LoadImmediately = true;
		m_currentlyLoading = new Set<LoadCompressedResponse>();
	}

    public void RegisterItem(DbItemBase item) {
        // Retrieve info now or just put it in the queue?
        string url = UrlManager.GetProductInfoUrl(item.Key, item.TimeStamp); 
        m_itemsToApplyInfo.Add(item);
        if (LoadImmediately) {
            StartCoroutine(LoadItemInfo(url));
        } else {
            m_postponedItems.Add(url);
        }
    }

    public void StartLoadingPostponedItems() {
        LogUtil.Info("ItemInfoLoader.StartLoadingPostponedItems()");
        foreach (string url in m_postponedItems) {
            StartCoroutine(LoadItemInfo(url));
        }
        m_postponedItems.Clear();
    }

	private IEnumerator LoadItemInfo(string url) {
        if (m_cancelLoads) {
            yield break;
        }
        // A url registered by several items is downloaded only once; every item with that url is
        // served from m_infos.
        if (!m_infosStartedLoading.Contains(url)) {  // Already launched the coroutine, do not do it again.
            m_infosStartedLoading.Add(url);
            // Wait here while the download cap is reached; a cancel during the wait counts this
            // url as cancelled so the started and finished counts still match.
            while (m_currentlyLoading.Count >= m_maxAllowedConcurrentDownloads) {
                yield return null;
                if (m_cancelLoads) {
                    m_infosCancelledLoading.Add(url);
                    yield break;
                }
            }
            
            LoadCompressedResponse rsp = new LoadCompressedResponse();
            // Add before loading and remove right after, so the count reflects running downloads
            // and CancelAllLoads can reach every one of them.
            m_currentlyLoading.Add(rsp);
            m_maxRegisteredCurrentDownloads = Mathf.Max(m_maxRegisteredCurrentDownloads, m_currentlyLoading.Count);
                
            yield return StartCoroutine(rsp.Load(url, null));
            m_currentlyLoading.Remove(rsp);
            // A cancelled load is still checked for a response node below, so the same url can end
            // up both cancelled and loaded or failed.
            if (rsp.PreviousLoadCancelled) {
                m_infosCancelledLoading.Add(url);
            }

            XMLMiniReader.XMLNode rspNode = rsp.GetRspNode("GET_ITEM_INFO_RSP");
            if (rspNode != null) {
                // A load started again after ClearCache may finish for a url already present; the
                // later reply replaces the earlier one.
                m_infos[url] = rspNode;
                ApplyInfoToLoadedItems();
            } else {
                m_infosFailedLoading.Add(url);
            }
        } 
	}

    public IEnumerator WaitUntilAllLoaded() {
        // Finished counts loaded, failed and cancelled infos together, so this loop ends once
        // every started url has reached one of those states, or on cancel.
        while (!m_cancelLoads && NumStartedLoading > NumFinishedLoading) {
            yield return null;
        }
        ApplyInfoToLoadedItems();  // Just in case others did not call ApplyInfoToLoadedItems().
    }

    private XMLMiniReader.XMLNode GetItemInfoNode(string url) {
        return m_infos.ContainsKey(url) ? m_infos[url] : null;
    }

	private void ApplyInfoToLoadedItems() {
        if (m_itemsToApplyInfo.Count == 0) {
            return;
        }        
        
        // Items are collected first and removed afterwards because m_itemsToApplyInfo cannot
        // change while it is being enumerated.
        List<DbItemBase> doneList = new List<DbItemBase>();
        foreach (DbItemBase item in m_itemsToApplyInfo) {
            string url = UrlManager.GetProductInfoUrl(item.Key, item.TimeStamp); 
            XMLMiniReader.XMLNode node = GetItemInfoNode(url);
            if (node != null) {
                doneList.Add(item);
                item.ExtractItemInfo(node);  // Some scenes wait until all item infos are loaded to launch their coroutines. Do not stop this until everything has loaded or failed.
            } else if (m_infosFailedLoading.Contains(url)) {
                doneList.Add(item);	// We glossed over ExtractItemInfo, any call now would have a null argument.			
            } else if (m_infosCancelledLoading.Contains(url)) {
                doneList.Add(item);
            }
        }
        foreach (DbItemBase item in doneList) {
            m_itemsToApplyInfo.Remove(item);
	    }
	}

    public virtual void CancelAllLoads() {
        LogUtil.Info("ItemInfoLoader.CancelAllLoads()");
        
        // Stop the load loops and cancel each load that is still running.
        m_cancelLoads = true;
        // Only the load operations are cancelled; their coroutines still resume, remove themselves
        // from m_currentlyLoading and record the outcome.
        foreach (LoadCompressedResponse rsp in m_currentlyLoading) {
            rsp.CancelLoad(null);
        }     
    }

    public virtual void AllowNewLoads() {
        LogUtil.Info("ItemInfoLoader.AllowNewLoads()");

        // Register that all currently loading infos did not finish loading.
        foreach (string url in m_infosStartedLoading) {
            if (!m_infos.ContainsKey(url) || m_infosFailedLoading.Contains(url)) { // If both contained would have thrown earlier.
                m_infosCancelledLoading.Add(url);
            }
        }
        
        // Removing these urls from the started, failed and info sets lets a later RegisterItem
        // load them again.
        foreach (string url in m_infosCancelledLoading) {  // Cleanup info lists; cancelled infos can be loaded again.
            m_infosStartedLoading.Remove(url);
            m_infosFailedLoading.Remove(url);
            m_infos.Remove(url);
        }

        m_infosCancelledLoading.Clear();
        m_postponedItems.Clear();
        GC.Collect();
        // Cleared last, so coroutines that resume afterwards are not stopped by a stale cancel
        // flag.
        m_cancelLoads = false;
    }

    /// <summary>
    /// Unlike AllowNewLoads, this leaves m_itemsToApplyInfo and the downloads in flight untouched.
    /// </summary>
    public virtual void ClearCache() {
        m_infos.Clear();
        m_infosStartedLoading.Clear();
        m_infosFailedLoading.Clear();
        m_infosCancelledLoading.Clear();
        m_postponedItems.Clear();
        m_maxRegisteredCurrentDownloads = 0;
        GC.Collect();
        m_cancelLoads = false;
    }
    
    public string GetLoadedInfosReport() {
        return "LOADED ITEMINFOS REPORT" +
                "\nInfos started/finished/failed/skipped = " +
                m_infosStartedLoading.Count + "/" + m_infos.Count + "/" + m_infosFailedLoading.Count + "/" + m_infosCancelledLoading.Count +
                "\nMax registered current downloads / max allowed = " + m_maxRegisteredCurrentDownloads + "/" + m_maxAllowedConcurrentDownloads +
                "\n" + MemoryManager.GetMemoryUsage() + "\n";
    }
}
