/*
 * Walks a closed ring of line sides through NextSide, starting from the start side. It collects
 * each side's End1 point in 2D and 3D, claims each side for itself and records a running
 * SideStart. From those points it derives a ceiling plane and a floor area. Interior side units,
 * added separately, act as holes and receive the Zone when it is set. Contains tests points by ray
 * casting over the same ring.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DbScene
{
    public class SideUnit
    {
        private DbLineSide m_startSide;
        private DbZone m_zone;
        private List<Vector2> m_drawnVertices = new List<Vector2>();
        private Set<SideUnit> m_interiorSideUnits = new Set<SideUnit>();
        private SimplePlane m_ceilingPlane;

        public SideUnit(DbLineSide startSide)
        {
            m_startSide = startSide;

            var currentSide = m_startSide;
            float sideStart = 0;

            var vertices3D = new List<Vector3>();
            do
            {
                // The ring must lead back to the start side, and a null NextSide on the way
                // throws.
                if (currentSide == null) throw new InvalidOperationException("currentSide == null");
                currentSide.SideUnit = this;
                var vertex = currentSide.GetRelativePoint(WhichEnd.End1);
                vertices3D.Add(vertex.Vec3);
                m_drawnVertices.Add(vertex.Vec);
                currentSide.SideStart = sideStart;
                // SideStart runs negative: side lengths 3, 4 and 5 give 0, -3 and -7.
                sideStart -= currentSide.GetLength();
                currentSide = currentSide.NextSide;
            } while (currentSide != m_startSide);

            // Loops of fewer than two points are rejected, while two-point loops pass and are
            // treated as walls below.
            if (m_drawnVertices.Count < 2)
                throw new InvalidOperationException("Less than 3 vertices in zone");

            Vector3 normal;
            if (vertices3D.Count == 2)
            {
                //Wall polygons only consist of 2 points.
                //Calculate normal vector of a random plane perpendicular to the 2d polygon (imitating an interior wall).
                var wallDirection = (vertices3D[1] - vertices3D[0]);
                // For a level wall from (0,0,0) to (1,0,0), the inner cross gives (0,0,1) and the
                // outer gives (0,1,0).
                normal = Vector3.Cross(Vector3.Cross(wallDirection, Vector3.up), wallDirection);
            }
            else
            {
                //Area only consists of 1 point, or 3+ points.
                normal = -Utils.CalculateNormalVector(vertices3D, false);
            }

            // Unity's Normalize leaves a near-zero vector as zero, and SimplePlane then logs an
            // error and returns height 0.
            normal.Normalize();
            //SimplePlane takes the normal vector and one of its points and defines the plane on this basis.
            m_ceilingPlane = new SimplePlane(normal, m_startSide.GetRelativePoint(WhichEnd.End1).Vec3);
            // Computed from the 2D points, and the containment check compares absolute values
            // because this may be signed.
            FloorArea = Utils.CalculateArea(m_drawnVertices);
        }

        public float FloorArea { get; private set; }

        public SimplePlane CeilingPlane
        {
            get { return m_ceilingPlane; }
        }

        public DbLineSide StartSide
        {
            get { return m_startSide; }
        }

        public List<Vector2> Vertices
        {
            get { return m_drawnVertices; }
        }

        public Set<SideUnit> InteriorSideUnits
        {
            get { return m_interiorSideUnits; }
        }

        public DbZone Zone
        {
            get { return m_zone; }
            set
            {
                m_zone = value;
                foreach (SideUnit interiorSideUnit in m_interiorSideUnits)
                {
                    interiorSideUnit.Zone = value;
                }
            }
        }

        public void AddInteriorSideUnit(SideUnit sideUnit)
        {
            m_interiorSideUnits.Add(sideUnit);
        }

        public bool Contains(SideUnit sideUnit)
        {
            // After the size check, only the other loop's start point is tested, so a partly
            // overlapping loop is judged by that one point.
            if (Math.Abs(FloorArea) < Math.Abs(sideUnit.FloorArea)) return false; //Larger area cannot be contained

            var otherStartPoint = sideUnit.StartSide.GetRelativePoint(WhichEnd.End1);
            return this.Contains(otherStartPoint.Vec);
        }

        /// <summary>
        /// Even-odd ray test toward +x: each edge whose y range holds the point and whose crossing
        /// lies to its right flips the result. A point on an edge returns false.
        /// </summary>
        public bool Contains(Vector2 point)
        {
            var isIn = false;
            var currentSide = m_startSide;
            var nextSide = m_startSide.NextSide;

            do
            {
                Vector2 currVec = currentSide.GetRelativePoint(WhichEnd.End1).Vec;
                Vector2 nextVec = nextSide.GetRelativePoint(WhichEnd.End1).Vec;

                if (currVec.y == nextVec.y && point.y == currVec.y)
                    if (currVec.x <= point.x && point.x <= nextVec.x || nextVec.x <= point.x && point.x <= currVec.x)
                    { //on polygon boundary
                        isIn = false;
                        break;
                    }
                // The half-open y range counts a vertex shared by two edges only once. For the
                // square (0,0),(2,0),(2,2),(0,2) and the point (1,1), only the edge at x = 2 flips
                // the result, so the point is inside.
                if ((currVec.y <= point.y && point.y < nextVec.y) || (nextVec.y <= point.y && point.y < currVec.y))
                {
                    // No division by zero here, since the condition above rules out equal y
                    // values.
                    float intersection = (nextVec.x - currVec.x) * (point.y - currVec.y) / (nextVec.y - currVec.y) + currVec.x;
                    if (point.x == intersection)
                    {
                        isIn = false; //on polygon boundary
                        break;
                    }
                    if (point.x < intersection)
                        isIn = !isIn;
                }
                currentSide = nextSide;
                nextSide = nextSide.NextSide;
            } while (currentSide != m_startSide);
            return isIn;
        }
    }
}
