/*
 * Shared base for placed catalogue items. Subclasses supply the key, timestamp and scaled size
 * readers, and Init then takes natural size, punch size and default elevation from a static
 * item-info cache keyed by product key. On a cache miss, the item is registered with the static
 * ItemInfoLoader if one is set, and only logged otherwise. When a static DbProductLoader is set,
 * it receives the item at Init and again through ReadyToClone once transform preparations finish.
 * CloneAndAdd instantiates an asset under a transform with a 180-degree yaw and can add mesh
 * colliders and swap in replacement materials. The static loaders and cache are shared by every
 * item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DbScene
{
    public abstract class DbItemBase : DbBase
    {
        private Vector3 m_size;
        private Vector3 m_punchSize;
        private Vector3 m_scaledSize;

        private static ItemInfoLoader m_itemInfoLoader = null;
        private static DbProductLoader m_dbProductLoader = null;
        /// <summary>
        /// Keyed by PRODUCT_KEY; the first node stored for a key is kept and later duplicates are
        /// ignored, until ClearItemInfos empties the whole cache.
        /// </summary>
        private static Dictionary<string, XMLMiniReader.XMLNode> m_itemInfos = new Dictionary<string, XMLMiniReader.XMLNode>();
        /// <summary>
        /// Maps a material number to a replacement built from a REPLACE_MATERIAL entry; a repeated
        /// number overwrites the earlier entry.
        /// </summary>
        public Dictionary<string, MaterialUsageBase> m_replaceableMaterials = new Dictionary<string, MaterialUsageBase>();

        public abstract bool IsFixture();
        protected abstract string ReadKey(XMLMiniReader.XMLNode node);
        protected abstract string ReadTimeStamp(XMLMiniReader.XMLNode node);
        protected abstract Vector3 ReadScaledSize(XMLMiniReader.XMLNode node);

        public DbItemBase(DbBase dbParent) : base(dbParent) {
            ItemInfoLoaded = false;
            AddMeshCollider = false;
        }

        public static ItemInfoLoader ItemInfoLoaderInstance
        {
            get { return m_itemInfoLoader; }
            set { m_itemInfoLoader = value; }
        }

        public static DbProductLoader DbProductLoaderInstance
        {
            get { return m_dbProductLoader; }
            set { m_dbProductLoader = value; }
        }

        public static void AddItemInfoNode(XMLMiniReader.XMLNode itemInfo)
        {
            // A missing or empty key is logged, and the node is not cached.
            string key = itemInfo.GetValue("PRODUCT_KEY>0>_text");
            if (!string.IsNullOrEmpty(key))
            {
                if (!m_itemInfos.ContainsKey(key))
                {
                    m_itemInfos.Add(key, itemInfo);
                }
            }
            else
            {
                LogUtil.Error("Missing tag PRODUCT_KEY");
            }
        }

        public static void ClearItemInfos()
        {
            LogUtil.Info("ClearItemInfos()");
            m_itemInfos.Clear();
            // Forces a collection right after the cached nodes are released.
            GC.Collect();
        }

        public string Key
        {
            get; private set;
        }

        public string TimeStamp
        {
            get; private set;
        }

        public int TimestampAsSecondsSince2000
        {
            get
            {
                return TimeUtils.SecondsSince2000From(TimeUtils.ConvertTimestampToDatetime(TimeStamp));
            }
        }

        private Vector3 Size
        {
            set { m_size = value; }
        }

        public float Width
        {
            get { return m_size.x; }
        }

        public float Height
        {
            get { return m_size.y; }
        }
              
        public float Depth
        {
            get { return m_size.z; }
        }

        private Vector3 PunchSize
        {
            set { m_punchSize = value; }
        }

        public float PunchWidth
        {
            get { return m_punchSize.x; }
        }

        public float PunchHeight
        {
            get { return m_punchSize.y; }
        }

        public float PunchDepth
        {
            get { return m_punchSize.z; }
        }

        public float DefaultElevation { get; private set; }

        public bool ItemInfoLoaded { get; private set; }
       
        protected Vector3 ScaledSize
        {
            set { m_scaledSize = value; }
        }

        /// <summary>
        /// The scaled value is used only when positive; otherwise the natural size applies.
        /// Example: scaled 0 and Width 0.9 give 0.9.
        /// </summary>
        public float ScaledWidth
        {
            get { return m_scaledSize.x > 0 ? m_scaledSize.x : m_size.x; }
        }

        public float ScaledHeight
        {
            get { return m_scaledSize.y > 0 ? m_scaledSize.y : m_size.y; }
        }

        public float ScaledDepth
        {
            get { return m_scaledSize.z > 0 ? m_scaledSize.z : m_size.z; }
        }

        /// <summary>
        /// A ratio guarded against division by zero. Example: ScaledWidth 1.8 over Width 0.9 gives
        /// 2; a non-positive Width gives 1.
        /// </summary>
        protected float ScaleFactorWidth
        {
            get { return Width > 0 ? ScaledWidth / Width : 1.0f; }
        }

        protected float ScaleFactorHeight
        {
            get { return Height > 0 ? ScaledHeight / Height : 1.0f; }
        }

        protected float ScaleFactorDepth
        {
            get { return Depth > 0 ? ScaledDepth / Depth : 1.0f; }
        }

        protected bool AddMeshCollider { get; set; }

        public override DbBase Init(XMLMiniReader.XMLNode node)
        {
            base.Init(node);

            // Key is set from ReadKey in ExtractData; a null Key would make ContainsKey throw
            // ArgumentNullException.
            if (m_itemInfos.ContainsKey(Key))
            {
                // Already downloaded => get info from it
                ExtractItemInfo(m_itemInfos[Key]);
            }
            else if (m_itemInfoLoader != null)
            {
                // Not yet downloaded => delegate the download and building of the instance
                m_itemInfoLoader.RegisterItem(this);
            }
            else
            {
                LogUtil.Error("Have not received ItemInfo for key='" + Key + "', cannot download it.");
            }

            // Runs whichever branch above was taken, so the product loader sees every item, even
            // one whose info is still missing.
            if (m_dbProductLoader != null)
            {
                m_dbProductLoader.RegisterItem(this);
            }

            return this;
        }

        public void ExtractItemInfo(XMLMiniReader.XMLNode node)
        {
            // A second call only warns, so the first info node applied stays in effect.
            if (ItemInfoLoaded)
            {
                LogUtil.Warning("Item info already loaded for item '" + Key + "'");
                return;
            }

            // Missing dimensions read as 0 and are multiplied by ScaleFactor like the placement
            // values.
            float width = Convert.ToSingle(node.GetValue("WIDTH>0>_text") ?? "0") * ScaleFactor;
            float depth = Convert.ToSingle(node.GetValue("LENGTH>0>_text") ?? "0") * ScaleFactor;
            float height = Convert.ToSingle(node.GetValue("HEIGHT>0>_text") ?? "0") * ScaleFactor;
            Size = new Vector3(width, height, depth);

            string punchWidthStr = node.GetValue("PUNCH_WIDTH>0>_text");
            string punchDepthStr = node.GetValue("PUNCH_LENGTH>0>_text");
            string punchHeightStr = node.GetValue("PUNCH_HEIGHT>0>_text");
            // Each punch dimension falls back to the matching item dimension. Example: width 0.9
            // with no PUNCH_WIDTH gives a punch width of 0.9.
            float punchWidth = (punchWidthStr != null) ? Convert.ToSingle(punchWidthStr) * ScaleFactor : width;
            float punchDepth = (punchDepthStr != null) ? Convert.ToSingle(punchDepthStr) * ScaleFactor : depth;
            float punchHeight = (punchHeightStr != null) ? Convert.ToSingle(punchHeightStr) * ScaleFactor : height;
            PunchSize = new Vector3(punchWidth, punchHeight, punchDepth);

            DefaultElevation = Convert.ToSingle(node.GetValue("DEFAULT_ELEVATION>0>_text") ?? "0") * ScaleFactor;

            ExtractAdditionalItemInfo(node);

            // Set last, so an exception while parsing leaves ItemInfoLoaded false.
            ItemInfoLoaded = true;
        }

        public override string ToString()
        {
            return base.ToString() + ", Key = " + Key;
        }

        public virtual bool CreateClones(GameObject asset)
        {
            // True only when a clone was created and attached under MainTransform.
            return (CloneAndAdd(asset, MainTransform) != null);
        }
       
        protected override void ExtractData(XMLMiniReader.XMLNode node)
        {
            base.ExtractData(node);
            Key = ReadKey(node);
            TimeStamp = ReadTimeStamp(node);
            ScaledSize = ReadScaledSize(node);
            ExtractReplaceableMaterials(node);
        }

        protected virtual void ExtractReplaceableMaterials(XMLMiniReader.XMLNode node)
        {
            // A null list means no replacements; entries with an empty MATERIAL_NO are skipped
            // below.
            var replaceMaterials = node.GetNodeList("PLACEMENT>0>REPLACE_MATERIAL");
            if (replaceMaterials == null)
            {
                return;
            }

            foreach (var replaceMaterial in replaceMaterials)
            {
                var materialId = replaceMaterial.GetValue("MATERIAL_NO>0>_text");
                if (!string.IsNullOrEmpty(materialId))
                {
                    m_replaceableMaterials[materialId] = Utils.CreateMaterialOrColor(replaceMaterial, string.Empty, 0f);
                }
            }
        }

        protected virtual void ExtractAdditionalItemInfo(XMLMiniReader.XMLNode node)
        {
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_" + Key;
        }

        protected override void TransformDependentPreparations()
        {
            base.TransformDependentPreparations();
            // Called after the base preparations, so the product loader is told only once the
            // transform has been set up.
            if (m_dbProductLoader != null)
                m_dbProductLoader.ReadyToClone(this);
        }

        protected GameObject CloneAndAdd(GameObject asset, Transform parentTransform)
        {
            // Returns null for a missing asset, a missing parent or a failed instantiation, and
            // callers treat null as failure.
            if (asset == null) return null;
            if (parentTransform == null) return null;

            GameObject clone = GameObject.Instantiate(asset);
            if (clone == null) return null;

            // Since assets different from model display code might have initial rotation/translation/scaling
            // these must be cloned, otherwise the asset cloned from may go on other places
            //
            // Decouple asset from clone by recreating the extra transform component between parent and child
            // CC2-1525 Also add extra 180 rotation for all products to change backside we doing this to
            // change render/normal direction as well (inner layer of textures where all the old products are slightly different in all axes)
            Transform newParent = new GameObject("transObj_adjustRotation").transform;
            // The adjustment transform is an identity except for its yaw, and it sits between
            // parentTransform and the clone.
            newParent.parent = parentTransform;
            newParent.localEulerAngles = new Vector3(0, 180, 0);
            newParent.localPosition = Vector3.zero;
            newParent.localScale = Vector3.one;

            clone.transform.parent = newParent;
            // The asset's own local pose is copied so that it applies relative to the adjustment
            // transform.
            clone.transform.localEulerAngles = asset.transform.localEulerAngles;
            clone.transform.localPosition = asset.transform.localPosition;
            clone.transform.localScale = asset.transform.localScale;

            // Check if it has one child. Some models consist of a root transform with a single child containing
            // the actual mesh
            if (clone.transform.childCount == 1)
            {
                Transform childTransform = null;
                // The loop just picks up the single child.
                foreach (Transform child in clone.transform)
                {
                    childTransform = child;
                }

                if (childTransform != null)
                {
                    // Move inner child to root transform
                    var pos = childTransform.position;
                    // The child's world pose is recorded before the root is reset and restored
                    // afterwards, so the mesh stays in place while the root moves to the
                    // adjustment origin.
                    var rot = childTransform.rotation;
                    clone.transform.localPosition = Vector3.zero;
                    clone.transform.localEulerAngles = Vector3.zero;
                    childTransform.position = pos;
                    childTransform.rotation = rot;
                }
                else
                {
                    LogUtil.Error("Could not find child transform for '" + asset.name + "'");
                }
            }

            // A collider is added once per renderer GameObject; objects that already have a
            // MeshCollider are skipped.
            if (AddMeshCollider)
            {
                MeshRenderer[] rends = clone.GetComponentsInChildren<MeshRenderer>();
                foreach (MeshRenderer rend in rends)
                {
                    if (rend.gameObject.GetComponent<MeshCollider>() == null)
                    {
                        rend.gameObject.AddComponent<MeshCollider>();
                    }
                }
            }

            if (m_replaceableMaterials.Count > 0)
            {
                // Unity appends "(Clone)" to instantiated names; it is stripped to recover the
                // asset name.
                string assetName = clone.name.Replace("(Clone)", string.Empty).Trim();
                MeshRenderer[] rends = clone.GetComponentsInChildren<MeshRenderer>();
                foreach (MeshRenderer rend in rends)
                {
                    Material[] materials = null;

                    // NOTE! It is necessary to first create all materials in the sharedMaterials array
                    // and then assign the materials array. Otherwise texture size etc will be lost
                    for (int i = 0; i < rend.sharedMaterials.Length; ++i)
                    {
                        if (rend.sharedMaterials[i] != null)
                        {
                            var mat = GetReplaceableMaterial(rend.sharedMaterials[i].name, assetName);
                            if (mat != null)
                            {
                                // Renderer.materials creates per-renderer instances, so it is
                                // fetched only at the first match, and renderers without matches
                                // keep their shared materials.
                                if (materials == null)
                                {
                                    materials = rend.materials;
                                }

                                materials[i] = mat;
                            }
                        }
                    }

                    if (materials != null)
                    {
                        rend.materials = materials;
                    }
                }
            }

            return clone;
        }

        /// <summary>
        /// Removes the "(Instance)" suffix and returns the first entry whose key is a substring of
        /// the material name, so key "1" also matches "mat12". When several keys match, dictionary
        /// enumeration order decides, and it returns null when none match.
        /// </summary>
        private Material GetReplaceableMaterial(string matName, string assetName)
        {
            if (!string.IsNullOrEmpty(matName))
            {
                matName = matName.Replace("(Instance)", string.Empty).Trim();
                foreach (var replaceMat in m_replaceableMaterials)
                {
                    if (matName.Contains(replaceMat.Key))
                    {
                        return replaceMat.Value.GetUnityMaterial();
                    }
                }
            }

            return null;
        }
    }
}
