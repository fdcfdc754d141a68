/*
 * Extends BundleLoader so product items, fixtures and materials are either registered with the
 * base loader at once or held back until a StartLoadingPostponed call. Held-back keys are kept in
 * sets, with their timestamps in a shared dictionary. Items queued by ReadyToClone are cloned by
 * CloneReadyItems once the base loader has their GameObject, started both at queue time and from
 * OnPostLoadItem. Fixture keys are counted when loading starts and when it ends, and the Wait
 * coroutines poll these counts and the clone queue each frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DbScene;

public class DbProductLoader : BundleLoader
{
	//*** Additional data members
	private List<DbItemBase> m_itemsToClone;
	
	/// <summary>
	/// Keys of postponed items, fixtures included; a postponed fixture sits in both this set and
	/// m_postponedFixtures, so whichever Start call comes first registers it.
	/// </summary>
	private Set<string> m_postponedItems;
	private Set<string> m_postponedFixtures;
	private Set<string> m_postponedMaterials;
	/// <summary>
	/// Fixture keys registered with the base loader, and those whose load finished; their sizes
	/// drive WaitUntilFixturesLoaded.
	/// </summary>
	private Set<string> m_fixturesLoading;
	private Set<string> m_fixturesLoaded;
	
	private Dictionary<string, int> m_timestamps;




	//*** Additional properties
	public int NumFixturesStartedLoading { get { return m_fixturesLoading.Count; } }
	public int NumFixturesFinishedLoading { get { return m_fixturesLoaded.Count; } }
	

	/// <summary>
	/// Awake turns on immediate loading for items and materials; since LoadItemsImmediately also
	/// covers fixtures, fixtures are postponed only after it is switched off.
	/// </summary>
	public bool LoadItemsImmediately { get; set; }
	public bool LoadFixturesImmediately { get; set; }
	public bool LoadMaterialsImmediately { get; set; }




	//*** Additional methods
	public void AddItemPartMaterial(string startOfName, MaterialUsageBase material)
	{
		// A null material passes a null key, timestamp and tint to the base overload.
		string itemPartMaterialKey = null;
		string matTimestamp = null;
		string colorTint = null;
		if (material != null)
		{
			itemPartMaterialKey = material.MaterialKey;
			matTimestamp = material.TimeStamp;
			colorTint = material.ColorTint;
		}

		AddItemPartMaterial(startOfName, itemPartMaterialKey, matTimestamp, colorTint);
	}

	public void RegisterItem(DbItemBase item)
	{
		if (LoadCancelled)
			return;
		
		// E.g. with LoadItemsImmediately false and LoadFixturesImmediately true, a fixture is
		// registered now while other items wait.
		if (item.IsFixture() == true)
		{
			if (LoadItemsImmediately == true || LoadFixturesImmediately == true)
			{
				m_fixturesLoading.Add(item.Key);
				RegisterItem(item.Key, item.TimestampAsSecondsSince2000);
			}
			else
			{
				m_postponedFixtures.Add(item.Key);
				m_postponedItems.Add(item.Key);
				m_timestamps[item.Key] = item.TimestampAsSecondsSince2000;
			}
		}
		else if (LoadItemsImmediately == true)
		{
			RegisterItem(item.Key, item.TimestampAsSecondsSince2000);
		}
		else
		{
			m_postponedItems.Add(item.Key);
			m_timestamps[item.Key] = item.TimestampAsSecondsSince2000;
		}
	}

	public void RegisterMaterial(DbMaterialUsage material)
	{
		if (LoadCancelled)
			return;
		
		if (LoadMaterialsImmediately == true)
		{
			RegisterMaterial(material.MaterialKey, material.TimestampAsSecondsSince2000);
		}
		else
		{
			m_postponedMaterials.Add(material.MaterialKey);
			m_timestamps[material.MaterialKey] = material.TimestampAsSecondsSince2000;
		}
	}
	
	public void ReadyToClone(DbItemBase item)
	{
		if (LoadCancelled)
			return;
		
		m_itemsToClone.Add(item);
		// If the object is already loaded, cloning starts here; otherwise OnPostLoadItem starts it
		// later.
		if (GetGameObject(item.Key) != null)
		{
			StartCoroutine(CloneReadyItems());
		}
	}
	
	public void StartLoadingPostponedItems()
	{
		LogUtil.Info("DbProductLoader.StartLoadingPostponedItems()");
		if (LoadCancelled)
			return;
		
		foreach (string key in m_postponedItems)
		{
			RegisterItem(key, m_timestamps[key]);
			if (m_postponedFixtures.Contains(key) == true)
			{
				m_fixturesLoading.Add(key);
			}
		}
		
		m_postponedItems.Clear();
		m_postponedFixtures.Clear();
	}
	
	public void StartLoadingPostponedFixtures()
	{
		LogUtil.Info("DbProductLoader.StartLoadingPostponedFixtures()");
		if (LoadCancelled)
			return;
		
		foreach (string key in m_postponedFixtures)
		{
			// Dropping the key from m_postponedItems keeps a later StartLoadingPostponedItems from
			// registering it again.
			if (m_postponedItems.Contains(key))
			{
				m_postponedItems.Remove(key);
			}
			
			m_fixturesLoading.Add(key);
			RegisterItem(key, m_timestamps[key]);
		}
		
		m_postponedFixtures.Clear();
	}
	
	public void StartLoadingPostponedMaterials()
	{
		LogUtil.Info("DbProductLoader.StartLoadingPostponedMaterials()");
		if (LoadCancelled)
			return;
		
		foreach (string matKey in m_postponedMaterials)
		{
			RegisterMaterial(matKey, m_timestamps[matKey]);
		}
		
		m_postponedMaterials.Clear();
	}
	
	public IEnumerator WaitUntilFixturesLoaded()
	{
		while (LoadCancelled == false && NumFixturesFinishedLoading < NumFixturesStartedLoading)
		{
			yield return null;
		}
	}

	/// <summary>
	/// Has no cancel check; CancelAllLoads empties the queue, which ends the wait.
	/// </summary>
	public IEnumerator WaitUntilItemsCloned()
	{
		while (m_itemsToClone.Count > 0)
		{
			yield return null;
		}
	}




	//*** Base class overloads
	public override void CancelAllLoads()
	{
		// Fixture counters survive a cancel; only ClearCache resets them.
		base.CancelAllLoads();

		ClearPostponed();
		m_itemsToClone.Clear();
		System.GC.Collect();
	}
	
	public override void ClearCache()
	{
		base.ClearCache();
		
		ClearPostponed();
		m_itemsToClone.Clear();
		m_fixturesLoaded.Clear();
		m_fixturesLoading.Clear();
		System.GC.Collect();
	}

	private void ClearPostponed()
	{
		m_postponedFixtures.Clear();
		m_postponedItems.Clear();
		m_postponedMaterials.Clear();
	}

	public IEnumerator CloneReadyItems()
	{
		if (m_itemsToClone.Count > 0)
		{
			// Removals are gathered first because m_itemsToClone cannot be changed inside its own
			// foreach.
			List<DbItemBase> itemsToDelete = new List<DbItemBase>();
			foreach (DbItemBase item in m_itemsToClone)
			{
				GameObject productGo = GetGameObject(item.Key);
				if (productGo != null)
				{
					itemsToDelete.Add(item);
					// A failed clone is still dequeued and only logged; items neither loaded nor
					// failed stay queued.
					if (item.CreateClones(productGo) == false)
						LogUtil.Error("Failed to instantiate item with key = " + item.Key);
				}
				else if (ItemFailedLoading(item.Key))
				{
					itemsToDelete.Add(item);
				}
			}
			
			foreach (DbItemBase item in itemsToDelete)
			{
				m_itemsToClone.Remove(item);
			}
		}

		// The work above runs before this single yield, so StartCoroutine does it in the same
		// frame.
		yield return null;
	}

	protected override void Awake()
	{
		LogUtil.Info("DbProductLoader.Awake()");
		base.Awake();

		m_itemsToClone = new List<DbItemBase>();
		
		m_postponedItems = new Set<string>();
		m_postponedFixtures = new Set<string>();
		m_postponedMaterials = new Set<string>();
		m_fixturesLoading = new Set<string>();
		m_fixturesLoaded = new Set<string>();
		
		m_timestamps = new Dictionary<string, int>();
		
		LoadItemsImmediately = true;
		LoadMaterialsImmediately = true;
	}
	
	protected override void OnPostLoadItem(string productKey)
	{
		if (m_fixturesLoading.Contains(productKey) == true)
		{
			m_fixturesLoaded.Add(productKey);
		}
		
		StartCoroutine(CloneReadyItems());
	}
}
