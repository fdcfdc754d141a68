using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// Base of every level object: reads its data from XML, keeps its children, owns a GameObject
    /// (MainTransform) under its parent's, and is prepared with the whole tree by Prepare().
    /// </summary>
    public abstract class DbBase
    {
        /// <summary>Scene units are metres.</summary>
        public const float OneMeter = 1f;
        public const float OneCentimeter = OneMeter / 100f;
        public const float OneMillimeter = OneMeter / 1000f;
        /// <summary>Server lengths are centimetres; multiplying by this gives scene units.</summary>
        public const float ScaleFactor = OneCentimeter;

        private readonly Transform m_parentTransform;
        private readonly DbBase m_parent;
        private readonly List<DbBase> m_children = new List<DbBase>();
        private Transform m_mainTransform;

        /// <summary>A root object (the level), placed under the given transform.</summary>
        protected DbBase(Transform parentTransform)
        {
            m_parentTransform = parentTransform;
        }

        /// <summary>An object whose GameObject goes under the parent's MainTransform.</summary>
        protected DbBase(DbBase dbParent)
        {
            m_parent = dbParent;
        }

        protected DbBase TheParent
        {
            get { return m_parent; }
        }

        /// <summary>
        /// The object's GameObject, named by GetTransformName. It is created on first use, so names
        /// that depend on data read by ExtractData (IDs, keys) are complete.
        /// </summary>
        public Transform MainTransform
        {
            get
            {
                if (m_mainTransform == null)
                {
                    m_mainTransform = new GameObject(GetTransformName(GetType().Name)).transform;
                    ApplyTransformKeepLocal(m_mainTransform, m_parent != null ? m_parent.MainTransform : m_parentTransform);
                }
                return m_mainTransform;
            }
        }

        /// <summary>Reads the object's data from its XML node.</summary>
        public virtual DbBase Init(XMLMiniReader.XMLNode node)
        {
            ExtractData(node);
            return this;
        }

        public void AddChild(DbBase child)
        {
            m_children.Add(child);
        }

        /// <summary>
        /// Prepares this object and every descendant, one object after the other in the order of
        /// GetPreparationOrder (tree order among equals). For each object its children's
        /// PrepareBeforeParent runs first, then PrepareSelf, SetTransform,
        /// TransformDependentPreparations and CreateMesh. An object that fails is logged and left
        /// out; the others are still prepared.
        /// </summary>
        public void Prepare()
        {
            var all = new List<DbBase>();
            CollectTree(all);
            foreach (var db in all.OrderBy(d => d.GetPreparationOrder()).ToList())
            {
                try
                {
                    foreach (var child in db.m_children)
                        child.PrepareBeforeParent();
                    db.PrepareSelf();
                    db.SetTransform();
                    db.TransformDependentPreparations();
                    db.CreateMesh();
                }
                catch (Exception e)
                {
                    LogUtil.Error("Failed to prepare " + db + ". Exception: " + e);
                }
            }
        }

        protected virtual void ExtractData(XMLMiniReader.XMLNode node)
        {
        }

        /// <summary>Order in which objects are prepared (values of PreparationOrder).</summary>
        protected abstract int GetPreparationOrder();

        /// <summary>Runs before the parent's PrepareSelf.</summary>
        protected virtual void PrepareBeforeParent()
        {
        }

        protected virtual void PrepareSelf()
        {
        }

        /// <summary>Runs once the transform is set.</summary>
        protected virtual void TransformDependentPreparations()
        {
        }

        protected virtual void CreateMesh()
        {
        }

        /// <param name="origName">Name given by the base (the class name).</param>
        protected virtual string GetTransformName(string origName)
        {
            return origName;
        }

        /// <summary>Local position relative to the parent's MainTransform.</summary>
        protected virtual Vector3 GetPosition()
        {
            return Vector3.zero;
        }

        /// <summary>Local rotation about Y in degrees.</summary>
        protected virtual float GetRotation()
        {
            return 0f;
        }

        protected virtual Vector3 GetScale()
        {
            return Vector3.one;
        }

        /// <summary>Places MainTransform from GetPosition, GetRotation and GetScale; may be called again.</summary>
        protected void SetTransform()
        {
            var t = MainTransform;
            t.localPosition = GetPosition();
            t.localRotation = Quaternion.Euler(0f, GetRotation(), 0f);
            t.localScale = GetScale();
        }

        /// <summary>Puts child under parent keeping the child's local position, rotation and scale.</summary>
        protected static void ApplyTransformKeepLocal(Transform child, Transform parent)
        {
            var position = child.localPosition;
            var rotation = child.localRotation;
            var scale = child.localScale;
            child.parent = parent;
            child.localPosition = position;
            child.localRotation = rotation;
            child.localScale = scale;
        }

        private void CollectTree(List<DbBase> all)
        {
            all.Add(this);
            foreach (var child in m_children)
                child.CollectTree(all);
        }
    }
}
