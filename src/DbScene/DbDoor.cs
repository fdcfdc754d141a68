/*
 * Builds a door placed on a wall. It reads key, timestamp, offset, elevation, side, hinge, scaled
 * size, opening angle and an optional railing from the door XML node. GetScale splits the base
 * scale into per-axis signs, which it returns for the main transform, and magnitudes, which it
 * keeps in m_absoluteScale. CreateClones then applies the magnitudes through extra transforms, so
 * any mirroring comes from the parent and the door meshes themselves are not flipped. Children
 * named "door" and "door2" are rotated open by opposite angles, and every other child is only
 * scaled. m_absoluteScale is set only in GetScale and stays zero until then.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DbScene
{
    public class DbDoor : DbWallItem
    {
        /// <summary>
        /// Degrees, parsed as Int16 from OPENING_ANGLE; a missing tag gives 0, so the door panels
        /// stay unrotated.
        /// </summary>
        private float m_openingAngle;
        private Vector3 m_absoluteScale;
        private DbRailing m_railing;

        public DbDoor (DbWall dbParent) : base(dbParent)
        {
            m_railing = null;
            AddMeshCollider = false;
        }

        public override bool IsFixture() { return true; }

        public override bool CreateClones(GameObject asset)
        {
            // Null when the asset or MainTransform is missing or instantiation fails, and the door
            // then reports failure.
            GameObject cloneParent = CloneAndAdd(asset, MainTransform);
            if (cloneParent == null) return false;
            // Check direct children
            List<Transform> doorChildren = new List<Transform>();
            // The children are copied first because the loop below reparents them, which would
            // change the collection being enumerated.
            foreach (Transform child in cloneParent.transform)
            {
                doorChildren.Add(child);
            }

            // I realize the special handing of door below is not so nice,
            // but this is subject to future change if we decide on some way
            // to define in the product files how to open doors of product.
            if (doorChildren.Count > 0)
            {
                // Create intermediate transform for all children except door. Flipping
                // direction is problematic because it also flips mesh
                Transform transObj = new GameObject("transObj_otherChildrenScale_" + Key).transform;
                transObj.localScale = m_absoluteScale;
                ApplyTransformKeepLocal(transObj, cloneParent.transform);

                foreach (Transform child in doorChildren)
                {

                    // Exact, case-sensitive name match; "door2" gets the negated angle so a second
                    // panel swings the other way, and any other name is only scaled.
                    if (child.name == "door")
                    {
                        // First door in file. Flip using transformation 
                        OpenDoor(child, "door", m_openingAngle);
                    }
                    else if (child.name == "door2")
                    {
                        // Second door in file
                        OpenDoor(child, "door2", -m_openingAngle);
                    }
                    else
                    {
                        // Apply scale to others
                        ApplyTransformKeepLocal(child, transObj);

                    }
                }
            }
            return true;
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_Door";
        }
                 
        protected override int GetPreparationOrder() { return (int)PreparationOrder.DbDoor; }

        /// <summary>
        /// Door elevation comes from the highest adjacent zone and is set before the parent wall
        /// prepares.
        /// </summary>
        protected override void PrepareBeforeParent()
        {
            SetElevationFromHighestZone();
        }

        protected override void PrepareSelf()
        {
            base.PrepareSelf();

            if (m_railing != null)
            {
                // The railing spans the scaled door width, with posts at both ends on the default
                // side, and is given the parent wall's thickness.
                m_railing.SetParams(ScaledWidth, true, true, false, TheParent.Thickness, 0.5f);
            }
        }

        protected override Vector3 GetScale()
        {
            var newScale = base.GetScale();
            // Example: a base scale of (-1.2, 1, 0.8) keeps (1.2, 1, 0.8) here and returns (-1, 1,
            // 1); Mathf.Sign returns 1 for 0, so a zero axis becomes 1.
            m_absoluteScale = new Vector3(Mathf.Abs(newScale.x), Mathf.Abs(newScale.y), Mathf.Abs(newScale.z));
          
            return new Vector3(Mathf.Sign(newScale.x), Mathf.Sign(newScale.y), Mathf.Sign(newScale.z));
        }
        
        protected override void ExtractData(XMLMiniReader.XMLNode doorOnWall)
        {
            base.ExtractData(doorOnWall);
            // Non-integer text such as "45.5", or a value outside the Int16 range, makes
            // Convert.ToInt16 throw.
            m_openingAngle = Convert.ToInt16(doorOnWall.GetValue("OPENING_ANGLE>0>_text") ?? "0");           
            CreateRailings(doorOnWall);
        }

        protected override string ReadKey(XMLMiniReader.XMLNode doorOnWall)
        {
            return doorOnWall.GetValue("ITEM_KEY>0>_text");
        }

        protected override string ReadTimeStamp(XMLMiniReader.XMLNode doorOnWall)
        {
            return doorOnWall.GetValue("ITEM_TS>0>_text");
        }

        protected override float ReadWallOffset(XMLMiniReader.XMLNode doorOnWall)
        {
            // WALL_OFFSET has no default; Convert.ToSingle on a missing tag gives 0.
            return Convert.ToSingle(doorOnWall.GetValue("WALL_OFFSET>0>_text")) * ScaleFactor;
        }

        protected override string ReadElevationStr(XMLMiniReader.XMLNode doorOnWall)
        {
            return doorOnWall.GetValue("ELEVATION>0>_text");
        }

        protected override bool ReadIsOnOtherSide(XMLMiniReader.XMLNode doorOnWall)
        {
            // Only the exact text "left" puts the door on the other side of the wall.
            return (doorOnWall.GetValue("WHICH_SIDE>0>_text") == "left");
        }

        protected override bool ReadIsFlipped(XMLMiniReader.XMLNode doorOnWall)
        {
            // A hinge of "right" marks the door as flipped; any other value, or none, does not.
            return (doorOnWall.GetValue("HINGE>0>_text") == "right");
        }

        protected override Vector3 ReadScaledSize(XMLMiniReader.XMLNode doorOnWall)
        {
            // Missing sizes read as 0, and the ScaledWidth and ScaledHeight getters then fall back
            // to the natural item size.
            float scaledWidth = Convert.ToSingle(doorOnWall.GetValue("SCALED_WIDTH>0>_text") ?? "0") * ScaleFactor;
            float scaledHeight = Convert.ToSingle(doorOnWall.GetValue("SCALED_HEIGHT>0>_text") ?? "0") * ScaleFactor;
            return new Vector3(scaledWidth, scaledHeight, 0.0f);
        }

        private void CreateRailings(XMLMiniReader.XMLNode doorOnWall)
        {
            // Without RAILING_KEY no railing is made. An ArgumentException from the railing is
            // logged, and the door is still built.
            if (doorOnWall.GetValue("RAILING_KEY>0>_text") == null) return;

            try
            {
                m_railing = new DbRailing(this);
                m_railing.Init(doorOnWall);
                AddChild(m_railing);
            }
            catch (ArgumentException ex)
            {
                LogUtil.Error("Failed to create railing. Exception: " + ex);
            }
        }

        /// <summary>
        /// Makes a pivot at the child's old position, scaled by the magnitudes, rotated about y and
        /// carrying the magnitude scale. It then zeroes the child's position and hangs the child
        /// under the pivot, so the panel turns about its own origin. Example: a child at (0.4,0,0),
        /// magnitudes (2,1,1) and an angle of 90 give a pivot at (0.8,0,0) with a yaw of 90.
        /// </summary>
        private void OpenDoor(Transform child, string name, float openingAngle)
        {
            Transform transObj = new GameObject("transObj_openAndScale_" + name + "_" + Key).transform;
            transObj.transform.Rotate(0, openingAngle, 0);
            transObj.localScale = m_absoluteScale;
            transObj.localPosition = Vector3.Scale(child.localPosition, m_absoluteScale);
            child.localPosition = Vector3.zero;
            ApplyTransformKeepLocal(transObj, child.parent);
            ApplyTransformKeepLocal(child, transObj);
        }
    }
}
