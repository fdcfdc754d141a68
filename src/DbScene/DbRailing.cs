using System;
using UnityEngine;

namespace DbScene
{
    public class DbRailing : DbItemBase
    {
        private float m_length;
        private bool m_showPost1;
        private bool m_showPost2;
        private bool m_isOnOtherSide;
        private float m_depthAbsolute;
        private float m_depthRelativeFactor;

        private float m_sectionWidth;           // store these variables for use after loading the asset
        private uint m_numSections;
        private float m_newScaledWidth;

        /// <summary>Constructor takes data store like railing.</summary>
        public DbRailing(DbBase dbParent) : base(dbParent) { }

        /// <returns>True when it is a fixture.</returns>
        public override bool IsFixture()
        {
            return true;
        }

        /// <summary>
        /// These must be set before PrepareSelf, which uses m_length to divide the railing into
        /// sections.
        /// </summary>
        public void SetParams(float length, bool showPost1, bool showPost2, bool isOnOtherSide, float depthAbsolute, float depthRelativeFactor)
        {
            m_length = length;
            m_showPost1 = showPost1;
            m_showPost2 = showPost2;
            m_isOnOtherSide = isOnOtherSide;
            m_depthAbsolute = depthAbsolute;
            m_depthRelativeFactor = depthRelativeFactor;
        }

        /// <summary>Creates a clone and adds it to the wall class and returns whether successful.</summary>
        /// <param name="asset">GameObject that holds the 3d mesh</param>
        public override bool CreateClones(GameObject asset)
        {
            if (asset == null) return false;

            // Sections are stretched along x so that whole sections fill the length exactly.
            Vector3 scale = new Vector3(this.m_newScaledWidth / m_sectionWidth, 1, 1);

            for (int i = 0; i < m_numSections; ++i)
            {
                Transform sectionTransform = new GameObject("sectionTransformObj_" + i.ToString()).transform;
                sectionTransform.parent = MainTransform;
                sectionTransform.localScale = scale;
                sectionTransform.localEulerAngles = Vector3.zero;
                // Each section is centred within its slot. For example, sections of width 2 sit at
                // 1, 3, 5, and so on.
                sectionTransform.localPosition = new Vector3(m_newScaledWidth * (i + 0.5f), 0f, 0f);

                GameObject sectionGameObject = CloneAndAdd(asset, sectionTransform);
                if (sectionGameObject != null)
                {
                    foreach (Transform childTransform in sectionGameObject.transform)
                    {
                        if (childTransform.name == "post")
                        {
                            // Posts are stripped from each section and only added at the ends
                            // below. Destroy is deferred until the end of the frame.
                            UnityEngine.Object.Destroy(childTransform.gameObject);
                        }
                    }
                }
                else
                {
                    // A failed clone stops the process. Sections that were already created stay in
                    // place.
                    return false;
                }
            }

            if (m_showPost1)
            {
                // On the other side the railing is turned by 180, so the ends swap positions.
                if (!CreatePost(asset, new Vector3(m_isOnOtherSide ? m_length : 0f, 0f, 0f), 1))
                {
                    return false;
                }
            }
            if (m_showPost2)
            {
                if (!CreatePost(asset, new Vector3(m_isOnOtherSide ? 0f : m_length, 0f, 0f), 2))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Returns the rotation of the railing.</summary>
        /// <returns>180 degrees when the railing is on the other side, 0 otherwise.</returns>
        protected override float GetRotation()
        {
            return m_isOnOtherSide ? 180 : 0;
        }

        /// <summary>Returns the position of the railing.</summary>
        /// <returns>Position of the railing relative to its parent.</returns>
        protected override Vector3 GetPosition()
        {
            float absoluteOffset = this.Depth * m_depthRelativeFactor;
            // The position starts at the far end when the railing is turned by 180, so it still
            // covers the same stretch. The depth adds the item depth scaled by the relative
            // factor.
            return new Vector3(m_isOnOtherSide ? m_length : 0f, 0f, m_depthAbsolute + absoluteOffset);
        }

        /// <summary>Reads the key from the XML node.</summary>
        /// <param name="parentNode">XML parent node that stores data.</param>
        /// <returns>Key of this item.</returns>
        protected override string ReadKey(XMLMiniReader.XMLNode parentNode)
        {
            return parentNode.GetValue("RAILING_KEY>0>_text");
        }

        protected override string ReadTimeStamp(XMLMiniReader.XMLNode parentNode)
        {
            return parentNode.GetValue("RAILING_TS>0>_text");
        }

        /// <returns>Scaled size of this item.</returns>
        protected override UnityEngine.Vector3 ReadScaledSize(XMLMiniReader.XMLNode parentNode)
        {
            // The size comes from the asset's Width rather than from the XML.
            return UnityEngine.Vector3.zero;
        }

        /// <summary>Calculates the name for the GameObject.</summary>
        /// <param name="origName">Original name of the prefab.</param>
        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_Railing";
        }

        /// <returns>Order this item should be updated.</returns>
        protected override int GetPreparationOrder()
        {
            // Railings are prepared after openings.
            return (int)PreparationOrder.DbRailing;
        }

        protected override void PrepareSelf()
        {
            base.PrepareSelf();

            // The width is held at a minimum of one centimetre so the division below cannot blow
            // up.
            m_sectionWidth = (Width >= DbBase.OneCentimeter) ? Width : DbBase.OneCentimeter;
            // The length is rounded to the nearest whole section count, with at least one. For
            // example, a length of 5 with width 2 gives 3 sections of 1.667.
            m_numSections = Math.Max((uint)((m_length/m_sectionWidth) + 0.5f), 1);
            m_newScaledWidth = m_length / (float)m_numSections;
        }

        private bool CreatePost(GameObject asset, UnityEngine.Vector3 pos, int postNum)
        {
            Transform postTransform = new GameObject("postTransformObj_" + postNum.ToString()).transform;

            postTransform.parent = MainTransform;
            postTransform.localScale = Vector3.one;
            postTransform.localEulerAngles = Vector3.zero;
            postTransform.localPosition = pos;

            GameObject postGameObject = CloneAndAdd(asset, postTransform);

            if (postGameObject != null)
            {
                foreach (Transform childTransform in postGameObject.transform)
                {
                    // This keeps only the post part of the cloned asset, the reverse of what the
                    // sections keep.
                    if (childTransform.name == "section")
                    {
                        UnityEngine.Object.Destroy(childTransform.gameObject);
                    }
                }
                return true;
            }
            return false; 
        }
    }
}
