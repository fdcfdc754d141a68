/*
 * Represents a room area on a level, bound to a closed loop of line sides through a SideUnit.
 * ExtractData reads the XML attributes. ConnectWithSideUnit must be called before Contains or
 * PrepareSelf, which both use the side unit. PrepareSelf works out the area and builds tessellated
 * floor, underfloor and ceiling planes, and CreateMesh turns them into meshes under MainTransform.
 * The lowercased room type code decides whether strips are allowed and whether the zone is a super
 * zone that only gets a wall-top cap. Stair outlines from the parent level are cut into floors and
 * ceilings as holes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XMLMiniReader;

namespace DbScene
{
    public class DbZone : DbBase
    {
        /// <summary>
        /// Distance between the visible floor plane and the underfloor plane below it.
        /// </summary>
        public static readonly float FloorThickness = 5 * OneCentimeter;

        private readonly DbLineSide m_side;
        private SideUnit m_sideUnit;
        private List<TessPlane> m_floorplanes = new List<TessPlane>();
        private List<TessPlane> m_ceilingplanes = new List<TessPlane>();
        private List<TessPlane> m_underfloorplanes = new List<TessPlane>();
        private float m_area;
        private MaterialUsageBase m_wallMaterial;
        private MaterialUsageBase m_floorMaterial;
        private MaterialUsageBase m_ceilingMaterial;
        private string m_roomTypeCode;
        private bool m_floorStrip;
        private bool m_ceilingStrip;
        /// <summary>
        /// When false, CeilingIsVisible is forced to false whatever the XML says.
        /// </summary>
        private readonly bool m_allowCeiling;

        public DbZone(DbLevel dbParent, DbLineSide side, bool allowCeiling)
            : base(dbParent)
        {
            m_side = side;
            m_allowCeiling = allowCeiling;
        }

        public ulong Id { get; private set; }

        public float FloorHeight { get; private set; }

        public float Area
        {
            get { return m_area; }
        }

        public SimplePlane CeilingPlane
        {
            get { return m_sideUnit != null ? m_sideUnit.CeilingPlane : null; }
        }

        public bool isFloorVisible { get { return FloorIsVisible; } }

        public bool isCeilingVisible { get { return CeilingIsVisible; } }

        public string RoomTypeCode
        {
            get
            {
                return m_roomTypeCode;
            }
            private set
            {
                // Lowercasing makes the checks against "wall", "bath" and the others ignore case,
                // and null stays null.
                m_roomTypeCode = value != null ? value.ToLower() : null;
            }
        }

        public bool IsSuperZone
        {
            get { return RoomTypeCode == "wall"; }
        }

        private bool RoomTypeAllowsStrips
        {
            // A null room type allows strips, since it matches none of the excluded codes.
            get { return RoomTypeCode != "bath" && RoomTypeCode != "outdoor" && RoomTypeCode != "balcony"; }
        }

        protected DbLevel TheParent
        {
            get { return (DbLevel)base.TheParent; }
        }

        public bool FloorStrip
        {
            get
            {
                // The stored flag is kept even while suppressed, so the getter always reflects the
                // current room type.
                return RoomTypeAllowsStrips ? m_floorStrip : false;
            }
            set
            {
                m_floorStrip = value;
            }
        }

        public bool CeilingStrip
        {
            get
            {
                return RoomTypeAllowsStrips ? m_ceilingStrip : false;
            }
            set
            {
                m_ceilingStrip = value;
            }
        }

        public MaterialUsageBase WallMaterial
        {
            // Falls back to the shared wall colour when no material is stored, and likewise for
            // floor and ceiling below.
            get { return m_wallMaterial ?? ColorUsage.WALL; }
        }

        public MaterialUsageBase FloorMaterial
        {
            get { return m_floorMaterial ?? ColorUsage.FLOOR; }
        }

        public MaterialUsageBase CeilingMaterial
        {
            get { return m_ceilingMaterial ?? ColorUsage.CEILING; }
        }

        private bool FloorIsVisible { get; set; }

        private bool CeilingIsVisible { get; set; }

        public void ConnectWithSideUnit()
        {
            m_sideUnit = m_side.SideUnit;
            if (m_sideUnit == null) throw new InvalidOperationException("Could not find SideUnit for this zone.");
            // Setting Zone on the side unit also passes the zone down to every interior side unit.
            m_sideUnit.Zone = this;
        }

        /// <summary>
        /// A point counts as inside when it lies in the outer loop and in none of the interior
        /// loops. Points on a boundary count as outside.
        /// </summary>
        public bool Contains(Vector2 point)
        {
            if (m_sideUnit == null) throw new InvalidOperationException("SideUnit of line side has not been set for this zone yet.");

            if (!m_sideUnit.Contains(point)) return false;

            foreach (SideUnit otherSideUnit in m_sideUnit.InteriorSideUnits)
            {
                if (otherSideUnit.Contains(point))
                    return false;
            }

            return true;
        }

        protected override void ExtractData(XMLNode floorZone)
        {
            base.ExtractData(floorZone);
            Id = Convert.ToUInt64(floorZone.GetValue("ZONE_ID>0>_text"));
            FloorIsVisible = Utils.ToBool(floorZone.GetValue("FLOOR_IS_VISIBLE>0>_text"));
            CeilingIsVisible = m_allowCeiling && Utils.ToBool(floorZone.GetValue("CEILING_IS_VISIBLE>0>_text"));
            // A missing Z_LEVEL gives a floor height of 0.
            FloorHeight = Convert.ToSingle(floorZone.GetValue("Z_LEVEL>0>_text")??"0")*ScaleFactor;
            RoomTypeCode = floorZone.GetValue("ROOM_TYPE_CODE>0>_text");
            // Runs during extraction, while the plane lists are still empty, so the material loops
            // only matter when SetFloorMaterial is called again after planes exist.
            SetFloorMaterial(floorZone);
            SetWallMaterial(floorZone);
            SetCeilingMaterial(floorZone);
        }

        protected override int GetPreparationOrder()
        {
            return (int)PreparationOrder.DbZone;
        }

        protected override void PrepareSelf()
        {
            base.PrepareSelf();
            // Adds the FloorArea of the outer loop and of each interior loop as computed, with no
            // absolute values taken.
            m_area = m_sideUnit.FloorArea;
            foreach (SideUnit interiorSideUnit in m_sideUnit.InteriorSideUnits)
            {
                m_area += interiorSideUnit.FloorArea;
            }
            // Needs m_sideUnit, so it throws if ConnectWithSideUnit has not run.
            PrepareFloorAndCeiling();
        }

        protected override void CreateMesh()
        {
            foreach (var tessPlane in m_floorplanes)
            {
                tessPlane.CreateMeshAndAdd(MainTransform, true);
            }

            foreach (var tessPlane in m_ceilingplanes)
            {
                tessPlane.CreateMeshAndAdd(MainTransform, false);
            }

            foreach (var tessPlane in m_underfloorplanes)
            {
                tessPlane.CreateMeshAndAdd(MainTransform, true);
            }
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_zone" + Id;
        }

        public void SetFloorMaterial(XMLNode floorZone)
        {
            m_floorMaterial = Utils.CreateMaterialOrColor(floorZone);
            foreach (var plane in m_floorplanes)
            {
                plane.Material = m_floorMaterial;
            }
        }

        private void SetCeilingMaterial(XMLNode floorZone)
        {
            m_ceilingMaterial = Utils.CreateMaterialOrColor(floorZone, "CEILING_");
            foreach (var plane in m_ceilingplanes)
            {
                plane.Material = m_ceilingMaterial;
            }
        }

        private void SetWallMaterial(XMLNode floorZone)
        {
            m_wallMaterial = Utils.CreateMaterialOrColor(floorZone, "WALL_");
        }

        private void PrepareFloorAndCeiling()
        {
            // Super zones ignore both visibility flags and only get an upward-facing cap in the
            // wall-top colour.
            if (IsSuperZone)
            {
                PrepareCeiling(true);
                return;
            }

            if (FloorIsVisible)
                PrepareFloor(FloorHeight);

            if (CeilingIsVisible)
                PrepareCeiling();
        }

        private void PrepareFloor(float elevation)
        {
            var vertices = m_sideUnit.Vertices;
            var verticesInterior = new List<List<Vector2>>();
            foreach (SideUnit interiorSideUnit in m_sideUnit.InteriorSideUnits)
            {
                // Interior loops of two or fewer points are wall-only loops with no area, so they
                // add no hole.
                if (interiorSideUnit.Vertices.Count > 2)
                    verticesInterior.Add(interiorSideUnit.Vertices);
            }

            //add stair holes to main zone
            foreach (var stairs in TheParent.Stairs)
            {
                // Only stairs going down whose head lies inside this zone cut a hole in the floor.
                if (stairs.GoesUp || !Contains(stairs.StairHead)) continue;
                foreach (var pointList in stairs.CutterSurfaces)
                {
                    verticesInterior.Add(pointList);
                }
            }

            const string baseName = "floor";
            const string baseNameWithZone = baseName + "_zone";

            // The floor sits at the given elevation. The underfloor copy sits FloorThickness
            // lower, uses the ceiling colour and a different flag, and shares the same outline and
            // holes.
            m_floorplanes.Add(
                new TessPlane(vertices, baseName, baseNameWithZone + Id,
                    new Vector3(90, 0, 0), Vector3.up * elevation, FloorMaterial, vertices[0], verticesInterior, false, false));

            m_underfloorplanes.Add(
                new TessPlane(vertices, "under" + baseName, "under" + baseNameWithZone + Id,
                    new Vector3(90, 0, 0), Vector3.up * (elevation - FloorThickness), ColorUsage.CEILING, vertices[0], verticesInterior, true, false));
        }

        private void PrepareCeiling(bool isSuperzoneTop = false)
        {
            var ceilingPlane = m_sideUnit.CeilingPlane;
            // Lifts the 2D outline onto the side unit's ceiling plane, so sloped ceilings follow
            // that plane.
            var vertices3D = ceilingPlane.ConvertTo3d(m_sideUnit.Vertices);
            var vertices3DInterior = new List<List<Vector3>>();
            foreach (SideUnit interiorSideUnit in m_sideUnit.InteriorSideUnits)
            {
                if (interiorSideUnit.Vertices.Count > 2)
                    vertices3DInterior.Add(ceilingPlane.ConvertTo3d(interiorSideUnit.Vertices));
            }

            //add stair holes to top zone
            foreach (var stairs in TheParent.Stairs)
            {
                // Ceiling holes come only from upward stairs that run floor to ceiling and whose
                // head lies inside this zone.
                if (!stairs.GoesUp || !stairs.IsFloorToCeiling || !Contains(stairs.StairHead)) continue;
                foreach (var pointList in stairs.CutterSurfaces)
                {
                    vertices3DInterior.Add(ceilingPlane.ConvertTo3d(pointList));
                }

            }

            const string baseName = "ceiling"; //for naming the mesh
            const string baseNameWithZone = baseName + "_zone";

            // Ordinary ceilings use the negated plane normal so they face down, and super-zone
            // tops keep it. The 2D reference point is the x and z of the first vertex.
            m_ceilingplanes.Add(new TessPlane(vertices3D, (isSuperzoneTop ? ceilingPlane.NormalVector : -ceilingPlane.NormalVector) ,baseName, baseNameWithZone + Id, 
                isSuperzoneTop ? ColorUsage.WALLTOP : CeilingMaterial, new Vector2(vertices3D[0].x, vertices3D[0].z), vertices3DInterior, false));
        }
    }
}
