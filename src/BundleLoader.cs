using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Downloads item and material asset bundles, each once per key and version, trying the unity base
/// urls in the order they were added (url = base + key + ".unity3d"). Keeps the bundle's GameObject
/// or Material by key. Item parts whose material names start with a registered name get that
/// item-part material (tinted when a tint is given); an item counts as loaded only once the
/// item-part materials known by then are in, so clones made from it carry them.
/// </summary>
public class BundleLoader : MonoBehaviour
{
	public delegate void OnNumItemsChanged(int numItemsStartedLoading, int numItemsFinishedLoading);
	public OnNumItemsChanged onNumItemsChanged;

	private enum Kind { Item, Material, PartMaterial }

	private class Entry
	{
		public string Key;
		public int Version;
		public Kind Kind;
		public bool Done;
		public bool Failed;
		public GameObject Go;
		public Material Mat;
	}

	private class PartMaterial
	{
		public string Key;
		public string Tint;
	}

	private List<string> m_unityBaseUrls = new List<string>();
	private Dictionary<string, Entry> m_entries = new Dictionary<string, Entry>();
	private Dictionary<string, PartMaterial> m_partMaterials = new Dictionary<string, PartMaterial>();
	private List<AssetBundle> m_assetBundles = new List<AssetBundle>();
	private bool m_materialListLoading;
	private bool m_materialListLoaded;
	// Changed by ClearCache, so a standard-materials list that arrives afterwards is dropped.
	private int m_cacheGeneration;

	public bool LoadCancelled { get; private set; }

	public int NumUnityBaseUrls { get { return m_unityBaseUrls.Count; } }
	public int NumMaterialsStartedLoading { get { return Count(Kind.Material, false); } }
	public int NumMaterialsFinishedLoading { get { return Count(Kind.Material, true); } }

	protected virtual void Awake()
	{
		LogUtil.Info("BundleLoader.Awake()");
	}

	public void AddUnityBaseUrl(string url)
	{
		if (!string.IsNullOrEmpty(url) && !m_unityBaseUrls.Contains(url))
		{
			m_unityBaseUrls.Add(url);
		}
	}

	public void ClearUnityBaseUrls()
	{
		m_unityBaseUrls.Clear();
	}

	public void RegisterItem(string key, int version)
	{
		Register(key, version, Kind.Item);
	}

	public void RegisterMaterial(string key, int version)
	{
		Register(key, version, Kind.Material);
	}

