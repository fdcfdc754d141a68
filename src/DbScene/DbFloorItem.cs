/*
 * Places a free-standing item on a level floor from its PLACEMENT node, using a 2D position, a
 * rotation and an optional elevation. The world height is the explicit elevation, or else the
 * item's DefaultElevation, plus the floor height of the zone under the item plus a small random
 * offset. After the transform is first set, TransformDependentPreparations finds the zone under
 * the transformed origin and, if there is one, stores its floor height and sets the transform
 * again. Scale is the ratio of scaled size to natural size on each axis.
 */
using System;
using UnityEngine;

namespace DbScene
{
    public class DbFloorItem : DbItemBase
    {
        private float m_rotation;
        private Vector2 m_pos;
        /// <summary>
        /// When null, GetPosition uses DefaultElevation from the item info instead.
        /// </summary>
        private float? m_elevation;//Note! This is only provided in the server state if changed by the user!
        /// <summary>
        /// Stays 0 until TransformDependentPreparations finds a zone under the item.
        /// </summary>
        private float m_zoneHeight;

        // This is to avoid clipping which otherwise will occure when mixing mobile suffix shaders and pixel lit shaders
        private float m_avoidFlicker;

        public DbFloorItem(DbLevel dbParent)
            : base(dbParent)
        {
            // Random.value lies in [0,1], so the offset is at most OneMillimeter and differs per
            // item.
            m_avoidFlicker = UnityEngine.Random.value*OneMillimeter;
        }

        protected DbLevel TheParent
        {
            get
            {
                return (DbLevel)base.TheParent;
            }
        }

        public override bool IsFixture() { return false; }

        public bool IsInside(Vector2 p)
        {
            // Items with a scaled height below OneCentimeter * 5 are never hit. Otherwise the
            // footprint is width by depth, centred on m_pos and turned by m_rotation.
            if (ScaledHeight < OneCentimeter*5f)
            {
                return false;
            }
            return Utils.IsPointInsideRotatedRectangle(p, m_pos, new Vector2(ScaledWidth, ScaledDepth), m_rotation);
        }

        protected override void ExtractData(XMLMiniReader.XMLNode onFloor)
        {
            base.ExtractData(onFloor);

            // The rotation is negated on read; a missing tag gives 0, and non-integer text throws
            // in Convert.ToInt16.
            m_rotation = -Convert.ToInt16(onFloor.GetValue("PLACEMENT>0>POSITION>0>ROTATION>0>_text") ?? "0");

            var placement = onFloor.GetNode("PLACEMENT>0");
            var position = placement.GetNode("POSITION>0");
            // The XML X and Y become the scene x and z in GetPosition.
            var newX = Convert.ToSingle(position.GetValue("POINT>0>X>0>_text")) * ScaleFactor;
            var newY = Convert.ToSingle(position.GetValue("POINT>0>Y>0>_text")) * ScaleFactor;
            m_pos = new Vector2(newX, newY);

            string elevationStr = placement.GetValue("ELEVATION>0>_text");
            if (elevationStr != null)
            {
                m_elevation = Convert.ToSingle(elevationStr) * ScaleFactor;
            }
        }

        protected override string ReadKey(XMLMiniReader.XMLNode onFloor)
        {
            return onFloor.GetValue("ITEM_KEY>0>_text");
        }

        protected override string ReadTimeStamp(XMLMiniReader.XMLNode onFloor)
        {
            return onFloor.GetValue("ITEM_TS>0>_text");
        }

        protected override Vector3 ReadScaledSize(XMLMiniReader.XMLNode onFloor)
        {
            var placement = onFloor.GetNode("PLACEMENT>0");
            float scaledWidth = Convert.ToSingle(placement.GetValue("SCALED_WIDTH>0>_text") ?? "0") * ScaleFactor;
            float scaledDepth = Convert.ToSingle(placement.GetValue("SCALED_LENGTH>0>_text") ?? "0") * ScaleFactor;
            float scaledHeight = Convert.ToSingle(placement.GetValue("SCALED_HEIGHT>0>_text") ?? "0") * ScaleFactor;
            return new Vector3(scaledWidth, scaledHeight, scaledDepth);
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_FloorItem";
        }

        protected override Vector3 GetScale()
        {
            // Example: Width 0.8 and ScaledWidth 1.2 give 1.5. A zero on either side gives 1, and
            // since ScaledWidth falls back to Width, an unset scaled size also gives 1.
            float scaleFactorWidth = (ScaledWidth == 0.0f || Width == 0.0f) ? 1.0f : ScaledWidth / Width;
            float scaleFactorDepth = (ScaledDepth == 0.0f || Depth == 0.0f) ? 1.0f : ScaledDepth / Depth;
            float scaleFactorHeight = (ScaledHeight == 0.0f || Height == 0.0f) ? 1.0f : ScaledHeight / Height;
            return new Vector3(scaleFactorWidth, scaleFactorHeight, scaleFactorDepth);
        }

        protected override float GetRotation()
        {
            return m_rotation;
        }

        protected override Vector3 GetPosition()
        {
            // Example: no elevation tag, DefaultElevation 0.4 and zone floor 0.2 put y at 0.6 plus
            // the flicker offset; position X and Y map to x and z.
            return new Vector3(m_pos.x, (m_elevation ?? DefaultElevation) + m_zoneHeight + m_avoidFlicker, m_pos.y);
        }

        protected override void TransformDependentPreparations()
        {
            base.TransformDependentPreparations();

            // The world-space origin of the item, with y and z swapped, gives the floor-plane
            // point used for the zone lookup.
            Vector2 pos = Utils.SwapYZ(MainTransform.TransformPoint(Vector3.zero));
            DbZone zone = TheParent.FindZone(pos);

            if (zone != null)
            {
                m_zoneHeight = zone.FloorHeight;
                // SetTransform runs again only when a zone is found, so the zone height is applied
                // on this second pass.
                SetTransform();
            }
        }

        protected override int GetPreparationOrder() { return (int)PreparationOrder.DbFloorItem; }
    }
}
