using System.Collections.Generic;
using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// Class to hold all data concerning one point.
    /// </summary>
    /// <remarks>
    /// The class holds two self-defined data types: List of DbLine and walls.
    /// A point may have exactly one post attached. The attachment is realized here as a boolean variable m_postEnabled.
    /// </remarks>
    public class DbPoint
    {
        private bool m_postEnabled;
        private float m_height;

        private List<DbLineBase> m_attachedLines = new List<DbLineBase>();
        private List<DbWall> m_attachedWalls = new List<DbWall>();
        /// <summary>
        /// This starts as true so the first read of SortedWallList builds the cached list.
        /// </summary>
        private bool m_wallListNeedsUpdate = true;

        public DbPoint(Vector2 p, float height)
        {
            Vec = p;
            m_height = height;
            m_postEnabled = false;
        }

        /// <summary>The 2d vector of this point (x,y).</summary>
        public Vector2 Vec { get; private set; }

        /// <summary>The 3d vector (x,height,y) of this point.</summary>
        public Vector3 Vec3
        {
            get { return new Vector3(Vec.x, m_height, Vec.y); }
        }

        /// <summary>Height of this point relative to the level height.</summary>
        public float Height
        {
            get { return m_height; }
        }

        /// <summary>List sorted by angle of lines attached to this point.</summary>
        public List<DbLineBase> SortedLineList
        {
            // This returns the live list, so callers that change it bypass the sort and the wall
            // cache.
            get { return m_attachedLines; }
        }

        /// <summary>List sorted by angle of walls attached to this point.</summary>
        public List<DbWall> SortedWallList
        {
            get
            {
                if (m_wallListNeedsUpdate)
                {
                    // The cache is rebuilt from the sorted lines, so the walls keep the same angle
                    // order.
                    m_attachedWalls.Clear();
                    foreach (DbLineBase line in this.SortedLineList)
                    {
                        if (line is DbWall)
                        {
                            m_attachedWalls.Add(line as DbWall);
                        }
                    }
                    m_wallListNeedsUpdate = false;
                }
                return m_attachedWalls;
            }
        }

        public int NumberOfWalls
        {
            get { return SortedWallList.Count; }
        }

        /// <summary>
        /// Sorting two lines when they have the point in common (one of them should have this point as end point).
        /// </summary>
        /// <param name="x">First line to compare.</param>
        /// <param name="y">Second line to compare.</param>
        /// <returns>Equal -> 0, appropriate -> 1, not appropriate -> -1.</returns>
        private int CompareLineBasesByAngle(DbLineBase x, DbLineBase y)
        {
            float dif = x.GetAngle(this) - y.GetAngle(this);
            // The difference is reduced to -1, 0 or 1. Casting the raw difference to int would
            // turn differences below 1 degree into 0.
            return dif == 0f ? 0 : (int)Mathf.Sign(dif);
        }

        /// <summary>
        /// Attaches a new line to the point.
        /// </summary>
        /// <param name="line">Line to attach.</param>
        public void AttachLine(DbLineBase line)
        {
            // A duplicate attach is ignored, so each line appears only once.
            if (!m_attachedLines.Contains(line))
            {             // is contained in list?
                m_attachedLines.Add(line);
                // The list is sorted again on every attach, so the ring of angles stays ordered.
                m_attachedLines.Sort(CompareLineBasesByAngle);
                m_wallListNeedsUpdate = true;
            }
        }

        /// <summary>
        /// Removes an attached line from the point.
        /// </summary>
        /// <remarks>
        /// This function is called on destruction of a DbLine
        /// </remarks>
        /// <param name="line">Line to be removed.</param>
        public void DetachLine(DbLineBase line)
        {
            // Removing a line keeps the angle order, but the wall cache must still be rebuilt.
            m_attachedLines.Remove(line);		// remove removes only existing elements
            m_wallListNeedsUpdate = true;
        }

        /// <summary>
        /// Checks whether the point has possibility to have a new post assinged.
        /// </summary>
        /// <returns>True when it is possible to attach a post, false when not.</returns>
        public bool PostAllowed()
        {
            // A point where a wall meets cannot take a post, and neither can a point that already
            // has one.
            if (NumberOfWalls > 0) return false;
            if (m_postEnabled) return false;
            return true;
        }

        /// <summary>
        /// Can enable or disable m_postEnabled for adding a post to this point.
        /// </summary>
        public void EnabledPost(bool enable)
        {
            m_postEnabled = enable;
        }
    }
}