	/// <summary>
	/// Parts whose material names start with startOfName get the material of the given key, tinted
	/// when a tint (RRGGBB) is given; a tint alone tints the part's own material; neither removes
	/// the registration.
	/// </summary>
	public void AddItemPartMaterial(string startOfName, string key, string timestamp, string tint)
	{
		if (string.IsNullOrEmpty(startOfName) || LoadCancelled)
		{
			return;
		}
		if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(tint))
		{
			m_partMaterials.Remove(startOfName);
			return;
		}
		m_partMaterials[startOfName] = new PartMaterial { Key = key, Tint = tint };
		if (!string.IsNullOrEmpty(key))
		{
			int version = 0;
			if (!string.IsNullOrEmpty(timestamp))
			{
				DateTime time = TimeUtils.ConvertTimestampToDatetime(timestamp);
				version = time == DateTime.MinValue ? 0 : TimeUtils.SecondsSince2000From(time);
			}
			Register(key, version, Kind.PartMaterial);
		}
		ApplyItemPartMaterialsToLoadedItems();
	}

	/// <summary>
	/// Reads the standard-materials list once (again after ClearCache) and registers each entry as
	/// an item-part material.
	/// </summary>
	public IEnumerator LoadStockAndItempartsMaterialList()
	{
		while (m_materialListLoading)
		{
			yield return null;
		}
		if (m_materialListLoaded || LoadCancelled)
		{
			yield break;
		}
		string url;
		try
		{
			url = UrlManager.GetStandardMaterialsListUrl();
		}
		catch (InvalidOperationException ex)
		{
			LogUtil.Error("LoadStockAndItempartsMaterialList(): " + ex.Message);
			yield break;
		}
		LogUtil.Info("LoadStockAndItempartsMaterialList(" + url + ")");
		int generation = m_cacheGeneration;
		m_materialListLoading = true;
		XMLMiniReader.XMLNode listNode;
		using (LoadCompressedResponse rsp = new LoadCompressedResponse())
		{
			yield return StartCoroutine(rsp.Load(url));
			listNode = rsp.GetRspNode("GET_STANDARD_MATERIALS_LIST_RSP");
		}
		if (generation != m_cacheGeneration)
		{
			yield break;
		}
		m_materialListLoading = false;
		m_materialListLoaded = true;
		if (listNode == null)
		{
			yield break;
		}
		XMLMiniReader.XMLNodeList materials = listNode.GetNodeList("MATERIAL");
		if (materials == null)
		{
			yield break;
		}
		foreach (XMLMiniReader.XMLNode material in materials)
		{
			AddItemPartMaterial(material.GetValue("NAME>0>_text"), material.GetValue("MATERIAL_KEY>0>_text"),
				material.GetValue("MATERIAL_TS>0>_text"), material.GetValue("COLOR>0>_text"));
		}
	}

	public GameObject GetGameObject(string key)
	{
		Entry entry;
		return key != null && m_entries.TryGetValue(key, out entry) && entry.Done ? entry.Go : null;
	}

	public Material GetMaterial(string key)
	{
		Entry entry;
		return key != null && m_entries.TryGetValue(key, out entry) && entry.Done ? entry.Mat : null;
	}

	public bool ItemFailedLoading(string key)
	{
		Entry entry;
		return key != null && m_entries.TryGetValue(key, out entry) && entry.Failed;
	}

	/// <summary>
	/// Ends when every item and item-part material is in or failed, or on cancel.
	/// </summary>
	public IEnumerator WaitUntilItemsLoaded()
	{
		while (!LoadCancelled && (m_materialListLoading || Count(Kind.Item, true) < Count(Kind.Item, false) || PartMaterialsPending()))
		{
			yield return null;
		}
	}

	public IEnumerator WaitUntilMaterialsLoaded()
	{
		while (!LoadCancelled && NumMaterialsFinishedLoading < NumMaterialsStartedLoading)
		{
			yield return null;
		}
	}

	/// <summary>
	/// Stops every running download; the unfinished ones are forgotten. New registrations are
	/// ignored until ClearCache.
	/// </summary>
	public virtual void CancelAllLoads()
	{
		LogUtil.Info("BundleLoader.CancelAllLoads()");
		LoadCancelled = true;
		List<string> unfinished = new List<string>();
		foreach (Entry entry in m_entries.Values)
		{
			if (!entry.Done)
			{
				unfinished.Add(entry.Key);
			}
		}
		foreach (string key in unfinished)
		{
			m_entries.Remove(key);
		}
		NotifyNumItems();
	}

	/// <summary>
	/// Forgets every loaded object, item-part material and the standard-materials list, and allows
	/// new loads. The asset bundles themselves are let go by UnloadAssetBundles.
	/// </summary>
	public virtual void ClearCache()
	{
		LogUtil.Info("BundleLoader.ClearCache()");
		m_entries.Clear();
		m_partMaterials.Clear();
		m_materialListLoading = false;
		m_materialListLoaded = false;
		m_cacheGeneration++;
		LoadCancelled = false;
		NotifyNumItems();
	}

	public void UnloadAssetBundles()
	{
		foreach (AssetBundle bundle in m_assetBundles)
		{
			if (bundle != null)
			{
				bundle.Unload(false);
			}
		}
		m_assetBundles.Clear();
	}

	public string GetLoadedBundlesReport()
	{
		return "LOADED BUNDLES REPORT" +
			"\nItems started/loaded/failed = " + Count(Kind.Item, false) + "/" + CountLoaded(Kind.Item) + "/" + CountFailed(Kind.Item) +
			"\nMaterials started/loaded/failed = " + Count(Kind.Material, false) + "/" + CountLoaded(Kind.Material) + "/" + CountFailed(Kind.Material) +
			"\nItem-part materials started/loaded/failed = " + Count(Kind.PartMaterial, false) + "/" + CountLoaded(Kind.PartMaterial) + "/" + CountFailed(Kind.PartMaterial) +
			"\nAsset bundles held = " + m_assetBundles.Count +
			"\n" + MemoryManager.GetMemoryUsage() + "\n";
	}

	/// <summary>
	/// Called when an item has finished loading, whether it loaded or failed (see ItemFailedLoading).
	/// </summary>
	protected virtual void OnPostLoadItem(string key)
	{
	}

	private void Register(string key, int version, Kind kind)
	{
		if (LoadCancelled || string.IsNullOrEmpty(key))
		{
			return;
		}
		Entry entry;
		// An item-part material takes the material of that key in whatever version is registered.
		if (m_entries.TryGetValue(key, out entry) && (entry.Version == version || kind == Kind.PartMaterial))
		{
			if (kind == Kind.Material && entry.Kind == Kind.PartMaterial)
			{
				entry.Kind = Kind.Material;
			}
			return;
		}
		entry = new Entry { Key = key, Version = version, Kind = kind };
		m_entries[key] = entry;
		if (kind == Kind.Item)
		{
			NotifyNumItems();
		}
		StartCoroutine(Load(entry));
	}

	private bool IsCurrent(Entry entry)
	{
		Entry current;
		return !LoadCancelled && m_entries.TryGetValue(entry.Key, out current) && current == entry;
	}

	private IEnumerator Load(Entry entry)
	{
		UnityEngine.Object asset = null;
		foreach (string baseUrl in m_unityBaseUrls.ToArray())
		{
			string url = baseUrl + (baseUrl.EndsWith("/") ? string.Empty : "/") + entry.Key + ".unity3d";
			WWW www = WWW.LoadFromCacheOrDownload(url, entry.Version);
			while (!www.isDone)
			{
				yield return null;
				if (!IsCurrent(entry))
				{
					www.Dispose();
					yield break;
				}
			}
			if (www.error != null)
			{
				LogUtil.Warning("BundleLoader: " + url + " failed: " + www.error);
			}
			else if (www.assetBundle != null)
			{
				m_assetBundles.Add(www.assetBundle);
				asset = www.assetBundle.mainAsset;
			}
			www.Dispose();
			if (asset != null)
			{
				break;
			}
		}

		if (entry.Kind == Kind.Item)
		{
			entry.Go = asset as GameObject;
			// Wait for the item-part materials known by now, so they are in place before cloning.
			while (entry.Go != null && (m_materialListLoading || PartMaterialsPending()))
			{
				yield return null;
				if (!IsCurrent(entry))
				{
					yield break;
				}
			}
			if (entry.Go != null)
			{
				ApplyItemPartMaterials(entry.Go);
			}
		}
		else
		{
			entry.Mat = asset as Material;
		}
		entry.Failed = entry.Go == null && entry.Mat == null;
		entry.Done = true;
		if (entry.Failed)
		{
			LogUtil.Error("BundleLoader: could not load " + entry.Kind + " " + entry.Key + " (version " + entry.Version + ")");
		}

		if (entry.Kind == Kind.Item)
		{
			NotifyNumItems();
			OnPostLoadItem(entry.Key);
		}
		else if (!entry.Failed)
		{
			ApplyItemPartMaterialsToLoadedItems();
		}
	}

	private bool PartMaterialsPending()
	{
		foreach (PartMaterial part in m_partMaterials.Values)
		{
			Entry entry;
			if (part.Key != null && m_entries.TryGetValue(part.Key, out entry) && !entry.Done)
			{
				return true;
			}
		}
		return false;
	}

	private void ApplyItemPartMaterialsToLoadedItems()
	{
		foreach (Entry entry in m_entries.Values)
		{
			if (entry.Kind == Kind.Item && entry.Done && entry.Go != null)
			{
				ApplyItemPartMaterials(entry.Go);
			}
		}
	}

	/// <summary>
	/// Each material slot gets a copy of the item-part material with the longest matching start of
	/// name; the copy keeps the slot's material name, so it can be matched again later.
	/// </summary>
	private void ApplyItemPartMaterials(GameObject go)
	{
		if (m_partMaterials.Count == 0)
		{
			return;
		}
		foreach (MeshRenderer rend in go.GetComponentsInChildren<MeshRenderer>())
		{
			Material[] materials = rend.sharedMaterials;
			bool changed = false;
			for (int i = 0; i < materials.Length; ++i)
			{
				if (materials[i] == null)
				{
					continue;
				}
				string name = materials[i].name.Replace("(Instance)", string.Empty).Trim();
				PartMaterial best = null;
				int bestLength = 0;
				foreach (KeyValuePair<string, PartMaterial> part in m_partMaterials)
				{
					if (part.Key.Length > bestLength && name.StartsWith(part.Key, StringComparison.Ordinal))
					{
						best = part.Value;
						bestLength = part.Key.Length;
					}
				}
				if (best == null)
				{
					continue;
				}
				Material source = best.Key != null ? GetMaterial(best.Key) : materials[i];
				if (source == null)
				{
					continue;
				}
				Material copy = new Material(source);
				copy.name = name;
				Color tint;
				if (TryParseTint(best.Tint, out tint))
				{
					copy.color = tint;
				}
				materials[i] = copy;
				changed = true;
			}
			if (changed)
			{
				rend.sharedMaterials = materials;
			}
		}
	}

	private static bool TryParseTint(string tint, out Color color)
	{
		color = Color.white;
		if (string.IsNullOrEmpty(tint))
		{
			return false;
		}
		string hex = tint.TrimStart('#');
		int rgb;
		if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out rgb))
		{
			LogUtil.Warning("BundleLoader: tint '" + tint + "' is not RRGGBB, not used");
			return false;
		}
		color = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
		return true;
	}

	private int Count(Kind kind, bool onlyDone)
	{
		int n = 0;
		foreach (Entry entry in m_entries.Values)
		{
			if (entry.Kind == kind && (!onlyDone || entry.Done))
			{
				n++;
			}
		}
		return n;
	}

	private int CountLoaded(Kind kind)
	{
		return Count(kind, true) - CountFailed(kind);
	}

	private int CountFailed(Kind kind)
	{
		int n = 0;
		foreach (Entry entry in m_entries.Values)
		{
			if (entry.Kind == kind && entry.Failed)
			{
				n++;
			}
		}
		return n;
	}

	private void NotifyNumItems()
	{
		if (onNumItemsChanged != null)
		{
			onNumItemsChanged(Count(Kind.Item, false), Count(Kind.Item, true));
		}
	}
}
