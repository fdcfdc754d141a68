using UnityEngine;
namespace DbScene
{
    public enum ColorType
    {
        Custom = 0,
        Wall = 1,
        OuterWall = 2,
        Floor = 3,
        Ceiling = 4,
        Strip = 5,
        Ends = 6,
        WallTop = 7,
        InsideHole = 8,
        OrthoItemSurface = 9,
        OrthoWallSurface = 10,
        Measure = 11,
        Missing = 12
    }
    // Order in which Levels are prepared/loaded
    public enum PreparationOrder
    {   // Level
        DbLevel = 1,
        // All things that can be directly on Level
        DbCeiling, DbStairs, DbZone, DbDivider, DbWall, DbWindow, DbDoor, DbOpening, DbRailing, DbFloorItem, DbCeilingItem
    }
    internal enum WallVertexType
    {
        /// <summary>
        /// Zero means no vertex type has been set.
        /// </summary>
        ___ = 0,
        // When implementing this, using capital to indicate that a surface is not mesh
        // "y" and "Y" are flipped depending on intersection is at wall start or end
        xzy = 1,
        xzY = 2,
        xZy = 3,
        xZY = 4,
        Xzy = 5,
        XzY = 6,
        XZy = 7,
        XZY = 8,
        x_y = 9,  // underground meeting wall, this wall is lowest wall 
        x_Y = 10,  // underground meeting wall, other wall is lowest wall 
        X_y = 11,
        X_Y = 12
    }
    public enum WhichEnd { End1 = 0, End2 = 1 };
    public enum WhichSide { Left = 0, Right = 1 };
    internal enum CubeFaceType
    {
        Right = 0, Left = 1, Bottom = 2, Top = 3,
        BackRight = 4, BackLeft = 5, FrontRight = 6, FrontLeft = 7,
        BottomRight = 8, BottomLeft = 9,
        TopRight = 10, TopLeft = 11
    };
}
