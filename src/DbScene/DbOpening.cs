using System;
using UnityEngine;

namespace DbScene
{
	/// <summary>Class to hold all data of a single opening in a wall.</summary>
    /// <remarks>offset from start of wall</remarks>
	public class DbOpening : DbWallItem
	{
        private bool m_expandWidth;
        private bool m_expandHeight;

        /// <summary>Constructor takes the wall that this single item belongs to.</summary>
        public DbOpening(DbWall dbParent) : base(dbParent) { }

        /// <returns>True when it is a fixture.</returns>
        public override bool IsFixture()
        {
            return true;
        }

        /// <inheritdoc cref="DbWall.WallItem#PunchOffset0" />
        public override float PunchOffset0
        {
            // An expanded opening is cut across the whole wall, from WallStart to WallEnd,
            // whatever its own offset.
            get { return m_expandWidth ? TheParent.WallStart : base.PunchOffset0; }
        }

        /// <inheritdoc cref="DbWall.WallItem#PunchOffset1" />
        public override float PunchOffset1
        {
            get { return m_expandWidth ? TheParent.WallEnd : base.PunchOffset1; }
        }

        /// <inheritdoc cref="DbWall.WallItem#PunchElevation1" />
        public override float PunchElevation1
        {
            // An expanded opening always reaches the maximum wall height.
            get { return m_expandHeight ? TheParent.MaxWallHeight : base.PunchElevation1; }
        }

        /// <inheritdoc cref="DbWall.WallItem#CutWalltop" />
        public override bool CutWalltop
        {
            // The top of the wall is cut when the opening reaches or passes the maximum wall
            // height, including the expanded case.
            get { return ((PunchElevation1 >= TheParent.MaxWallHeight) || m_expandHeight) ? true : false; }
        }
    
        /// <inheritdoc cref="DbWall.WallItem#CutWallends" />
        public override bool CutWallends
        {
            get { return m_expandWidth; }
        }

		/// <summary>Creates a clone and adds it to the wall class and returns whether successful.</summary>
		/// <param name="asset">GameObject that holds the 3d mesh</param>
        public override bool CreateClones(GameObject asset)
        {
            // Nothing is cloned here, yet success is reported, so the caller goes on.
            return true;
        }

        /// <summary>Extracts information from the incoming XMLNode.</summary>
        /// <param name="openingOnWall">XML node that stores the data for one opening on a wall. This info is used to create elements.</param>
        protected override void ExtractData(XMLMiniReader.XMLNode openingOnWall)
        {
            base.ExtractData(openingOnWall);

            // Only the exact text "true" turns expansion on. Values such as "True" or "1" leave it
            // off.
            m_expandWidth = (openingOnWall.GetValue("EXPAND_WIDTH>0>_text") == "true") ? true : false;
            m_expandHeight = (openingOnWall.GetValue("EXPAND_HEIGHT>0>_text") == "true") ? true : false;
        }

		/// <inheritdoc cref="DbWallItem::ReadKey" />
        protected override string ReadKey(XMLMiniReader.XMLNode openingOnWall)
        {
            return openingOnWall.GetValue("ITEM_KEY>0>_text");
        }

        /// <inheritdoc cref="DbWallItem::ReadTimeStamp" />
        protected override string ReadTimeStamp(XMLMiniReader.XMLNode openingOnWall)
        {
            return openingOnWall.GetValue("ITEM_TS>0>_text");
        }

        /// <inheritdoc cref="DbWallItem::ReadWallOffset" />
        protected override float ReadWallOffset(XMLMiniReader.XMLNode openingOnWall)
        {
            // A missing or non-numeric offset throws, because there is no fallback here, unlike
            // ScaledSize.
            return Convert.ToSingle(openingOnWall.GetValue("WALL_OFFSET>0>_text")) * DbBase.ScaleFactor; 
        }

        /// <inheritdoc cref="DbWallItem::ReadElevationStr" />
        protected override string ReadElevationStr(XMLMiniReader.XMLNode openingOnWall)
        {
            return openingOnWall.GetValue("ELEVATION>0>_text");
        }

        /// <inheritdoc cref="DbWallItem::ReadScaledSize" />
        protected override Vector3 ReadScaledSize(XMLMiniReader.XMLNode openingOnWall)
        {
            // Missing sizes count as 0. The values are converted to scene units with ScaleFactor.
            float width = Convert.ToSingle(openingOnWall.GetValue("SCALED_WIDTH>0>_text") ?? "0") * DbBase.ScaleFactor;
            float height = Convert.ToSingle(openingOnWall.GetValue("SCALED_HEIGHT>0>_text") ?? "0") * DbBase.ScaleFactor;
            return new Vector3(width, height, 0f);
        }


        /// <inheritdoc cref="DbWallItem::GetTransformName(string)" />
        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_Opening";
        }

        /// <returns>Order this item should be updated.</returns>
        protected override int GetPreparationOrder()
        {
            // Openings are prepared before railings.
            return (int)PreparationOrder.DbOpening;
        }
	}
}
