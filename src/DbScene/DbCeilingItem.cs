using System;
using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// Item hung from the ceiling of the zone it is in, read like a floor item. Its top touches the
    /// zone's ceiling at its position; an ELEVATION given in the placement lifts its bottom that far
    /// above the zone's floor instead, as for a floor item.
    /// </summary>
    public class DbCeilingItem : DbItemBase
    {
        private float m_rotation;
        private Vector2 m_pos;
        private float? m_elevation;
        private float m_floorHeight;
        private float m_ceilingHeight;

        public DbCeilingItem(DbLevel dbParent)
            : base(dbParent)
        {
        }

        protected new DbLevel TheParent
        {
            get { return (DbLevel)base.TheParent; }
        }

        public override bool IsFixture() { return false; }

        protected override void ExtractData(XMLMiniReader.XMLNode fromCeiling)
        {
            base.ExtractData(fromCeiling);

            var placement = fromCeiling.GetNode("PLACEMENT>0");
            var position = placement.GetNode("POSITION>0");
            // As for floor items: the server's rotation sense is reversed for the engine's Y rotation.
            m_rotation = -Convert.ToInt16(position.GetValue("ROTATION>0>_text") ?? "0");
            m_pos = new Vector2(Convert.ToSingle(position.GetValue("POINT>0>X>0>_text")) * ScaleFactor,
                                Convert.ToSingle(position.GetValue("POINT>0>Y>0>_text")) * ScaleFactor);

            string elevationStr = placement.GetValue("ELEVATION>0>_text");
            if (elevationStr != null)
                m_elevation = Convert.ToSingle(elevationStr) * ScaleFactor;

            // Until the zone is known the item hangs from the level's default ceiling.
            m_ceilingHeight = TheParent.DefaultCeilingHeight;
        }

        protected override string ReadKey(XMLMiniReader.XMLNode fromCeiling)
        {
            return fromCeiling.GetValue("ITEM_KEY>0>_text");
        }

        protected override string ReadTimeStamp(XMLMiniReader.XMLNode fromCeiling)
        {
            return fromCeiling.GetValue("ITEM_TS>0>_text");
        }

        protected override Vector3 ReadScaledSize(XMLMiniReader.XMLNode fromCeiling)
        {
            var placement = fromCeiling.GetNode("PLACEMENT>0");
            float scaledWidth = Convert.ToSingle(placement.GetValue("SCALED_WIDTH>0>_text") ?? "0") * ScaleFactor;
            float scaledDepth = Convert.ToSingle(placement.GetValue("SCALED_LENGTH>0>_text") ?? "0") * ScaleFactor;
            float scaledHeight = Convert.ToSingle(placement.GetValue("SCALED_HEIGHT>0>_text") ?? "0") * ScaleFactor;
            return new Vector3(scaledWidth, scaledHeight, scaledDepth);
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_CeilingItem";
        }

        protected override Vector3 GetScale()
        {
            return new Vector3(ScaleFactorWidth, ScaleFactorHeight, ScaleFactorDepth);
        }

        protected override float GetRotation()
        {
            return m_rotation;
        }

        protected override Vector3 GetPosition()
        {
            float y = m_elevation.HasValue ? m_floorHeight + m_elevation.Value : m_ceilingHeight - ScaledHeight;
            return new Vector3(m_pos.x, y, m_pos.y);
        }

        protected override void TransformDependentPreparations()
        {
            base.TransformDependentPreparations();

            DbZone zone = TheParent.FindZone(m_pos);
            if (zone != null)
            {
                m_floorHeight = zone.FloorHeight;
                m_ceilingHeight = zone.CeilingPlane.CalculatePointHeightOnPlane(m_pos);
                SetTransform();
            }
        }

        protected override int GetPreparationOrder()
        {
            return (int)PreparationOrder.DbCeilingItem;
        }
    }
}
