/*
 * Window kind of wall item. It reads its key, timestamp, offset, side, elevation and scaled size
 * from fixed XML child paths and multiplies lengths by ScaleFactor. Its depth scale follows the
 * parent wall's thickness, so the model stretches to fit thicker or thinner walls.
 */
using System;
using UnityEngine;
using XMLMiniReader;

namespace DbScene
{
    public class DbWindow : DbWallItem
    {
        public DbWindow(DbWall dbParent)
            : base(dbParent)
        {
        }

        public override bool IsFixture()
        {
            return true;
        }

        protected override string ReadKey(XMLNode windowOnWall)
        {
            return windowOnWall.GetValue("ITEM_KEY>0>_text");
        }

        protected override string ReadTimeStamp(XMLNode windowOnWall)
        {
            return windowOnWall.GetValue("ITEM_TS>0>_text");
        }

        protected override float ReadWallOffset(XMLNode windowOnWall)
        {
            return Convert.ToSingle(windowOnWall.GetValue("WALL_OFFSET>0>_text"))*ScaleFactor;
        }

        protected override bool ReadIsOnOtherSide(XMLNode windowOnWall)
        {
            // Only the exact text "right" puts the window on the other side, and any other or
            // missing value keeps the default side.
            return windowOnWall.GetValue("WHICH_SIDE>0>_text") == "right";
        }

        protected override string ReadElevationStr(XMLNode windowOnWall)
        {
            return windowOnWall.GetValue("ELEVATION>0>_text");
        }

        protected override Vector3 ReadScaledSize(XMLNode windowOnWall)
        {
            // A missing size tag is read as "0", so width or height become 0 instead of throwing,
            // and depth is always 0.
            var width = Convert.ToSingle(windowOnWall.GetValue("SCALED_WIDTH>0>_text") ?? "0")*ScaleFactor;
            var height = Convert.ToSingle(windowOnWall.GetValue("SCALED_HEIGHT>0>_text") ?? "0")*ScaleFactor;
            return new Vector3(width, height, 0);
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_Window";
        }

        protected override int GetPreparationOrder()
        {
            return (int)PreparationOrder.DbWindow;
        }

        protected override Vector3 GetScale()
        {
            var scale = base.GetScale();
            // For example, a wall twice DefaultThickness gives a depth scale of 2.
            // GetTransformScale is not overridden, so TransformPoint still uses a depth of 1.
            scale.z = TheParent.Thickness/DbWall.DefaultThickness;

            return scale;
        }
    }
}
