using System;
using System.Collections.Generic;
using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// Class to hold all data of a line including location, and the zones and walls and other items on either side of the line
    /// </summary>
    /// 
    public abstract class DbLineBase : DbBase
    {
        /// <summary>
        /// Index 0 always holds the left side and index 1 the right side, because GetSide indexes
        /// this array with the WhichSide value.
        /// </summary>
        private DbLineSide[] m_side = new DbLineSide[2];
        private List<TessPlane> m_planes = new List<TessPlane>();

        /// <summary>
        /// Constructor takes the floor plan
        /// </summary>
        /// <param name="dbParent">Parent (floor) object of this one</param>
        public DbLineBase(DbLevel dbParent) : base(dbParent)
        {
            // initialize sides
            m_side[(int)WhichSide.Left] = new DbLineSide(this, WhichSide.Left);
            // Both sides are created here, so GetSide never returns null; their SideUnit stays
            // null until it is assigned from outside.
            m_side[(int)WhichSide.Right] = new DbLineSide(this, WhichSide.Right);
            Elevation = 0f;
        }

        /// <summary>
        /// Id, P1, P2, Length and Angle are only valid after ExtractData has run.
        /// </summary>
        public ulong Id { get; private set; }                               ///< ID of this line

        /// <summary>
        /// P1 and P2 are compared by reference everywhere in this class, so a point must be the
        /// very instance that was attached, not an equal copy.
        /// </summary>
        public DbPoint P1 { get; private set; }                             ///< First attached point smaller angle
        public DbPoint P2 { get; private set; }                             ///< Second attached point greater angle

        public float Length { get; private set; }                           ///< Length of line
        public float SquaredLength { get; private set; }                    ///< Length of line squared
        public float Elevation { get; protected set; }                      ///< Elevation of line
        /// <summary>
        /// Angle lies in [0, 360). It is measured from P1 to P2, for example 90 when P2 lies
        /// directly above P1 in positive y.
        /// </summary>
        public float Angle { get; private set; }                            ///< Angle of line: P1 -> P2   relative to east

        /// <summary>
        /// Destructor physically removes attached points again
        /// </summary>
        /// <remarks>
        /// Be sure to provide own destructor in derived classes if necessary
        /// </remarks>
        ~DbLineBase()
        {
            // The finalizer runs on the garbage collector's thread at an unknown time. P1 and P2
            // are null here if ExtractData never ran.
            if (P1 != null) P1.DetachLine(this);
            if (P2 != null) P2.DetachLine(this);
        }

        /// <summary>
        /// Return angle of line relative to point
        /// </summary>
        /// <param name="p">Point the angle is given for. Must be either P1 of P2</param>
        /// <returns>Angle of line relative to given point</returns>
        /// <exception cref="ArgumentException">When point doesn't match the line's end points</exception>
        public float GetAngle(DbPoint p)
        {
            // Seen from P1 the line points toward P2, so the stored angle applies unchanged.
            if (ReferenceEquals(p, P1)) return this.Angle;
            // Seen from P2 the line points back toward P1, so the angle is turned by 180. For
            // example, 270 becomes 90 and 10 becomes 190.
            if (ReferenceEquals(p, P2)) return Mathf.Repeat(this.Angle + 180f, 360f);
            throw new ArgumentException("The line neither starts nor ends with point p");
        }

        /// <summary>
        /// Return the whichSide of this line that corresponds to the given whichSide relative to the given point
        /// </summary>
        /// <param name="whichSide">Side of the line</param>
        /// <param name="point"> Point the side name is given for. Must be at least one of the line's end points</param>
        /// <returns>Side name relative to given point</returns>
        ///<exception cref="ArgumentException">When point doesn't match the line's end points</exception>
        public WhichSide GetRelativeWhichSide(WhichSide whichSide, DbPoint point)
        {
            // A null point or a point not on this line throws instead of falling into the P2
            // branch.
            CheckPoint(point);
            // Left and right are defined looking from P1, so they swap when the line is viewed
            // from P2.
            return ReferenceEquals(point, P1) ? whichSide : Utils.OppositeSide(whichSide);
        }

        /// <summary>
        /// Return the whichEnd of this line that corresponds to the given whichEnd relative to the given point
        /// </summary>
        /// <param name="whichEnd">End of the line</param>
        /// <param name="point"> Point the end name is given for. Must be at least one of the line's end points</param>
        /// <returns>End name relative to given point</returns>
        ///<exception cref="ArgumentException">When point doesn't match the line's end points</exception>
        public WhichEnd GetRelativeWhichEnd(WhichEnd whichEnd, DbPoint point)
        {
            CheckPoint(point);
            // End names swap for the same reason when the line is viewed from P2.
            return ReferenceEquals(point, P1) ? whichEnd : Utils.OppositeEnd(whichEnd);
        }

        /// <summary>
        /// Return one of the two sides of the line
        /// </summary>
        /// <param name="whichSide">side of the line</param>
        /// <returns>Side of the line</returns>
        public DbLineSide GetSide(WhichSide whichSide)
        {
            return m_side[(int)whichSide];
        }

        /// <summary>
        /// Return one of the two sides of the line relative to a given point
        /// </summary>
        /// <param name="whichSide">side of the line</param>
        /// <param name="point">point from which the given side is viewed</param>
        /// <returns>Side of the line</returns>
        public DbLineSide GetRelativeSide(WhichSide whichSide, DbPoint point)
        {
            // The side is first converted from the point's view to the line's own view.
            return GetSide(GetRelativeWhichSide(whichSide, point));
        }

        /// <summary>Returns the true point at given end.</summary>
        /// <param name="whichEnd">End of the line.</param>
        /// <returns>Point on the named side.</returns>
        public DbPoint GetPoint(WhichEnd whichEnd)
        {
            // Any value other than End1 returns P2.
            return whichEnd == WhichEnd.End1 ? P1 : P2;
        }

		/// <summary>Returns the elevation from zone of max or min of left/right side.</summary>
        /// <param name="useMax"> True for elevation from max, false for min.</param>
        /// <returns>Elevation from zone of max or min of left/right side.</returns>
        public float GetElevationFromZone(bool useMax)
        {
            // get zones on respective side (may be 0)
            DbZone leftZone = m_side[(int)WhichSide.Left].SideUnit.Zone;
            // SideUnit is read without a null check, so this throws if a side has no SideUnit yet.
            // GetZone reports that case with a clear error.
            DbZone rightZone = m_side[(int)WhichSide.Right].SideUnit.Zone;

            // determine return value
            if (leftZone == null) // no zone on left side --> return from right zone (may be zero, too)
            {
                // A line with no zone on either side gets elevation 0.
                return rightZone == null ? 0f : rightZone.FloorHeight;
            }
            if (rightZone == null) // no zone on right side --> return from left zone
            {
                return leftZone.FloorHeight;
            }
            // zones on both sides return min or max (usually min is zero, so max should be the one to use)
            return useMax ? Math.Max(leftZone.FloorHeight, rightZone.FloorHeight) : Math.Min(leftZone.FloorHeight, rightZone.FloorHeight);
        }

		/// <summary>Returns the elevation from zone of given side.</summary>
        /// <param name="whichSide">Side to return elevation for.</param>
        /// <returns>Elevation from zone of the given side.</returns>
        public float GetElevationFromZone(WhichSide whichSide)
        {
            // As above, a missing SideUnit throws here, while a missing zone gives 0.
            DbZone zone = m_side[(int)whichSide].SideUnit.Zone;
            return zone == null ? 0f : zone.FloorHeight;
        }

        /// <summary>Returns the rotation for an attached wall or surface.</summary>
        /// <remarks>Description: Values are given in degree according to the formula 360 [deg] - (2*PI - m_angle).
        /// Within Unity, the z-axis corresponds to the normal vector on a surface pointing away from the camera.
        /// The x-axis point to the right. The angle of a line is the angle of the line relative to east (clockwise).
        /// </remarks>
        /// <returns>Return the rotation of the line.</returns>
        protected override float GetRotation()
        {
            // The rotation turns opposite to Angle and stays within [0, 360). For example, an
            // Angle of 30 gives 330.
            return Mathf.Repeat(-Angle, 360f);
        }

        /// <summary>Returns the position for an attached wall or surface.</summary>
        /// <returns>Position of the attached wall on the floor map.</returns>
        protected override Vector3 GetPosition()
        {
            // The plan's y coordinate becomes Unity's z coordinate, and Elevation becomes the
            // height.
            return new Vector3(P1.Vec.x, Elevation, P1.Vec.y);
        }

        /// <summary>Extracts information from the incoming XMLNode</summary>
        /// <param name="node">XML node that stores the data for one line. This info is used to create lines.</param>
        /// <remarks>
        /// In addition to the inherited information, this function calculates the line parameters.
        /// Furthermore, the two points of the line are attached.
        /// </remarks>
        protected override void ExtractData(XMLMiniReader.XMLNode node)
        {
            // The base data is read first. P1 and P2 are needed before any length or angle can be
            // computed.
            base.ExtractData(node);

            P1 = GetP1(node);
            P2 = GetP2(node);
            Id = GetId(node);

            // Both lengths are derived from the same vector. For example, a vector of (3,4) gives
            // a SquaredLength of 25 and a Length of 5.
            Vector2 lineVec = P2.Vec - P1.Vec;
            SquaredLength = lineVec.sqrMagnitude;
            Length = lineVec.magnitude;
            // A zero-length line would give no defined angle and would break the division by
            // SquaredLength in callers, so it is rejected before any point is attached.
            if (Length == 0f)
            {
                throw new ArgumentException("Length of line " + Id.ToString() + " is zero.");
            }
            // Calculating the angle between the line and x-axis on the unit circle
            Angle = Mathf.Repeat(Mathf.Atan2(lineVec.y, lineVec.x) * Mathf.Rad2Deg, 360f);

            // finally, attach points
            P1.AttachLine(this);
            // The points are attached last, after Angle is set, because the point sorts its lines
            // by GetAngle when one is attached.
            P2.AttachLine(this);
        }

        /// <summary>Set elevation according to zone behind wall</summary>
        public abstract void SetElevationFromZone();

        /// <summary>Calculates the name for the GameObject</summary>
        /// <param name="origName">Original name of the prefab</param>
        protected override string GetTransformName(string origName)
        {
            // Appending Id keeps the GameObject names of lines that use the same prefab apart.
            return base.GetTransformName(origName) + "_LineBase" + Id;
        }

        /// <summary>Returns true point at given end and given side.</summary>
        /// <param name="whichEnd">End of the line.</param>
        /// <param name="whichSide">Side of the line.</param>
        /// <returns>True point.</returns>
        public abstract Vector2 GetDrawnVertex(WhichEnd whichEnd, WhichSide whichSide);

        /// <summary>Checks whether given point is inside zone containing this line.</summary>
        /// <param name="p">Point to check.</param>
        /// <returns>True when point is inside.</returns>
        public abstract bool IsInside(Vector2 p);

        /// <summary>Gets first point of this line from given XML node.</summary>
        protected abstract DbPoint GetP1(XMLMiniReader.XMLNode node);

        /// <summary>Gets second point of this line from given XML node.</summary>
        protected abstract DbPoint GetP2(XMLMiniReader.XMLNode node);

        /// <summary>Gets ID of this line from given XML node.</summary>
        protected abstract ulong GetId(XMLMiniReader.XMLNode node);

        /// <summary>
        /// Adds surface to list of surfaces for one line.
        /// <remarks>
        /// Using this list replaces the old creation of surfaces using 4 surface planes.
        /// </remarks>
        /// </summary>
        /// <param name="plane">A surface defined by 4 corners.</param>
        protected void AddSurface(TessPlane plane)
        {
            // The planes are only turned into meshes later, in CreateMesh, so every surface must
            // be added before that call.
            m_planes.Add(plane);
        }

        /// <summary>
        /// Creates meshes for surfaces around the line.
        /// <remarks>
        /// The added surfaces are stored in m_planes - which is a list of TessPlanes.
        /// </remarks>
        /// </summary>
        protected override void CreateMesh()
        {
            foreach (TessPlane plane in m_planes)
            {
                // The planes are built in the order they were added, each under MainTransform.
                plane.CreateMeshAndAdd(MainTransform, true);
            }
        }

        /// <summary>Returns the zone of one of the two sides of a line or NULL if no zone exists.</summary>
        /// <remarks>
        /// Because of the definitions, this function takes the angle into consideration. 
        /// Because of the floor map definition it will never occur one side has more than one zone.
        /// The other thing which may occur is that one (or both) sides have no zones at all.
        /// In this case, NULL is returned.
        /// </remarks>
        /// <param name="whichSide">Side of the line. Any side can be chosen.</param>
        /// <returns>Pointer to zone on the selected side of the line or NULL if no zone is attached to the given side.</returns>
        /// <exception cref="InvalidOperationException">When no SideUnit (zone or none) has been defined for the selected side of the line</exception>
        protected DbZone GetZone(WhichSide whichSide)
        {
            SideUnit sideUnit = this.GetSide(whichSide).SideUnit;
            // Having no SideUnit at all is treated as a setup error, while a SideUnit without a
            // zone is a valid case.
            if (sideUnit == null)
            {
                throw new InvalidOperationException("No SideUnit defined for the " + Utils.ToString(whichSide) + " of line");
            }
            return sideUnit.Zone;   // may be NULL!
        }

        /// <summary>Check whether the given point is contained in the line.</summary>
        /// <param name="point">Point given to test.</param>
        // <exception cref="ArgumentException">point is not contained in the instance of DBLine.</exception>
        // <exception cref="ArgumentNullException">point is NULL.</exception>
        private void CheckPoint(DbPoint point)
        {
            // Null is checked explicitly so that it gives ArgumentNullException, not the "doesn't
            // match" error.
            if (point == null)
            {
                throw new ArgumentNullException("point");
            }
            // not contained in line
            if (!ReferenceEquals(point, P1) && !ReferenceEquals(point, P2))
            {
                throw new ArgumentException("Given point doesn't match either of the line's points.");
            }
        }
    }
}
