/*
 * Represents a 2x2 float matrix as two row vectors, with determinant, inverse, scalar scaling and
 * multiplication by a column vector.
 */
using UnityEngine;

public class Matrix2x2
{
	public Matrix2x2(float m00, float m01, float m10, float m11)
	{
		m_r1 = new Vector2(m00, m01);
		m_r2 = new Vector2(m10, m11);
	}

	public Matrix2x2(Vector2 r1, Vector2 r2)
	{
		m_r1 = r1;
		m_r2 = r2;
	}

	public Vector2 R1 
	{
		get
		{
			return m_r1;
		}
	}

	public Vector2 R2 
	{
		get
		{
			return m_r2;
		}
	}

	public float Determinant()
	{
		return m_r1.x * m_r2.y - m_r1.y * m_r2.x;
	}
	
	/// <summary>
	/// Scales the adjugate by 1/determinant: rows (2,0),(0,4) have determinant 8 and give rows
	/// (0.5,0),(0,0.25). An exactly zero determinant throws.
	/// </summary>
	public Matrix2x2 Inverse()
	{
		float determinant = Determinant();
		if(determinant == 0)
		{
			throw new System.InvalidOperationException("Determinant of Matrix2x2 == 0");
		}
		return new Matrix2x2(m_r2.y, -m_r1.y, -m_r2.x, m_r1.x) * (1f/determinant);
	}

	public static Matrix2x2 operator*(float f, Matrix2x2 m)
	{
		return m * f;
	}
	
	public static Matrix2x2 operator*(Matrix2x2 m, float f)
	{
		return new Matrix2x2(m.R1 * f, m.R2 * f);
	}
		
	/// <summary>
	/// Each output component is the dot product of one row with v.
	/// </summary>
	public static Vector2 operator*(Matrix2x2 m, Vector2 v)
	{
		return new Vector2(Vector2.Dot(m.R1, v), Vector2.Dot(m.R2, v));
	}
	
	private Vector2 m_r1;
	private Vector2 m_r2;
}
