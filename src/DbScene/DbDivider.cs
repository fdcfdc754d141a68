/*
 * Builds the scene geometry for a divider line on a level from its XML node. The start and end
 * points are looked up in the parent level by id, and an optional railing is created as a child
 * while the data is read. PrepareSelf then adds surfaces. When both sides have zones at different
 * floor heights, it adds a vertical step face plus a backing face offset by OneMillimeter. It
 * always adds a strip of floor thickness under the line. Hit testing reports hits only for
 * dividers that carry a railing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DbScene
{
    public class DbDivider : DbLineBase
    {
        /// <summary>
        /// Set from RAILING_SIDE and true only when the text is exactly "right", so a missing tag
        /// or any other value keeps the default side.
        /// </summary>
        private bool m_railingIsOnOtherSide = false;
        private DbRailing m_railing;

        public DbDivider(DbLevel dbParent) : base(dbParent)
        {
            m_railing = null;
        }

        public override Vector2 GetDrawnVertex(WhichEnd whichEnd, WhichSide whichSide)
        {
            return Vector2.zero;
        }

        /// <summary>
        /// Without a railing the divider is never hit. With one, the test area is a rectangle
        /// centred on the midpoint of P1 and P2, as long as the line, OneCentimeter * 10 across,
        /// and turned by GetRotation().
        /// </summary>
        public override bool IsInside(Vector2 p)
        {
            if (m_railing == null) return false;
            return Utils.IsPointInsideRotatedRectangle(p, (P1.Vec + P2.Vec) / 2.0f, new Vector2(Length, OneCentimeter * 10f), GetRotation());
        }

        public override void SetElevationFromZone()
        {
            // Uses GetElevationFromZone(true); PrepareSelf later subtracts
            // GetElevationFromZone(false) from this Elevation to place the floor strip.
            Elevation = GetElevationFromZone(true);
        }

        protected override void ExtractData(XMLMiniReader.XMLNode dividerData)
        {
            base.ExtractData(dividerData);
            m_railingIsOnOtherSide = (dividerData.GetValue("RAILING_SIDE>0>_text") == "right");
            CreateRailings(dividerData);
        }

        protected override int GetPreparationOrder() { return (int)PreparationOrder.DbDivider; }

        protected override void PrepareSelf()
        {
            base.PrepareSelf();

            DbZone leftZone = GetSide(WhichSide.Left).SideUnit.Zone;
            DbZone rightZone = GetSide(WhichSide.Right).SideUnit.Zone;

            // Both sides need a zone, and this check also guards the FloorHeight reads below; with
            // either side open, no step face is added and only the strip remains.
            bool createWall = (leftZone != null && rightZone != null);

            if (createWall && (leftZone.FloorHeight != rightZone.FloorHeight))
            {
                // Local quad that starts at the origin, runs Length along x and drops by the
                // height difference. Example: left floor 0.3, right 0.0, Length 2 gives (0,0,0),
                // (2,0,0), (2,-0.3,0), (0,-0.3,0).
                List<Vector3> vertices = new List<Vector3>();
                Vector3 vertex2 = Vector3.right * Length;
                Vector3 vertex3 = Vector3.up * Math.Abs(leftZone.FloorHeight - rightZone.FloorHeight);
                vertices.Add(Vector3.zero);
                vertices.Add(vertex2);
                vertices.Add(vertex2 - vertex3);
                vertices.Add(vertex3 * -1);

                // invert is true when the left floor is lower. The lower zone's wall material is
                // used, with ColorUsage.ENDS when it has none, and the flag goes to TessPlane.
                bool invert = (leftZone.FloorHeight < rightZone.FloorHeight);
                MaterialUsageBase mat = invert ? leftZone.WallMaterial : rightZone.WallMaterial;

                AddSurface(new TessPlane(vertices, invert, "wall", "floorside_divider" + Id, mat ?? ColorUsage.ENDS, Vector2.zero, null, true));

                // Create back wall surface
                Vector3 movement = Vector3.forward * OneMillimeter * (invert ? -1 : 1);

                // The same list is shifted by OneMillimeter along z, with the sign taken from
                // invert, and is then passed with the opposite flag, so the back face lies just
                // behind the front one.
                for (int i = 0; i < vertices.Count; i++)
                {
                    vertices[i] += movement;
                }

                AddSurface(new TessPlane(vertices, !invert, "wall", "floorside_back_divider" + Id, ColorUsage.ENDS, Vector2.zero, null, true));
            }

            // Floor

            List<Vector3> floorVertices = new List<Vector3>();
            Vector3 floorVertex2 = Vector3.right * Length;
            Vector3 floorVertex3 = Vector3.up * DbZone.FloorThickness;
            // Lowers the strip by Elevation minus the zone elevation. Example: Elevation 0.5 and
            // GetElevationFromZone(false) 0.3 start the strip 0.2 below the local origin, and it
            // then extends FloorThickness further down.
            Vector3 move = (-Vector3.up * (Elevation - GetElevationFromZone(false)));
            floorVertices.Add(move);
            floorVertices.Add(move + floorVertex2);
            floorVertices.Add(move + floorVertex2 - floorVertex3);
            floorVertices.Add(move - floorVertex3);
            AddSurface(new TessPlane(floorVertices, true, "wall", "underfloor_strip_ccw_divider" + Id, ColorUsage.STRIP, Vector2.zero, null, true));

            if (m_railing != null)
            {
                // The railing spans the divider length and gets a post at each end only where that
                // endpoint allows one; the same endpoints then have their posts enabled.
                m_railing.SetParams(Length, P1.PostAllowed(), P2.PostAllowed(), m_railingIsOnOtherSide, 0.0f, 0.0f);
                if (P1.PostAllowed()) P1.EnabledPost(true);
                if (P2.PostAllowed()) P2.EnabledPost(true);
            }
        }

        protected override ulong GetId(XMLMiniReader.XMLNode dividerData)
        {
            // Convert.ToUInt64 gives 0 for a missing tag and throws FormatException for
            // non-numeric text.
            return Convert.ToUInt64(dividerData.GetValue("DIVIDER_ID>0>_text"));
        }

        protected override DbPoint GetP1(XMLMiniReader.XMLNode dividerData)
        {
            // Resolves the point through the parent level, so TheParent must be a DbLevel.
            return ((DbLevel)TheParent).GetDbPoint(Convert.ToUInt64(dividerData.GetValue("STARTS_AT>0>_text")));
        }

        protected override DbPoint GetP2(XMLMiniReader.XMLNode dividerData)
        {
            return ((DbLevel)TheParent).GetDbPoint(Convert.ToUInt64(dividerData.GetValue("ENDS_AT>0>_text")));
        }

        protected override string GetTransformName(string origName)
        {
            return base.GetTransformName(origName) + "_Divider";
        }

        private void CreateRailings(XMLMiniReader.XMLNode dividerData)
        {
            // No RAILING_KEY means no railing; a railing whose Init throws ArgumentException is
            // logged and dropped, while the divider itself is still built.
            if (dividerData.GetValue("RAILING_KEY>0>_text") == null) return;

            try
            {
                m_railing = new DbRailing(this);
                m_railing.Init(dividerData);
                AddChild(m_railing);
            }
            catch (ArgumentException ex)
            {
                m_railing = null;
                LogUtil.Error("Failed to create railing. Exception: " + ex);
            }
        }
    }
}
