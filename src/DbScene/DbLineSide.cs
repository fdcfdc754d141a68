using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// One side of a line. Together the sides form a ring through NextSide around each point.
    /// </summary>
    public class DbLineSide
    {
        private readonly DbLineBase m_line;
        private readonly WhichSide m_whichSide;

        public DbLineSide(DbLineBase line, WhichSide whichSide)
        {
            m_line = line;
            m_whichSide = whichSide;
            // NextSide and SideUnit stay null until they are linked from outside. GetPrevSide
            // depends on NextSide.
            this.NextSide = null;
            this.SideUnit = null;
            this.SideStart = 0f;
        }

        public DbLineBase Line
        {
            get { return m_line; }
        }

        public WhichSide WhichSide
        {
            get { return m_whichSide; }
        }

        /// <summary>Next line part counter clockwise sorted by corresponding point angle.</summary>
        public DbLineSide NextSide { get; set; }

        /// <summary>Unit attached to this side.</summary>
        public SideUnit SideUnit { get; set; }

        /// <summary>Side Start == distance to neighboring segment.</summary>
        public float SideStart { get; set; }

        /// <summary>Returns previous side clockwise.</summary>
        /// <returns>Returns this->NextSide->NextSide->...NextSide until side==this.</returns>
        public DbLineSide GetPrevSide()
        {
            // This walks the whole ring until it returns to this side, so it needs a closed
            // NextSide chain. If NextSide is null it throws, and if the ring does not lead back to
            // this side it never ends.
            DbLineSide side = NextSide;
            while (side.NextSide != this)
            {
                side = side.NextSide;
            }
            return side;
        }

        /// <summary>Returns the length of this line on one side.</summary>
        /// <returns>Length of line in units.</returns>
        public float GetLength()
        {
            // The line is measured along the x axis from 0 to Length, and the drawn vertices shift
            // each end. For example, with Length 4, an End1 vertex of (0.5,0) and an End2 vertex
            // of (-0.5,0), the result is 3.
            return (m_line.Length * Vector2.right + m_line.GetDrawnVertex(WhichEnd.End2, m_whichSide) - m_line.GetDrawnVertex(WhichEnd.End1, m_whichSide)).magnitude;
        }

        /// <summary>Returns the actual point in line at given point and side relative to point.</summary>
        /// <param name="whichEnd">End of the line</param>
        /// <returns>Point in line.</returns>
        public DbPoint GetRelativePoint(WhichEnd whichEnd)
        {
            // Ends are given from the left side's view, so they are swapped for the right side.
            return m_line.GetPoint(m_whichSide == WhichSide.Left ? whichEnd : Utils.OppositeEnd(whichEnd));
        }
    }
}
