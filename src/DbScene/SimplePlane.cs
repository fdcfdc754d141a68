/*
 * Plane given by a unit normal and one point, used to lift 2D (x,z) outlines into 3D by solving
 * for height. Zero or horizontal normals are logged and give height 0, and CreateDisplaced shifts
 * the plane along its normal.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace DbScene
{
    public class SimplePlane
    {
        private readonly Vector3 m_normal;
        private readonly Vector3 m_p0;

        public SimplePlane(Vector3 normal, Vector3 p0)
        {
            // Normalizing here makes CreateDisplaced move exactly delta world units.
            m_normal = normal.normalized;
            m_p0 = p0;
        }

        public Vector3 NormalVector
        {
            get
            {
                return m_normal;
            }
        }

        public Vector3 P0
        {
            get
            {
                return m_p0;
            }
        }

        /// <summary>
        /// y = (A * x) + (B * z)
        /// </summary>
        /// <param name="p">A 2d point with coordinates x and z.</param>
        /// <returns>The height of the plane at the point (x,y(=height),z).</returns>
        public float CalculatePointHeightOnPlane(Vector2 p)
        {
            if (m_normal == Vector3.zero)
            {
                LogUtil.Error("Normal vector was zero, returning height=0");
                return 0;
            }
            if (m_normal.y == 0)
            {
                LogUtil.Error("Normal vector is horizontal (i.e. plane is vertical): normal=" + m_normal.ToString("G6") + ". Returning 0.");
                return 0;
            }
            // Solves n·(q - p0) = 0 for y. For example, with normal (-1,1,0) normalized, p0 at the
            // origin and p.x = 2, the height is 2.
            return m_p0.y - (m_normal.x * (p.x - m_p0.x) + m_normal.z * (p.y - m_p0.z)) / m_normal.y;
        }

        public Vector3 ConvertTo3d(Vector2 p)
        {
            // The 2D y component becomes the 3D z coordinate.
            return new Vector3(p.x, CalculatePointHeightOnPlane(p), p.y);
        }

        public List<Vector3> ConvertTo3d(List<Vector2> vert2d)
        {
            var vert3d = new List<Vector3>(vert2d.Count);
            foreach (var v in vert2d)
            {
                vert3d.Add(ConvertTo3d(v));
            }
            return vert3d;
        }

        public SimplePlane CreateDisplaced(float delta)
        {
            // For example, an upward normal and delta 5 raise the plane by 5.
            return new SimplePlane(m_normal, m_p0 + m_normal*delta);
        }
    }
}
