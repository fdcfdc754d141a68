/*
 * Builds one floor level of a scene from level nodes. It reads the level details, the camera, the
 * points, dividers, walls, stairs and zones, and the furnishings, and turns them into child
 * objects. It then joins wall ends and line sides at shared points. ExtractData fills the point,
 * line, zone and item collections. PrepareSelf later walks those same collections to link sides
 * around each point, group sides into side units and set wall elevations, so it only has work to
 * do once extraction has populated them. Bounds come from child renderers and are cached on first
 * use; MoveCameraIfNecessary uses them to shift a blocked camera to a nearby free grid position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DbScene
{
    public class DbLevel : DbBase, IDisposable
    {
        private XMLMiniReader.XMLNode m_profileNode;
        private XMLMiniReader.XMLNode m_ceilingNode;
        /// <summary>
        /// Null means no cut. ExtractData clears it when it lies above every point height;
        /// otherwise the same value goes to each wall, and its presence stops zones from getting a
        /// ceiling.
        /// </summary>
        private float? m_cutHeight;
        /// <summary>
        /// Cached result of GetBounds. Once m_hasCalculatedBounds is set it is never reset, so
        /// children added after the first call do not change the bounds.
        /// </summary>
        private Bounds m_bounds;
        private bool m_hasCalculatedBounds;
        /// <summary>
        /// Kept points by ID; a point whose coordinates match an already kept point is not stored
        /// here.
        /// </summary>
        private Dictionary<UInt64, DbPoint> m_dbPoints = new Dictionary<UInt64, DbPoint>();
        /// <summary>
        /// Maps each discarded duplicate point ID to the ID of the kept point at the same
        /// coordinates, so GetDbPoint can still resolve references to it.
        /// </summary>
        private Dictionary<UInt64, UInt64> m_duplicatePoints = new Dictionary<UInt64, UInt64>();
        /// <summary>
        /// Dividers and walls share this dictionary keyed by their Id; a later line with an equal
        /// Id replaces the earlier entry here.
        /// </summary>
        private Dictionary<UInt64, DbLineBase> m_dbLines = new Dictionary<UInt64, DbLineBase>();
        private Dictionary<UInt64, DbZone> m_dbZones = new Dictionary<UInt64, DbZone>();
        private List<DbStairs> m_dbStairs = new List<DbStairs>();
        private List<DbFloorItem> m_dbFloorItems = new List<DbFloorItem>();
        private List<DbCeilingItem> m_dbCeilingItems = new List<DbCeilingItem>();
        /// <summary>
        /// Side units with positive floor area; units with zero or negative area go to
        /// m_outsideSideUnits.
        /// </summary>
        private Set<SideUnit> m_insideSideUnits = new Set<SideUnit>();
        private Set<SideUnit> m_outsideSideUnits = new Set<SideUnit>();
        /// <summary>
        /// Starting at the infinities lets the first point set both extremes; with no points
        /// created they stay infinite, and then no cut height is ever dropped.
        /// </summary>
        private float m_lowestPointHeight = float.PositiveInfinity;
        private float m_highestPointHeight = float.NegativeInfinity;

        public DbLevel(Transform parentTransform, float? cutHeight, XMLMiniReader.XMLNode profileNode, XMLMiniReader.XMLNode ceilingNode)
            : base(parentTransform)
        {
            ExteriorWallMaterial = null;
            KitchenTopMaterial = null;
            KitchenFrontMaterial = null;
            m_cutHeight = cutHeight;
            m_profileNode = profileNode;
            m_ceilingNode = ceilingNode;
            HasCurrentCamera = false;
        }

        /// <summary>
        /// Scaled value of the level's HEIGHT, or 0 when absent. CreatePoints uses it for points
        /// without their own height, so ExtractLevelDetails must run before CreatePoints.
        /// </summary>
        public float DefaultCeilingHeight { get; private set; }

        public float LowestPointHeight
        {
            get
            {
                return m_lowestPointHeight;
            }
        }

        public float HighestPointHeight
        {
            get
            {
                return m_highestPointHeight;
            }
        }

        public List<DbStairs> Stairs
        {
            get
            {
                return m_dbStairs;
            }
        }

        public MaterialUsageBase ExteriorWallMaterial { get; private set; }
        public MaterialUsageBase KitchenTopMaterial { get; private set; }
        public MaterialUsageBase KitchenFrontMaterial { get; private set; }
        public bool FloorStrip { get; private set; }
        public bool CeilingStrip { get; private set; }
        public bool HasCurrentCamera { get; private set; }
        public Vector2 CameraPosition { get; private set; }
        public float CameraElevation { get; private set; }
        /// <summary>
        /// Degrees, converted from the file value as (360 - value) % 360; for example 90 becomes
        /// 270 and 0 stays 0.
        /// </summary>
        public Int16 CameraRotation { get; private set; }
        public Int16 CameraPitch { get; private set; }
        public Int16 CameraFovH { get; private set; }

        public int NumPoints
        {
            get { return m_dbPoints.Count; }
        }

        public int NumItems
        {
            // A stairs entry with direction "both" yields two DbStairs objects and so counts twice
            // here.
            get { return m_dbStairs.Count + m_dbFloorItems.Count + m_dbCeilingItems.Count; }
        }

        /// <summary>
        /// Drops the XML node and material references and forces a garbage collection; the point,
        /// line, zone and item collections are left as they are.
        /// </summary>
        public void Dispose()
        {
            m_profileNode = null;
            m_ceilingNode = null;
            ExteriorWallMaterial = null;
            KitchenTopMaterial = null;
            KitchenFrontMaterial = null;
            
            GC.Collect();
        }

        /// <summary>
        /// The camera height is the floor height of the first zone that contains the camera
        /// position, or 0 when no zone does. The 2D position's y becomes the world z.
        /// </summary>
        public CreatedLevel GetCreatedLevel()
        {
            var bounds = GetBounds();
            var pos = CameraPosition;
            var dbZone = FindZone(pos);
            var floorHeight = dbZone != null ? dbZone.FloorHeight : 0f;
            var cameraPos = new Vector3(pos.x, floorHeight, pos.y);
            return new CreatedLevel(MainTransform, bounds, CameraPosition, CameraRotation, cameraPos);
        }

        /// <summary>
        /// Resolves an ID in two steps: first the kept points, then the duplicate map redirected to
        /// its kept point. Unknown IDs throw ArgumentException.
        /// </summary>
        public DbPoint GetDbPoint(UInt64 pointId)
        {
            if (m_dbPoints.ContainsKey(pointId))
                return m_dbPoints[pointId];

            if (!m_duplicatePoints.ContainsKey(pointId))
                throw new ArgumentException("Point with ID = " + pointId + " does not exist");

            var goodPointId = m_duplicatePoints[pointId];

            // The duplicate map should only ever name kept IDs; a miss here means the two
            // dictionaries disagree.
            if (!m_dbPoints.ContainsKey(goodPointId))
                throw new ArgumentException("Internal error: Duplicate point " + pointId + " referring to invalid ID " + goodPointId);

            LogUtil.Warning("Tried to use duplicate point with ID '" + pointId + "', using point with ID '" + goodPointId + "' instead.");
            return m_dbPoints[goodPointId];
        }

        /// <summary>
        /// Linear scan that returns the first zone in dictionary enumeration order whose Contains
        /// accepts p, or null.
        /// </summary>
        public DbZone FindZone(Vector2 p)
        {
            foreach (var zone in m_dbZones.Values)
            {
                if (zone.Contains(p))
                    return zone;
            }

            return null;
        }

        /// <summary>
        /// Computed once from all renderers under MainTransform and then cached. A renderer with
        /// any bounds extent above 100 units is ignored. The first accepted renderer seeds the box
        /// and the rest are encapsulated. If none is accepted, a unit cube at the origin is used.
        /// </summary>
        public Bounds GetBounds()
        {
            if (!m_hasCalculatedBounds)
            {
                Component[] components = MainTransform.GetComponentsInChildren(typeof(Renderer));
                foreach (Component component in components)
                {
                    Renderer renderer = (Renderer)component;
                    if (renderer.bounds.size.x > 100 || renderer.bounds.size.y > 100 || renderer.bounds.size.z > 100)
                        continue;   // Skip renderers/items that are of unreasonable size

                    if (!m_hasCalculatedBounds)
                    {
                        m_bounds = new Bounds(renderer.bounds.center, renderer.bounds.size);
                        m_hasCalculatedBounds = true;
                    }
                    else
                    {
                        m_bounds.Encapsulate(renderer.bounds);
                    }
                }

                if (!m_hasCalculatedBounds)
                {
                    m_bounds = new Bounds(Vector3.zero, Vector3.one);
                    m_hasCalculatedBounds = true;
                }
            }

            return m_bounds;
        }

        /// <summary>
        /// Only floor items, stairs and lines count as obstacles; ceiling items and zones are not
        /// checked.
        /// </summary>
        private bool InsideObstacle(Vector2 p)
        {
            foreach (var item in m_dbFloorItems)
            {
                if (item.IsInside(p))
                    return true;
            }

            foreach (var stairs in m_dbStairs)
            {
                if (stairs.IsInside(p))
                    return true;
            }

            foreach (var line in m_dbLines.Values)
            {
                if (line.IsInside(p))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the camera if it lies inside the bounds (with no upper height limit), inside some
        /// zone, and neither it nor the four probes at minDistance left, right, up and down hit an
        /// obstacle. Otherwise it lays a grid with minDistance spacing over the bounds' x and z. It
        /// tries grid points nearest the centre first and takes the first one whose 7 by 7
        /// neighbourhood (nHalf = 3) is free of obstacles. A chosen point is not checked against
        /// zones. If no point qualifies, the camera goes to the bounds centre.
        /// </summary>
        public void MoveCameraIfNecessary()
        {
            float minDistance = OneCentimeter * 10f;
            int nHalf = 3;

            var bounds = GetBounds();
            // Bounds is a struct, so this widens only the local copy and leaves the cached
            // m_bounds unchanged.
            bounds.max = new Vector3(bounds.max.x, float.PositiveInfinity, bounds.max.z);   // Allow ceiling items up to very high
            bool insideBounds  = bounds.Contains(new Vector3(CameraPosition.x, CameraElevation, CameraPosition.y));
            bool insideZone = FindZone(CameraPosition) != null;

            if (insideBounds && insideZone && !InsideObstacle(CameraPosition) &&
                !InsideObstacle(CameraPosition + Vector2.right * minDistance) &&
                !InsideObstacle(CameraPosition - Vector2.right * minDistance) &&
                !InsideObstacle(CameraPosition + Vector2.up * minDistance) &&
                !InsideObstacle(CameraPosition - Vector2.up * minDistance))
            {
                return;
            }

            // Example: size.x = 1.05 with minDistance 0.1 gives nX = 10, and ox = min.x + (1.05 -
            // 0.9) / 2 = min.x + 0.075. The ten columns then run from min.x + 0.075 to min.x +
            // 0.975, centred in the bounds.
            int nX = (int)(bounds.size.x / minDistance);
            int nY = (int)(bounds.size.z / minDistance);
            // Bounds narrower than one grid step in x or z give no grid, and the camera is left
            // where it is.
            if (nX < 1 || nY < 1)
                return;

            int cx = nX / 2;
            int cy = nY / 2;
            float ox = bounds.min.x + (bounds.size.x - (nX - 1) * minDistance) / 2f;
            float oy = bounds.min.z + (bounds.size.z - (nY - 1) * minDistance) / 2f;
            var list = new List<GridPoint>(nX * nY);
            var map = new GridPoint[nX, nY];
            // Obstacle tests go through this delegate and are cached per GridPoint, so each grid
            // point is tested at most once even though neighbourhoods overlap.
            var isInsideFunc = new GridPoint.IsInsideDelegate(InsideObstacle);
            for (int iy = 0; iy < nY; ++iy)
            {
                for (int ix = 0; ix < nX; ++ix)
                {
                    var gp = new GridPoint(ix, iy, cx, cy, ox, oy, minDistance, isInsideFunc);
                    list.Add(gp);
                    map[ix, iy] = gp;
                }
            }

            // Orders by squared cell distance from the centre cell; List.Sort is not stable, so
            // points at equal distance may come in any order.
            list.Sort(GridPoint.CompareSquareDistance);

            foreach (var gp in list)
            {
                bool neighbourIsInside = false;
                // The neighbourhood is clipped at the grid edges, so border points check fewer
                // neighbours. Both loops stop at the first obstacle found.
                for (int y = Mathf.Max(gp.Iy - nHalf, 0); !neighbourIsInside && y <= Mathf.Min(gp.Iy + nHalf, nY - 1); ++y)
                {
                    for (int x = Mathf.Max(gp.Ix - nHalf, 0); !neighbourIsInside && x <= Mathf.Min(gp.Ix + nHalf, nX - 1); ++x)
                    {
                        if (map[x, y].IsInside())
                            neighbourIsInside = true;
                    }
                }
                if (!neighbourIsInside)
                {
                    CameraPosition = gp.Position;
                    LogUtil.Info("MoveCameraIfNecessary(): DONE and moved");
                    return;
                }
            }

            // Reached when every grid point has an obstacle somewhere in its neighbourhood.
            CameraPosition = new Vector2(bounds.center.x, bounds.center.z);
            LogUtil.Info("MoveCameraIfNecessary(): DONE and moved to center");
        }

        /// <summary>
        /// Order matters here. Level details come first because they set DefaultCeilingHeight for
        /// the points. Points must exist before the cut-height check and before the lines that
        /// refer to them. Lines must be in m_dbLines before CreateZones looks up each zone's line
        /// by ID. Furnishing is read last.
        /// </summary>
        protected override void ExtractData(XMLMiniReader.XMLNode levelDetails)
        {
            base.ExtractData(levelDetails);
            ExtractLevelDetails(levelDetails);

            // Without a camera node, the camera properties keep their defaults and
            // HasCurrentCamera stays false.
            var currentCamera = levelDetails.GetNode("CURRENT_CAMERA>0");
            if (currentCamera != null)
                ExtractCurrentCamera(currentCamera);

            var geometry = levelDetails.GetNode("GEOMETRY>0");
            if (geometry != null)
            {
                CreatePoints(geometry);
                // The cut height is dropped when it is above the highest point height. This must
                // run after CreatePoints has set that height and before walls and zones read
                // m_cutHeight.
                if (m_cutHeight != null && m_cutHeight.Value > m_highestPointHeight)
                    m_cutHeight = null;    // Don't apply cut height unless it will have effect anywhere on the level.
                CreateDividers(geometry);
                CreateWalls(geometry);
                CreateStairs(geometry);
                CreateZones(geometry);
            }
            else
                LogUtil.Debug("Has no geometry");

            var furnishing = levelDetails.GetNode("FURNISHING>0");
            if (furnishing != null)
            {
                CreateFloorItems(furnishing);
                CreateCeilingItems(furnishing);
            }
            else
                LogUtil.Debug("Has no furnishing");
        }

        protected override int GetPreparationOrder()
        {
            return (int)PreparationOrder.DbLevel;
        }

        /// <summary>
        /// ConnectSides runs first because SetLineElevations later re-shows some wall ends that
        /// ConnectSides hid. SetLineElevations runs after PrepareSideUnits has connected the zones
        /// with side units.
        /// </summary>
        protected override void PrepareSelf()
        {
            base.PrepareSelf();

            ConnectSides();
            PrepareSideUnits();
            SetLineElevations();
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_Level";
        }

        private void ExtractLevelDetails(XMLMiniReader.XMLNode levelDetails)
        {
            // A missing HEIGHT parses as "0", giving a default ceiling height of 0.
            DefaultCeilingHeight = Convert.ToSingle(levelDetails.GetValue("HEIGHT>0>_text") ?? "0") * ScaleFactor;

            // Each material is taken from the level node first and falls back to the profile node.
            // The kitchen fallbacks use the prefixes KITCHEN_TOP_ and KITCHEN_FRONT_, spelled
            // differently from the level-node prefixes.
            ExteriorWallMaterial = Utils.CreateMaterialOrColor(levelDetails, "EXTERIOR_WALL_", MaterialUsageBase.SELF_ILLUM_WALL);
            if (ExteriorWallMaterial == null)
                ExteriorWallMaterial = DbMaterialUsage.CreateMaterial(m_profileNode, "EXTERIOR_WALL_", MaterialUsageBase.SELF_ILLUM_WALL);

            KitchenTopMaterial = Utils.CreateMaterialOrColor(levelDetails, "KITCHENTOP_", 0);
            if (KitchenTopMaterial == null)
                KitchenTopMaterial = DbMaterialUsage.CreateMaterial(m_profileNode, "KITCHEN_TOP_", 0);

            KitchenFrontMaterial = Utils.CreateMaterialOrColor(levelDetails, "KITCHENFRONT_", 0);
            if (KitchenFrontMaterial == null)
                KitchenFrontMaterial = DbMaterialUsage.CreateMaterial(m_profileNode, "KITCHEN_FRONT_", 0);

            // Both flags are always false here; CreateZones copies them onto every zone.
            FloorStrip = false;
            CeilingStrip = false;

            // The kitchen materials are registered with the shared product loader before
            // CreateFloorItems and CreateCeilingItems run in ExtractData.
            if (DbItemBase.DbProductLoaderInstance != null)
            {
                DbItemBase.DbProductLoaderInstance.AddItemPartMaterial("kitchen_top", KitchenTopMaterial);
                DbItemBase.DbProductLoaderInstance.AddItemPartMaterial("kitchen_front", KitchenFrontMaterial);
            }
        }
        
        /// <summary>
        /// Reads the camera from CAMERA_SETTING and its POSITION child. Position and elevation are
        /// scaled by ScaleFactor; pitch and field of view are kept as read. Missing rotation,
        /// elevation, pitch or field of view default to 0.
        /// </summary>
        private void ExtractCurrentCamera(XMLMiniReader.XMLNode currentCamera)
        {
            var cameraSetting = currentCamera.GetNode("CAMERA_SETTING>0");
            var position = cameraSetting.GetNode("POSITION>0");
            float x = Convert.ToSingle(position.GetValue("POINT>0>X>0>_text")) * ScaleFactor;
            float y = Convert.ToSingle(position.GetValue("POINT>0>Y>0>_text")) * ScaleFactor;
            CameraPosition = new Vector2(x, y);
            CameraRotation = (Int16)((360 - Convert.ToInt16(position.GetValue("ROTATION>0>_text") ?? "0")) % 360);
            CameraElevation = Convert.ToSingle(cameraSetting.GetValue("ELEVATION>0>_text") ?? "0") * ScaleFactor;
            CameraPitch = Convert.ToInt16(cameraSetting.GetValue("PITCH>0>_text") ?? "0");
            CameraFovH = Convert.ToInt16(cameraSetting.GetValue("FIELD_OF_VIEW>0>_text") ?? "0");
            HasCurrentCamera = true;
        }

        /// <summary>
        /// Each new point is compared with every kept point using Unity's Vector2 equality, which
        /// treats vectors a tiny distance apart as equal. A match records the new ID as a duplicate
        /// of the kept one. Only kept points take part in the lowest and highest height.
        /// </summary>
        private void CreatePoints(XMLMiniReader.XMLNode geometry)
        {
            var floorPoints = geometry.GetNodeList("FLOOR_POINT");
            if (floorPoints == null)
                return;

            foreach (var fp in floorPoints)
            {
                UInt64 id = Convert.ToUInt64(fp.GetValue("POINT_ID>0>_text"));
                var pos = new Vector2(Convert.ToSingle(fp.GetValue("POINT>0>X>0>_text")) * ScaleFactor,
                                      Convert.ToSingle(fp.GetValue("POINT>0>Y>0>_text")) * ScaleFactor);
                var valid = true;
                foreach (var kv in m_dbPoints)
                {
                    if (pos == kv.Value.Vec)
                    {
                        m_duplicatePoints[id] = kv.Key;
                        valid = false;

                        LogUtil.Warning("Point '" + id + "' has same coordinates as '" + kv.Key + "'; discarding it and adding ID to duplicate list.");
                        break;
                    }
                }

                if (valid)
                {
                    var heightStr = fp.GetValue("POINT>0>HEIGHT>0>_text");
                    // A point without its own HEIGHT takes DefaultCeilingHeight.
                    var height = heightStr != null ? Convert.ToSingle(heightStr) * ScaleFactor : DefaultCeilingHeight;
                    m_lowestPointHeight = Mathf.Min(m_lowestPointHeight, height);
                    m_highestPointHeight = Mathf.Max(m_highestPointHeight, height);
                    m_dbPoints[id] = new DbPoint(pos, height);
                }
            }
        }

        /// <summary>
        /// An ArgumentException from one divider is logged and only that divider is skipped. A
        /// divider whose Init throws is neither added as a child nor stored in m_dbLines.
        /// </summary>
        private void CreateDividers(XMLMiniReader.XMLNode geometry)
        {
            var walls = geometry.GetNodeList("DIVIDER_DATA");      // DIVIDERS == WALLS
            if (walls == null)
                return;

            foreach (var w in walls)
            {
                try
                {
                    var line = new DbDivider(this);
                    line.Init(w);
                    AddChild(line);
                    m_dbLines[line.Id] = line;
                }
                catch(ArgumentException e)
                {
                    LogUtil.Error("Failed to create wall. Exception: " + e);
                }
            }
        }

        /// <summary>
        /// Same pattern as CreateDividers. Each wall receives m_cutHeight after ExtractData may
        /// already have cleared it.
        /// </summary>
        private void CreateWalls(XMLMiniReader.XMLNode geometry)
        {
            var walls = geometry.GetNodeList("WALL_DATA");
            if (walls == null)
                return;

            foreach (var w in walls)
            {
                try
                {
                    var wall = new DbWall(this, m_cutHeight);
                    wall.Init(w);
                    AddChild(wall);
                    m_dbLines[wall.Id] = wall;
                }
                catch (ArgumentException e)
                {
                    LogUtil.Error("Failed to create wall. Exception: " + e);
                }
            }
        }

        /// <summary>
        /// For every point, the lines are taken in SortedLineList order with wrap-around, and for
        /// each pair the next line's right side is linked to the current line's left side through
        /// NextSide. A point with one line links that line's own right side to its left. Then each
        /// pair of neighbouring walls is joined by the angle from wall1 to wall2 in [0, 360).
        /// Between 135 and 225 degrees with unequal thickness the join is a butt end, above 330 it
        /// is a narrow join, and otherwise it is a mitred corner.
        /// </summary>
        private void ConnectSides()
        {
            foreach (var point in m_dbPoints.Values)
            {
                var numLines = point.SortedLineList.Count;
                for (int i = 0; i < numLines; ++i)
                {
                    var curLine = point.SortedLineList[i];
                    var nextLine = point.SortedLineList[(i + 1) % numLines];
                    var leftSide = curLine.GetRelativeSide(WhichSide.Left, point);
                    var rightSide = nextLine.GetRelativeSide(WhichSide.Right, point);
                    rightSide.NextSide = leftSide;
                }            
                        
                var wallList = point.SortedWallList;
                if (wallList.Count >= 2)
                {
                    for (int i = 0; i < wallList.Count; ++i)
                    {
                        var wall1 = wallList[i];
                        var wall2 = wallList[(i + 1) % wallList.Count];
                        var as1 = wall1.GetAngle(point);
                        var as2 = wall2.GetAngle(point);
                        // Examples: walls at 0 and 90 degrees give 90, a mitred corner; at 0 and
                        // 180 with thicknesses 0.2 and 0.1 they give 180, a butt end; at 0 and 340
                        // they give 340, a narrow join.
                        var deltaAngle = Mathf.Repeat(as2 - as1, 360f);
                        
                        if (deltaAngle > 135f && deltaAngle < 225f && wall1.Thickness != wall2.Thickness)
                            SetInnerSideWallsButtEnd(wall1, wall2, point, deltaAngle);
                        else if (deltaAngle > 330)
                            SetInnerSideWallsNarrow(wall1, wall2, point, deltaAngle);
                        else
                            SetInnerSideWalls(wall1, wall2, point, deltaAngle);
                    }
                }
            }
        }

        /// <summary>
        /// Corner offsets are in each wall's frame at the point, with x along the wall and y across
        /// it. They are where the two walls' offset faces intersect. Example: at 90 degrees (s = 1,
        /// c = 0) with half thicknesses 0.1 and 0.05, wall1 gets (0.05, 0.1) and wall2 gets (0.1,
        /// -0.05).
        /// </summary>
        private void SetInnerSideWalls(DbWall wall1, DbWall wall2, DbPoint point, float deltaAngle)
        {
            // Adjust ends of walls at a corner to align correctly for inner side (left)
            var s = Mathf.Sin(deltaAngle * Mathf.Deg2Rad);
            // Near 0 or 180 degrees the faces are almost parallel and dividing by s would blow up,
            // so no corner is moved; the end faces are still hidden below.
            if (Mathf.Abs(s) >= 0.005f)
            {
                var c = Mathf.Cos(deltaAngle * Mathf.Deg2Rad);
                var wall1Half = wall1.Thickness / 2;
                var wall2Half = wall2.Thickness / 2;
                var wall1Diff = (wall1Half * c + wall2Half) / s;  // Distance from point in wall1 direction
                var wall2Diff = (wall2Half * c + wall1Half) / s;  // Distance from point in wall2 direction
                var wall1Point = new Vector2(wall1Diff, wall1Half);
                var wall2Point = new Vector2(wall2Diff, -wall2Half);
                // Angles from 90 to 270 are always applied. Sharper angles are applied only when
                // both offsets stay within their wall's length, so a corner is never pushed past
                // the far end of a short wall.
                if ((deltaAngle >= 89.999 && deltaAngle <= 270.001) ||
                    (wall1Point.sqrMagnitude <= wall1.SquaredLength && wall2Point.sqrMagnitude <= wall2.SquaredLength))
                {
                    wall1.SetRelativeWallCorner(WhichEnd.End1, WhichSide.Left, wall1Point, point);
                    wall2.SetRelativeWallCorner(WhichEnd.End1, WhichSide.Right, wall2Point, point);
                }
            }
            wall1.SetRelativeWallEndVisible(WhichEnd.End1, WhichSide.Left, false, point);
            wall2.SetRelativeWallEndVisible(WhichEnd.End1, WhichSide.Right, false, point);
        }

        /// <summary>
        /// Where a thick and a thin wall meet almost in line, the thick wall's end on the inner
        /// side is moved to the thin wall's face and left visible as a step, while the thin wall's
        /// corner is placed and its end hidden. The y offsets are mirrored by which side each wall
        /// is on.
        /// </summary>
        private void SetInnerSideWallsButtEnd(DbWall wall1, DbWall wall2, DbPoint point, float deltaAngle)
        {
            DbWall thickWall, thinWall;
            WhichSide thickSide, thinSide;
            if (wall1.Thickness > wall2.Thickness)
            {
                thickWall = wall1;
                thickSide = WhichSide.Left;
                thinWall = wall2;
                thinSide = WhichSide.Right;
            }
            else
            {
                thinWall = wall1;
                thinSide = WhichSide.Left;
                thickWall = wall2;
                thickSide = WhichSide.Right;
            }
            
            // Adjust point of thick wall butt end
            float angleInRadians = (180 - deltaAngle) * Mathf.Deg2Rad;
            float cosAngle = Mathf.Cos(angleInRadians);
            float tanAngle = Mathf.Tan(angleInRadians);
            var distanceToWall = thinWall.Thickness / 2;
            var x = distanceToWall / cosAngle;
            float radius = distanceToWall * tanAngle;
            var butEndStartWall = new Vector2(0, (thickSide == WhichSide.Left ? 1 : -1) * x);
            var butEndEndWall = new Vector2(radius, (thinSide == WhichSide.Left ? 1 : -1) * distanceToWall);

            thickWall.SetRelativeWallEnd(WhichEnd.End1, thickSide, butEndStartWall, point);
            thickWall.SetRelativeWallEndVisible(WhichEnd.End1, thickSide, true, point);
            thinWall.SetRelativeWallCorner(WhichEnd.End1, thinSide, butEndEndWall, point);
            thinWall.SetRelativeWallEndVisible(WhichEnd.End1, thinSide, false, point);
        }

        /// <summary>
        /// Used above 330 degrees. 180 - deltaAngle / 2 is then below 15 degrees, and barb is its
        /// tangent. For example 340 gives tan(10°) ≈ 0.176, so each corner sits at (0.176, ±1)
        /// times that wall's half thickness. Both end faces stay visible.
        /// </summary>
        private void SetInnerSideWallsNarrow(DbWall wall1, DbWall wall2, DbPoint point, float deltaAngle)
        {
            float barb = Mathf.Tan((180 - deltaAngle / 2) * Mathf.Deg2Rad);
            var narrowWall1 = new Vector2(barb, 1) * (wall1.Thickness / 2);
            var narrowWall2 = new Vector2(barb, -1) * (wall2.Thickness / 2);

            wall1.SetRelativeWallCorner(WhichEnd.End1, WhichSide.Left, narrowWall1, point);
            wall1.SetRelativeWallEndVisible(WhichEnd.End1, WhichSide.Left, true, point);
            wall2.SetRelativeWallCorner(WhichEnd.End1, WhichSide.Right, narrowWall2, point);
            wall2.SetRelativeWallEndVisible(WhichEnd.End1, WhichSide.Right, true, point);
        }
        
        /// <summary>
        /// Creates a side unit for each line side that has none yet and sorts it by floor area.
        /// Each outside unit is then attached to the smallest-area inside unit that contains it; an
        /// outside unit contained by no inside unit stays unattached. Zones connect to side units
        /// last, once all units exist.
        /// </summary>
        private void PrepareSideUnits()
        {
            foreach (var line in m_dbLines.Values)
            {
                PrepareSideUnit(line.GetSide(WhichSide.Left));
                PrepareSideUnit(line.GetSide(WhichSide.Right));
            }

            foreach (SideUnit outsideSide in m_outsideSideUnits)
            {
                SideUnit minInside = null;
                foreach (SideUnit inside in m_insideSideUnits)
                {
                    if (inside.Contains(outsideSide))
                    {
                        if (minInside == null || inside.FloorArea < minInside.FloorArea)
                            minInside = inside;
                    }
                }

                if (minInside != null)
                    minInside.AddInteriorSideUnit(outsideSide);
            }

            foreach (var zone in m_dbZones.Values)
                zone.ConnectWithSideUnit();
        }

        /// <summary>
        /// Sides whose SideUnit is already set are skipped. A floor area of exactly 0 counts as
        /// outside.
        /// </summary>
        private void PrepareSideUnit(DbLineSide side)
        {
            if (side.SideUnit == null)
            {
                var sideUnit = new SideUnit(side);
                if (sideUnit.FloorArea > 0)
                    m_insideSideUnits.Add(sideUnit);
                else
                    m_outsideSideUnits.Add(sideUnit);
            }
        }

        /// <summary>
        /// Gives every line its elevation from its zone. At points where walls meet with differing
        /// elevations, both end faces of each lower wall are made visible again, undoing the hiding
        /// done in ConnectSides. Example: walls at 2.4, 2.4 and 2.7 show the ends of both 2.4
        /// walls.
        /// </summary>
        private void SetLineElevations()
        {
            foreach (var point in m_dbPoints.Values)
            {
                var elevations = new List<float>();
                foreach (var line in point.SortedLineList)
                {
                    line.SetElevationFromZone();
                    if (line is DbWall)
                        elevations.Add(line.Elevation);
                }

                if (elevations.Count >= 2)
                {
                    elevations.Sort();
                    if (elevations[0] != elevations[elevations.Count - 1])
                    {
                        var max = elevations[elevations.Count - 1];

                        // Make sure more than one wall can result in drawn ceiling.
                        foreach (var wall in point.SortedWallList)
                        {
                            if (wall.Elevation < max)
                            {
                                wall.SetRelativeWallEndVisible(WhichEnd.End1, WhichSide.Left, true, point);
                                wall.SetRelativeWallEndVisible(WhichEnd.End1, WhichSide.Right, true, point);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Direction "both" builds two stairs from the same node, one up and one down. Any other
        /// value builds none. If the down stairs throws after the up stairs succeeded, the up
        /// stairs is kept.
        /// </summary>
        private void CreateStairs(XMLMiniReader.XMLNode geometry)
        {
            var stairs = geometry.GetNodeList("STAIRS");
            if (stairs == null)
                return;

            foreach (var stair in stairs)
            {
                try
                {

                    var direction = stair.GetValue("PLACEMENT>0>DIRECTION>0>_text");
                    if (direction == "up" || direction == "both")
                    {
                        var dbStairs = new DbStairs(this, true);
                        dbStairs.Init(stair);
                        AddChild(dbStairs);
                        m_dbStairs.Add(dbStairs);
                    }
                    if (direction == "down" || direction == "both")
                    {
                        var dbStairs = new DbStairs(this, false);
                        dbStairs.Init(stair);
                        AddChild(dbStairs);
                        m_dbStairs.Add(dbStairs);
                    }
                }
                catch (ArgumentException e)
                {
                    LogUtil.Error("Failed to create stairs. Exception: " + e);
                }
            }
        }

        /// <summary>
        /// The zone's line must already be in m_dbLines; otherwise the zone is logged and skipped.
        /// WHICH_SIDE chooses which side of that line the zone is built from.
        /// </summary>
        private void CreateZones(XMLMiniReader.XMLNode geometry)
        {
            var zones = geometry.GetNodeList("FLOOR_ZONE");
            if (zones == null) 
                return;

            foreach (var zone in zones)
            {
                try
                {
                    UInt64 id = Convert.ToUInt64(zone.GetValue("LINE_ID>0>_text"));
                    if (!m_dbLines.ContainsKey(id))
                        throw new ArgumentException("No line with ID == " + id + ", skipping zone");

                    WhichSide side = Utils.ToWhichSide(zone.GetValue("WHICH_SIDE>0>_text"));
                    // With a cut height the zone's ceiling is left out.
                    bool allowCeiling = !m_cutHeight.HasValue;
                    var z = new DbZone(this, m_dbLines[id].GetSide(side), allowCeiling);
                    z.Init(zone);
                    z.FloorStrip = FloorStrip;
                    z.CeilingStrip = CeilingStrip;
                    AddChild(z);
                    m_dbZones[z.Id] = z;
                }
                catch (ArgumentException e)
                {
                    LogUtil.Error("Failed to create zone. Exception: " + e);
                }
            }
            
        }

        /// <summary>
        /// Builds a ceiling from the node passed to the constructor; with a null node nothing is
        /// created.
        /// </summary>
        private void CreateCeiling()
        {
            if (m_ceilingNode != null)
            {
                try
                {
                    var dbCeiling = new DbCeiling(this);
                    dbCeiling.Init(m_ceilingNode);
                    AddChild(dbCeiling);
                }
                catch (ArgumentException e)
                {
                    LogUtil.Error("Failed to create ceiling. Exception: " + e);
                }
            }
        }

        /// <summary>
        /// Each ON_FLOOR entry becomes a floor item. A failing entry is logged and skipped, and
        /// stored floor items become obstacles for MoveCameraIfNecessary.
        /// </summary>
        private void CreateFloorItems(XMLMiniReader.XMLNode furnishing)
        {
            var floorItems = furnishing.GetNodeList("ON_FLOOR");
            if (floorItems == null)
                return;

            foreach (var fi in floorItems)
            {
                try
                {
                    var floorItem = new DbFloorItem(this);
                    floorItem.Init(fi);
                    AddChild(floorItem);
                    m_dbFloorItems.Add(floorItem);
                }
                catch(ArgumentException e)
                {
                    LogUtil.Error("Failed to create floor item. Exception: " + e);
                }
            }
        }

        /// <summary>
        /// Each FROM_CEILING entry becomes a ceiling item; a failing entry is logged and skipped.
        /// Ceiling items are not camera obstacles.
        /// </summary>
        private void CreateCeilingItems(XMLMiniReader.XMLNode furnishing)
        {
            var ceilingItems = furnishing.GetNodeList("FROM_CEILING");
            if (ceilingItems == null)
                return;

            foreach (var ci in ceilingItems)
            {
                try
                {
                    var ceilingItem = new DbCeilingItem(this);
                    ceilingItem.Init(ci);
                    AddChild(ceilingItem);
                    m_dbCeilingItems.Add(ceilingItem);
                }
                catch (ArgumentException e)
                {
                    LogUtil.Error("Failed to create ceiling item. Exception: " + e);
                }
            }
        }

        /// <summary>
        /// One candidate camera cell: its grid indices, its world position, its squared index
        /// distance from the centre cell, and a lazily computed obstacle flag.
        /// </summary>
        private class GridPoint
        {
            private int m_distSq;
            private bool? m_isInside;
            private IsInsideDelegate m_isInsideFunc;

            public delegate bool IsInsideDelegate(Vector2 pos);

            public GridPoint(int ix, int iy, int cx, int cy, float ox, float oy, float dist, IsInsideDelegate isInsideFunc)
            {
                this.Ix = ix;
                this.Iy = iy;
                this.Position = new Vector2(ox + ix * dist, oy + iy * dist);
                // Measured in cells, not world units; the spacing is uniform, so the order by
                // distance is the same.
                this.m_distSq = (ix - cx)*(ix - cx) + (iy - cy)*(iy - cy);
                this.m_isInsideFunc = isInsideFunc;
            }

            public int Ix
            {
                get;
                private set;
            }

            public int Iy
            {
                get;
                private set;
            }

            public Vector2 Position
            {
                get;
                private set;
            }

            /// <summary>
            /// Null sorts before any point; otherwise points order by distance from the centre
            /// cell, nearest first.
            /// </summary>
            public static int CompareSquareDistance(GridPoint g1, GridPoint g2)
            {
                if (g1 == null) 
                    return g2 == null ? 0 : -1;
                
                if (g2 == null) 
                    return 1;
                
                return g1.m_distSq.CompareTo(g2.m_distSq);
            }

            /// <summary>
            /// Calls the delegate on first use only and caches the answer, since neighbourhoods in
            /// MoveCameraIfNecessary overlap heavily.
            /// </summary>
            public bool IsInside()
            {
                if (!m_isInside.HasValue)
                    m_isInside = m_isInsideFunc(Position);
                return m_isInside.Value;
            }
        }
    }
}
