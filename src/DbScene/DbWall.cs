using DbScene;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary> A class for intelligently representing a wall plan element. </summary> 
namespace DbScene
{
	public class DbWall : DbLineBase
	{
		/// <summary> Tells which vertices to use to construct a face of a cube given as a list of vertices corners of the cube </summary> 
		private readonly Dictionary<CubeFaceType, WallVertexType[]> WALL_FACES = new Dictionary<CubeFaceType, WallVertexType[]>()
		{
			{ CubeFaceType.Right, new WallVertexType[] { WallVertexType.Xzy, WallVertexType.xzy, WallVertexType.xzY, WallVertexType.XzY, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.Left, new WallVertexType[] { WallVertexType.xZy, WallVertexType.XZy, WallVertexType.XZY, WallVertexType.xZY, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.Bottom, new WallVertexType[] { WallVertexType.xzy, WallVertexType.Xzy, WallVertexType.X_y, WallVertexType.XZy, WallVertexType.xZy, WallVertexType.x_y } },
			{ CubeFaceType.Top, new WallVertexType[] { WallVertexType.XzY, WallVertexType.xzY, WallVertexType.x_Y, WallVertexType.xZY, WallVertexType.XZY, WallVertexType.X_Y } },
			{ CubeFaceType.BackRight, new WallVertexType[] { WallVertexType.xzy, WallVertexType.x_y, WallVertexType.x_Y, WallVertexType.xzY, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.BackLeft, new WallVertexType[] { WallVertexType.x_y, WallVertexType.xZy, WallVertexType.xZY, WallVertexType.x_Y, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.FrontRight, new WallVertexType[] { WallVertexType.X_y, WallVertexType.Xzy, WallVertexType.XzY, WallVertexType.X_Y, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.FrontLeft, new WallVertexType[] { WallVertexType.XZy, WallVertexType.X_y, WallVertexType.X_Y, WallVertexType.XZY, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.BottomRight, new WallVertexType[] { WallVertexType.xzy, WallVertexType.Xzy, WallVertexType.X_y, WallVertexType.x_y, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.BottomLeft, new WallVertexType[] { WallVertexType.x_y, WallVertexType.X_y, WallVertexType.XZy, WallVertexType.xZy, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.TopRight, new WallVertexType[] { WallVertexType.XzY, WallVertexType.xzY, WallVertexType.x_Y, WallVertexType.X_Y, WallVertexType.___, WallVertexType.___ } },
			{ CubeFaceType.TopLeft, new WallVertexType[] { WallVertexType.X_Y, WallVertexType.x_Y, WallVertexType.xZY, WallVertexType.XZY, WallVertexType.___, WallVertexType.___ } },
		};
		/// <summary> Standard wall thickness </summary> 
		public static readonly float DefaultThickness = 10 * OneCentimeter;
		/// <summary> Height of a strip </summary> 
		public static readonly float StripHeight = 5 * OneCentimeter;
		/// <summary> How much the bottom of a wall is lifted from the lowest floor, so that they are not in same plane </summary> 
		private static readonly float WallBottomToLowestFloorHeight = DbZone.FloorThickness + OneMillimeter;
		/// <summary> 2D relative corners of wall, [0,0] is "upper" left corner [0,1] is "right" side corner [1,0] is "lower" left corner and [1,1] is "lower" right corner.
		/// </summary> 
		private Vector2[,] m_wallCorner = new Vector2[2, 2] { { Vector2.zero, Vector2.zero }, { Vector2.zero, Vector2.zero } };
		/// <summary> 2D start coordinates of a wall opening (end side) relative to the wall. [End1,Left] is the Start coordinate of openingon exterior (left) side on (end1) start side of a wall  </summary> 
		private Vector2[,] m_wallEnd = new Vector2[2, 2] { { Vector2.zero, Vector2.zero }, { Vector2.zero, Vector2.zero } };
		/// <summary> Tells if the wall should be visible or hidden by another wall that is in the way  </summary> 
		private bool[,] m_wallEndVisible = new bool[2, 2] { { true, true }, { true, true } };
		/// <summary> The wall color </summary> 
		private ColorUsage m_topColor = ColorUsage.WALLTOP;
		/// <summary> The cut height for the wall, if any </summary> 
		private float? m_cutHeight = null;
		/// <summary> Material for left and right sides </summary> 
		private MaterialUsageBase[] m_material = new MaterialUsageBase[2];
		/// <summary> Tells if a 5cm strip is to be made at bottom of faces </summary> 
		private bool[] m_floorStrip = new bool[2];
		/// <summary> Tells if a 5cm strip is to be made at top of faces </summary> 
		private bool[] m_ceilingStrip = new bool[2];
		/// <summary> Doors, windows and openings on the wall </summary> 
		private List<DbWallItem> m_inWallItems = new List<DbWallItem>();
		/// <summary> Cutter surfaces </summary> 
		private Dictionary<CubeFaceType, List<List<Vector3>>> m_cutterSurfaces = new Dictionary<CubeFaceType, List<List<Vector3>>>();
		/// <summary> Bottom of the wall cube </summary> 
		private SimplePlane m_bottomOfWallPlane;
		/// <summary> Bottom of the wall cube. Not exactly bottom of wall, but equals bottom of hightest floor </summary> 
		private SimplePlane m_bottomAtHighestFloorPlane;
		/// <summary> Top of the wall cube with 5cm strip </summary> 
		private SimplePlane m_topAboveStripPlaneLeft;
		/// <summary> Top of the wall cube with 5cm strip </summary> 
		private SimplePlane m_topAboveStripPlaneRight;

		public DbWall(DbLevel dbParent, float? cutHeight)
			: base(dbParent)
		{
			this.m_cutHeight = cutHeight;
		}

		/// <summary> Parent level of this wall </summary>
		protected new DbLevel TheParent { get { return (DbLevel)base.TheParent; } }
		/// <summary> Wall thickness </summary>
		public float Thickness { get; private set; }
		/// <summary> Angle of curve for the wall or 0 for a straight wall </summary>
		public int CurveAngle { get; private set; }
		/// <summary> Height of wall </summary>
		public float MaxWallHeight
		{
			get
			{
				// A cut height is kept only where it is at or below both endpoints' heights (ExtractData), and is then the wall height
				float h = m_cutHeight != null ? m_cutHeight.Value : Mathf.Max(P1.Height, P2.Height);
				// Return relative height
				return h - Elevation;
			}
		}
		/// <summary> Get the wall's starting point </summary> 
		public float WallStart { get { return Math.Max(m_wallCorner[(int)WhichEnd.End1, (int)WhichSide.Right].x, m_wallCorner[(int)WhichEnd.End1, (int)WhichSide.Left].x); } }
		/// <summary> Get the wall's ending point </summary> 
		public float WallEnd { get { return Length + Math.Min(m_wallCorner[(int)WhichEnd.End2, (int)WhichSide.Left].x, m_wallCorner[(int)WhichEnd.End2, (int)WhichSide.Right].x); } }

		/// <summary> Sets a 2D relative vertex for the wall </summary> 
		public void SetWallCorner(WhichEnd whichEnd, WhichSide whichSide, Vector2 vertex) { m_wallCorner[(int)whichEnd, (int)whichSide] = vertex; }
		/// <summary> Sets a 2D relative vertex for the wall </summary> 
		public void SetRelativeWallCorner(WhichEnd whichEnd, WhichSide whichSide, Vector2 vertex, DbPoint p)
		{
			// Corners are stored from P1's point of view. Given P2, the end and side are swapped
			// and the vector negated to turn it into that frame.
			if (ReferenceEquals(p, P1)) {
				SetWallCorner(whichEnd, whichSide, vertex);
			} else if (ReferenceEquals(p, P2)) {
				SetWallCorner(Utils.OppositeEnd(whichEnd), Utils.OppositeSide(whichSide), -vertex);
			} else {
				throw new System.ArgumentException("Given point (" + p.ToString() + ") doesn't match either of the wall's points.");
			}
		}
		/// <summary> Sets a 2D relative start coordinate for an opening on a wall </summary>
		public void SetWallEnd(WhichEnd whichEnd, WhichSide whichSide, Vector2 vertex) { m_wallEnd[(int)whichEnd, (int)whichSide] = vertex; }
		/// <summary> Sets a 2D relative start coordinate for an opening on a wall </summary> 
		public void SetRelativeWallEnd(WhichEnd whichEnd, WhichSide whichSide, Vector2 vertex, DbPoint p)
		{
			if (ReferenceEquals(p, P1)) {
				SetWallEnd(whichEnd, whichSide, vertex);
			} else if (ReferenceEquals(p, P2)) {
				SetWallEnd(Utils.OppositeEnd(whichEnd), Utils.OppositeSide(whichSide), -vertex);
			} else {
				throw new System.ArgumentException("Given point (" + p.ToString() + ") doesn't match either of the wall's points.");
			}
		}
		/// <summary> Sets if a wallend should be visible or not </summary>
		public void SetWallEndVisible(WhichEnd whichEnd, WhichSide whichSide, bool visible) { m_wallEndVisible[(int)whichEnd, (int)whichSide] = visible; }
		/// <summary> Sets if a wallend should be visible or not </summary>
		public void SetRelativeWallEndVisible(WhichEnd whichEnd, WhichSide whichSide, bool visible, DbPoint p)
		{
			if (ReferenceEquals(p, P1)) {
				SetWallEndVisible(whichEnd, whichSide, visible);
			} else if (ReferenceEquals(p, P2)) {
				SetWallEndVisible(Utils.OppositeEnd(whichEnd), Utils.OppositeSide(whichSide), visible);
			} else {
				throw new System.ArgumentException("Given point (" + p.ToString() + ") doesn't match either of the wall's points.");
			}
		}
		/// <summary> Gets a 2D relative vertex for the wall </summary>
		public Vector2 GetWallCorner(WhichEnd whichEnd, WhichSide whichSide) { return m_wallCorner[(int)whichEnd, (int)whichSide]; }
		/// <summary> Gets a 2D relative start coordinate for an opening on a wall </summary>
		public Vector2 GetWallEnd(WhichEnd whichEnd, WhichSide whichSide) { return m_wallEnd[(int)whichEnd, (int)whichSide]; }
		/// <summary> Gets if wallend should be visible or not </summary>
		public bool GetWallEndVisible(WhichEnd whichEnd, WhichSide whichSide) { return m_wallEndVisible[(int)whichEnd, (int)whichSide]; }
		/// <summary> Gets the start coordinates of a plot vertex </summary>
		public override Vector2 GetDrawnVertex(WhichEnd whichEnd, WhichSide whichSide) { return GetWallCorner(whichEnd, whichSide); }
		/// <summary> Tells if the wall has a floor strip on given side side </summary>
		public bool HasFloorStrip(WhichSide whichSide) { return m_floorStrip[(int)whichSide]; }
		/// <summary> Tells if the wall has a ceiling strip on given side side </summary>
		public bool HasCeilingStrip(WhichSide whichSide) { return m_ceilingStrip[(int)whichSide] && (m_cutHeight == null); }

		public override bool IsInside(Vector2 p) { return Utils.IsPointInsideRotatedRectangle(p, (P1.Vec + P2.Vec) / 2, new Vector2(Length, Thickness), GetRotation()); }
		public override String ToString() { return base.ToString() + ", thickness = " + Thickness; }
		/// <summary> Calculate elevation from zone properties </summary> 
		public override void SetElevationFromZone() { Elevation = GetElevationFromZone(false) - WallBottomToLowestFloorHeight; }
		/// <summary> Calculate floor height from zone proprieties </summary> 
		public float GetFloorHeight(bool usemax)
		{
			return GetElevationFromZone(usemax) - Elevation;
		}
		/// <summary> Calculate floor height from zone proprieties </summary> 
		public float GetFloorHeight(WhichSide whichSide)
		{
			return GetElevationFromZone(whichSide) - Elevation;
		}
		/// <summary>Reads needed info from a given XML-document</summary> 
		protected override void ExtractData(XMLMiniReader.XMLNode wallData)
		{
			base.ExtractData(wallData);
			// A wall with an end below the cut height keeps its own top; elsewhere the cut is the top.
			if (m_cutHeight != null && m_cutHeight.Value > Mathf.Min(P1.Height, P2.Height)) m_cutHeight = null;

			// Extract thickness data
			Thickness = Convert.ToSingle(wallData.GetValue("THICKNESS>0>_text") ?? "0") * DbScene.DbBase.ScaleFactor;
			// Extract curve angle data
			CurveAngle = wallData.GetValue("HAS_CURVE>0>_text") == "true" ? Convert.ToInt32(wallData.GetValue("CURVE_ANGLE>0>_text") ?? "0") : 0;
			// Set wall coordinates
			SetWallCorner(WhichEnd.End1, WhichSide.Left, Vector2.up * Thickness / 2);
			// The initial corners are square, at plus and minus half the thickness from the centre
			// line. The Set*Corner calls can later move them to meet adjoining walls.
			SetWallCorner(WhichEnd.End1, WhichSide.Right, -Vector2.up * Thickness / 2);
			SetWallCorner(WhichEnd.End2, WhichSide.Left, Vector2.up * Thickness / 2);
			SetWallCorner(WhichEnd.End2, WhichSide.Right, -Vector2.up * Thickness / 2);
			// Add openings
			CreateWindows(wallData);
			CreateDoors(wallData);
			CreateOpenings(wallData);
			// Note starting and ending offsets
			SetMaterial(WhichSide.Left, wallData.GetNode("LEFT_SIDE>0"));
			SetMaterial(WhichSide.Right, wallData.GetNode("RIGHT_SIDE>0"));
			// Extract color id data
			string colorId = wallData.GetValue("WALL_TOP_COLOR>0>_text");
			if (!String.IsNullOrEmpty(colorId)) {
				m_topColor = new ColorUsage(colorId, MaterialUsageBase.SELF_ILLUM_WALL);
			}
		}
		/// <summary> Returns the name for the game object that will be created from this item </summary> 
		protected override string GetTransformName(string origName) { return base.GetTransformName(origName) + "_Wall"; }
		/// <summary> Extracts needed id number from a given node </summary> 
		protected override ulong GetId(XMLMiniReader.XMLNode wallData) { return Convert.ToUInt64(wallData.GetValue("WALL_ID>0>_text")); }
		/// <summary> Extracts needed point from level using given node </summary>
		protected override DbPoint GetP1(XMLMiniReader.XMLNode wallData) { return (TheParent.GetDbPoint(Convert.ToUInt64(wallData.GetValue("STARTS_AT>0>_text")))); }
		/// <summary> Extracts needed point from level using given node </summary>
		protected override DbPoint GetP2(XMLMiniReader.XMLNode wallData) { return (TheParent.GetDbPoint(Convert.ToUInt64(wallData.GetValue("ENDS_AT>0>_text")))); }
		/// <summary> Number greater is prepared later </summary> 
		protected override int GetPreparationOrder() { return (int)PreparationOrder.DbWall; }
		/// <summary> Performs the preparation done by DbItem </summary> 
		protected override void PrepareSelf()
		{
			// Threed point calculation 
			base.PrepareSelf();
			// Prepare planes calculated from above and below faces
			PrepareTopAndBottomPlanes();
			// Prepare strips
			SetStrips(WhichSide.Left);
			SetStrips(WhichSide.Right);
			// Add faces
			MaterialUsageBase ml = GetMaterial(WhichSide.Left);
			MaterialUsageBase mr = GetMaterial(WhichSide.Right);
			string lid = "wall";
			string rid = "wall";
			// Identity comparison with the OUTERWALL instance marks exterior sides, so a different
			// object with equal content would not get the exterior name.
			if (ml == ColorUsage.OUTERWALL) { lid += "_exterior"; }
			if (mr == ColorUsage.OUTERWALL) { rid += "_exterior"; }
			AddWallPlane(CubeFaceType.Right, rid, rid + "_right", mr);
			AddWallPlane(CubeFaceType.Left, lid, lid + "_left", ml);
			AddWallPlane(CubeFaceType.Bottom, "wall", "wall_bottom", ColorUsage.ENDS);
			AddWallPlane(CubeFaceType.Top, "top", "top_wall", m_topColor);
			// A wall end that is hidden takes the wall-top colour and not the side material.
			AddWallPlane(CubeFaceType.BackRight, "wall", "wall_back_right", GetWallEndVisible(WhichEnd.End1, WhichSide.Right) ? mr : ColorUsage.WALLTOP);
			AddWallPlane(CubeFaceType.BackLeft, "wall", "wall_back_left", GetWallEndVisible(WhichEnd.End1, WhichSide.Left) ? ml : ColorUsage.WALLTOP);
			AddWallPlane(CubeFaceType.FrontRight, "wall", "wall_front_right", GetWallEndVisible(WhichEnd.End2, WhichSide.Right) ? mr : ColorUsage.WALLTOP);
			AddWallPlane(CubeFaceType.FrontLeft, "wall", "wall_front_left", GetWallEndVisible(WhichEnd.End2, WhichSide.Left) ? ml : ColorUsage.WALLTOP);
			// Holes must come after the planes, since the hole faces need the top planes built by
			// PrepareTopAndBottomPlanes.
			AddInsideOfHoles();
		}
		/// <summary> Create all the windows </summary> 
		private void CreateWindows(XMLMiniReader.XMLNode wallData)
		{
			// Get matching object
			XMLMiniReader.XMLNodeList windows = wallData.GetNodeList("WINDOW_ON_WALL");
			if (windows == null) {
				return;
			}

			// A bad item is logged and skipped, so the wall is still built without it.
			foreach (XMLMiniReader.XMLNode window in windows) {
				try {
					// Try to create object
					DbWindow item = new DbWindow(this);
					item.Init(window);
					// Add created object to win wall item list
					m_inWallItems.Add(item);
					// Add created object to child object list
					this.AddChild(item);
				} catch (System.ArgumentException ex) {
					LogUtil.Error("Failed to create window. Exception: " + ex);
				}
			}
		}
		/// <summary> Create all the doors </summary> 
		private void CreateDoors(XMLMiniReader.XMLNode wallData)
		{
			// Get matching object
			XMLMiniReader.XMLNodeList doors = wallData.GetNodeList("DOOR_ON_WALL");
			if (doors == null) {
				return;
			}

			foreach (XMLMiniReader.XMLNode door in doors) {
				try {
					// Try to create object
					DbDoor item = new DbDoor(this);
					item.Init(door);
					// Add created object to win wall item list
					m_inWallItems.Add(item);
					// Add created object to child object list
					this.AddChild(item);
				} catch (System.ArgumentException ex) {
					LogUtil.Error("Failed to create door. Exception: " + ex);
				}
			}
		}
		/// <summary> Create all the openings </summary> 
		private void CreateOpenings(XMLMiniReader.XMLNode wallData)
		{
			// Get matching object
			XMLMiniReader.XMLNodeList openings = wallData.GetNodeList("OPENING_ON_WALL");
			if (openings == null) {
				return;
			}

			foreach (XMLMiniReader.XMLNode opening in openings) {
				try {
					// Try to create object
					DbOpening item = new DbOpening(this);
					item.Init(opening);
					// Add created object to win wall item list
					m_inWallItems.Add(item);
					// Add created object to child object list
					this.AddChild(item);
				} catch (System.ArgumentException ex) {
					LogUtil.Error("Failed to create opening. Exception: " + ex);
				}
			}
		}
		private void SetMaterial(WhichSide whichSide, XMLMiniReader.XMLNode side)
		{
			m_material[(int)whichSide] = Utils.CreateMaterialOrColor(side, string.Empty, MaterialUsageBase.SELF_ILLUM_WALL);
		}
		/// <summary>
		/// An explicit side material wins. Otherwise the adjoining zone's wall material is used,
		/// and a side with no zone is treated as exterior.
		/// </summary>
		private MaterialUsageBase GetMaterial(WhichSide whichSide)
		{
			if (m_material[(int)whichSide] != null) {
				return m_material[(int)whichSide];
			}
			DbZone z = GetZone(whichSide);
			if (z == null) {
				return TheParent.ExteriorWallMaterial ?? ColorUsage.OUTERWALL;
			} else {
				return z.WallMaterial;
			}
		}
		private void PrepareTopAndBottomPlanes()
		{
			m_bottomOfWallPlane = new SimplePlane(Vector3.up, Vector3.zero);
			m_bottomAtHighestFloorPlane = new SimplePlane(Vector3.up, Vector3.up * GetFloorHeight(true));

			// A cut height gives one flat top shared by both sides.
			if (m_cutHeight != null) {
				m_topAboveStripPlaneLeft = new SimplePlane(Vector3.up, Vector3.up * (m_cutHeight.Value - Elevation));
				m_topAboveStripPlaneRight = m_topAboveStripPlaneLeft;
			} else {
				Quaternion q = Quaternion.AngleAxis(-GetRotation(), Vector3.up);
				Vector3 p0 = Vector3.up * (P1.Height - Elevation);

				SideUnit suleft = this.GetSide(WhichSide.Left).SideUnit;
				SideUnit suright = this.GetSide(WhichSide.Right).SideUnit;

				if (suleft.Zone != null && suleft.Zone.isCeilingVisible) {
					m_topAboveStripPlaneLeft = new SimplePlane(q * suleft.CeilingPlane.NormalVector, p0);
				}

				if (suright.Zone != null && suright.Zone.isCeilingVisible) {
					// Sides sharing a zone or a ceiling slope share one plane object. AddWallPlane
					// relies on that reference equality to build a single top face.
					if (suleft.Zone != null && suleft.Zone.isCeilingVisible && (suright.Zone == suleft.Zone || suright.CeilingPlane.NormalVector == suleft.CeilingPlane.NormalVector)) {
						m_topAboveStripPlaneRight = m_topAboveStripPlaneLeft;
					} else {
						m_topAboveStripPlaneRight = new SimplePlane(q * suright.CeilingPlane.NormalVector, p0);
					}
				}

				// A zero normal on a plane in the same zone is read as a ceiling fold inside the
				// wall span. Both sides are then rebuilt from the zone ceiling, measured at P1.
				if (suleft.Zone != null && suright.Zone != null && suleft.Zone == suright.Zone) {
					if ((m_topAboveStripPlaneLeft != null && m_topAboveStripPlaneLeft.NormalVector == Vector3.zero) ||
						(m_topAboveStripPlaneRight != null && m_topAboveStripPlaneRight.NormalVector == Vector3.zero)) {
						// Ceiling plane is sticking out somewhere between the two endpoints of this wall
						// The fold should be treated as a separate plane and not mixed with ceiling planes at the ends
						m_topAboveStripPlaneRight = new SimplePlane(q * suright.Zone.CeilingPlane.NormalVector, Vector3.up * (suright.Zone.CeilingPlane.CalculatePointHeightOnPlane(P1.Vec) - Elevation));
						m_topAboveStripPlaneLeft = new SimplePlane(q * suleft.Zone.CeilingPlane.NormalVector, Vector3.up * (suleft.Zone.CeilingPlane.CalculatePointHeightOnPlane(P1.Vec) - Elevation));
					}
				}

				// A side without a visible ceiling borrows the other side's plane.
				if (m_topAboveStripPlaneLeft == null && m_topAboveStripPlaneRight != null) {
					m_topAboveStripPlaneLeft = m_topAboveStripPlaneRight;
				} else if (m_topAboveStripPlaneRight == null && m_topAboveStripPlaneLeft != null) {
					m_topAboveStripPlaneRight = m_topAboveStripPlaneLeft;
				} else if ((m_topAboveStripPlaneLeft == null && m_topAboveStripPlaneRight == null) || (suleft.Zone == null && suright.Zone == null)) {
					// Neither side is suited or there are no ceilings on either sides, just use wall top plane
					float ln = this.Length;
					float dh = (this.P2.Height - this.P1.Height);

					// The normal (-dh, ln) is at right angles to the wall's rise from P1 to P2.
					// Example: Length 4 and rise 1 give (-1, 4, 0), a plane through P1's relative
					// height.
					Vector3 normal = new Vector3(-dh, ln, 0f);
					Vector3 point = Vector3.up * (this.P1.Height - Elevation);

					m_topAboveStripPlaneLeft = new SimplePlane(normal, point);
					m_topAboveStripPlaneRight = m_topAboveStripPlaneLeft;
				}
			}
		}

		/// <summary> Add faces to a cube given by its corner points</summary> 
		private void AddWallPlane(CubeFaceType cubeFace, String type, String name, MaterialUsageBase material)
		{
			// Different top planes per side split the top into two halves, each joined to its own
			// centre line.
			if (cubeFace == CubeFaceType.Top && m_topAboveStripPlaneLeft != m_topAboveStripPlaneRight) {
				// Left and right sides have different ceilings needing their own strips
				AddWallPlane(CubeFaceType.TopLeft, type, name + "_left", material);
				AddWallPlane(CubeFaceType.TopRight, type, name + "_right", material);
				return;
			}

			bool sideIsLeft = cubeFace == CubeFaceType.Left || cubeFace == CubeFaceType.FrontLeft || cubeFace == CubeFaceType.BackLeft;
			bool sideIsRight = cubeFace == CubeFaceType.Right || cubeFace == CubeFaceType.FrontRight || cubeFace == CubeFaceType.BackRight;

			SimplePlane bottomPlane = m_bottomOfWallPlane;
			SimplePlane bottomPlaneNoStrip = m_bottomOfWallPlane;
			// The top plane is raised by 0.0005 so its faces sit above the cutter surfaces of wall
			// foldings; the right-hand and TopRight faces take m_topAboveStripPlaneRight as is,
			// without this lift.
			SimplePlane topPlane = m_topAboveStripPlaneLeft.CreateDisplaced(0.0005f); // Displace so that it's always on top of wall foldings cutter surfaces
			if (sideIsRight || cubeFace == CubeFaceType.TopRight) {
				topPlane = m_topAboveStripPlaneRight;
			}
			SimplePlane topPlaneNoStrip = topPlane;

			float vCoord = 0;
			if (sideIsLeft || sideIsRight) {
				// Side faces start their V coordinate at minus the floor lift, so texture height
				// is measured from the lowest floor and not from the wall bottom.
				vCoord = -WallBottomToLowestFloorHeight;
			}

			// The floor strip covers the bottom up to the side's floor height plus 5 cm. The main
			// face starts above it, and vCoord moves by the same height so the texture stays
			// continuous.
			if ((sideIsLeft && HasFloorStrip(WhichSide.Left)) || (sideIsRight && HasFloorStrip(WhichSide.Right))) {
				float height = GetFloorHeight((sideIsLeft) ? WhichSide.Left : WhichSide.Right) + StripHeight;
				bottomPlaneNoStrip = bottomPlane.CreateDisplaced(height);
				vCoord += height;

				AddDrawVertices(cubeFace, "strip", "strip_" + name + "_bottom", ColorUsage.STRIP, bottomPlane, bottomPlaneNoStrip, 0f);
			}

			// The ceiling strip is the top 5 cm below the top plane. HasCeilingStrip is false
			// whenever a cut height is set.
			if ((sideIsLeft && HasCeilingStrip(WhichSide.Left)) || (sideIsRight && HasCeilingStrip(WhichSide.Right))) {
				topPlaneNoStrip = topPlane.CreateDisplaced(-StripHeight);

				AddDrawVertices(cubeFace, "strip", "strip_" + name + "_top", ColorUsage.STRIP, topPlaneNoStrip, topPlane, 0f);
			}

			AddDrawVertices(cubeFace, type, name, material, bottomPlaneNoStrip, topPlaneNoStrip, vCoord);
		}
		/// <summary> Add vertices to DrawFace for a plane </summary> 
		private void AddDrawVertices(CubeFaceType cubeFace, String type, string name, MaterialUsageBase material, SimplePlane bottomPlane, SimplePlane topPlane, float vCoord)
		{
			// Get face vertices
			List<Vector3> face = GetSurf(cubeFace, bottomPlane, topPlane, 0, Length, GetWallCorner(WhichEnd.End1, WhichSide.Right), GetWallCorner(WhichEnd.End1, WhichSide.Left), GetWallCorner(WhichEnd.End2, WhichSide.Right), GetWallCorner(WhichEnd.End2, WhichSide.Left));
			// Get base coordinates depending on side
			float baseU = 0;
			// Only the long side faces use the side start as U origin, so textures line up along
			// connected sides.
			if (cubeFace == CubeFaceType.Right) {
				baseU = GetSide(WhichSide.Right).SideStart;
			} else if (cubeFace == CubeFaceType.Left) {
				baseU = GetSide(WhichSide.Left).SideStart;
			}
			// Get vertex offset
			Vector2 vertexOffset = new Vector2(baseU, vCoord);
			// Create plane
			name = name + "_wall" + Id;
			bool flipFace = false;
			bool supportCutOutSurf = true;

			AddSurface(new TessPlane(face, flipFace, type, name, material, vertexOffset, GetCutterSurfaces(cubeFace), supportCutOutSurf));
		}
		/// <summary> Gets a surface from a internal face which can be returned by GetWallFace </summary> 
		private List<Vector3> GetSurf(CubeFaceType cubeFace, SimplePlane bottomPlane, SimplePlane topPlane, float off0, float off1, Vector2 R1, Vector2 L1, Vector2 R2, Vector2 L2)
		{
			List<Vector3> surf = new List<Vector3>();
			// The off0 and off1 offsets move the x = 0 and x = Length ends along the wall. Cutter
			// surfaces pass the punch offsets here, which lets the same face table shape holes.
			Vector2 off_dv0 = Vector2.right * off0;
			Vector2 off_dv1 = Vector2.right * off1;
			// Each face entry has six slots and ___ slots add nothing, so four-slot faces give
			// quads and Bottom and Top give hexagons through the wall's centre line.
			for (int i = 0; i < 6; i++) {
				switch (WALL_FACES[cubeFace][i]) {
					case WallVertexType.___:
						break;
					case WallVertexType.xzy:
						surf.Add(bottomPlane.ConvertTo3d(off_dv0 + R1));
						break;
					case WallVertexType.xzY:
						surf.Add(topPlane.ConvertTo3d(off_dv0 + R1));
						break;
					case WallVertexType.xZy:
						surf.Add(bottomPlane.ConvertTo3d(off_dv0 + L1));
						break;
					case WallVertexType.xZY:
						surf.Add(topPlane.ConvertTo3d(off_dv0 + L1));
						break;
					case WallVertexType.Xzy:
						surf.Add(bottomPlane.ConvertTo3d(off_dv1 + R2));
						break;
					case WallVertexType.XzY:
						surf.Add(topPlane.ConvertTo3d(off_dv1 + R2));
						break;
					case WallVertexType.XZy:
						surf.Add(bottomPlane.ConvertTo3d(off_dv1 + L2));
						break;
					case WallVertexType.XZY:
						surf.Add(topPlane.ConvertTo3d(off_dv1 + L2));
						break;
					case WallVertexType.x_y:
						surf.Add(bottomPlane.ConvertTo3d(off_dv0));
						break;
					case WallVertexType.x_Y:
						surf.Add(topPlane.ConvertTo3d(off_dv0));
						break;
					case WallVertexType.X_y:
						surf.Add(bottomPlane.ConvertTo3d(off_dv1));
						break;
					case WallVertexType.X_Y:
						surf.Add(topPlane.ConvertTo3d(off_dv1));
						break;
					default:
						throw new System.InvalidOperationException("Invalid WallVertexType: " + WALL_FACES[cubeFace][i].ToString());
				}
			}
			return surf;
		}
		/// <summary> Gets cut-surfaces for faces </summary> 
		private List<List<Vector3>> GetCutterSurfaces(CubeFaceType cubeFace)
		{
			// Cutter surfaces are computed once per face and cached. Items added to m_inWallItems
			// after the first call for a face are not reflected for that face.
			if (!m_cutterSurfaces.ContainsKey(cubeFace)) {
				List<List<Vector3>> cutterSurfaces = new List<List<Vector3>>();

				// Half the thickness gives the z of the left face. The right face takes the
				// negative, so a 10 cm wall puts its faces at +5 cm and -5 cm.
				float leftOffset = 0.5f * Thickness;
				float rightOffset = -leftOffset;
				bool isSideFace = (cubeFace == CubeFaceType.Left || cubeFace == CubeFaceType.Right);

				foreach (DbWallItem wallItem in m_inWallItems) {
					if (isSideFace && wallItem.GetCutterSurfaces() != null) {
						foreach (List<Vector2> cutterSurf in wallItem.GetCutterSurfaces()) {
							List<Vector3> newCutterSurface = new List<Vector3>(cutterSurf.Count);
							foreach (Vector2 cSurfPoint in cutterSurf) {
								Vector3 newCSurfPoint = wallItem.TransformPoint(new Vector3(cSurfPoint.x, cSurfPoint.y, 0));
								// Apply the wall's thickness to the point
								newCSurfPoint.z = cubeFace == CubeFaceType.Left ? leftOffset : rightOffset;
								newCutterSurface.Add(newCSurfPoint);
							}
							// wall items on other side, and wall items on both sides, are flipped drastically
							if ((cubeFace == CubeFaceType.Right) ^ wallItem.IsOnOtherSide ^ wallItem.IsFlipped) {
								newCutterSurface.Reverse();
							}
							cutterSurfaces.Add(newCutterSurface);
						}
					} else {
						bool punchBackLeft;
						punchBackLeft = cubeFace == CubeFaceType.BackLeft && wallItem.CutWallends || cubeFace == CubeFaceType.FrontLeft && wallItem.CutWallends || cubeFace == CubeFaceType.TopLeft && wallItem.CutWalltop;
						bool punchBackRight;
						punchBackRight = cubeFace == CubeFaceType.BackRight && wallItem.CutWallends || cubeFace == CubeFaceType.FrontRight && wallItem.CutWallends || cubeFace == CubeFaceType.TopRight && wallItem.CutWalltop || cubeFace == CubeFaceType.Top && wallItem.CutWalltop;

						if (isSideFace || punchBackLeft || punchBackRight) {
							Vector2 offset0 = new Vector2(0, rightOffset);
							Vector2 offset1 = new Vector2(0, leftOffset);

							SimplePlane topPlane;
							if (wallItem.CutWalltop) {
								if (isSideFace) {
									// Make a high plane (as this is the test if the item is on side and we need it to be cut off the side always)
									float h = Mathf.Max(this.MaxWallHeight * 10, 10000 * ScaleFactor);
									topPlane = new SimplePlane(Vector3.up, Vector3.up * h);
								} else {
									topPlane = punchBackLeft ? m_topAboveStripPlaneLeft : m_topAboveStripPlaneRight;
									// On top faces the cutter spans twice the thickness across the
									// wall, from -Thickness to +Thickness, so it reaches past both
									// side edges.
									if (cubeFace == CubeFaceType.Top || cubeFace == CubeFaceType.TopLeft || cubeFace == CubeFaceType.TopRight) {
										offset0 *= 2;
										offset1 *= 2;
									}
								}
							} else {
								// An item that does not cut the top is punched only up to its
								// PunchElevation1.
								topPlane = new SimplePlane(Vector3.up, Vector3.up * wallItem.PunchElevation1);
							}
							// The hole bottom is never below the highest floor, so an item set
							// lower still starts at floor level.
							SimplePlane bottomPlane = m_bottomOfWallPlane.CreateDisplaced(Mathf.Max(wallItem.PunchElevation0, GetFloorHeight(true)));

							// An item that cuts the wall ends is punched along the whole length, 0
							// to Length, and not just between its own offsets.
							float minCutOff = wallItem.CutWallends ? 0 : wallItem.PunchOffset0;
							float maxCutOff = wallItem.CutWallends ? Length : wallItem.PunchOffset1;

							cutterSurfaces.Add(GetSurf(cubeFace, bottomPlane, topPlane, minCutOff, maxCutOff, offset0, offset1, offset0, offset1));
						}
					}
				}
				m_cutterSurfaces[cubeFace] = cutterSurfaces;
			}
			return m_cutterSurfaces[cubeFace];
		}
		/// <summary> Make sure both end points end up in the slice between positiveWallFace and negativeWallFace. Return false if the line lies entirely outside this slice </summary> 
		private bool KeepLineInsideWall(ref Vector3 p0, ref Vector3 p1, SimplePlane bottomPlane, SimplePlane topPlane)
		{
			// Slice dimensions
			float epsilon = 0.0001f;
			float area1 = epsilon;
			float area2 = Length - epsilon;
			float thickness = 0.00005f;
			float thickArea1 = thickness;
			float thickArea2 = Length - thickness;

			// Faces (both wall slice faces)
			SimplePlane[] wallFaces = new SimplePlane[] { bottomPlane.CreateDisplaced(epsilon), topPlane.CreateDisplaced(-epsilon) };
			SimplePlane[] thickWallFaces = new SimplePlane[] { bottomPlane.CreateDisplaced(thickness), topPlane.CreateDisplaced(-thickness) };

			// Calculate the line properties
			Vector3 lineDir = p1 - p0;

			// Get the length-params for the cut points
			List<float> lineInsideParams = new List<float>(6); // At most two wallFace cut points and four end vertex cut points
			lineInsideParams.Add(0);
			lineInsideParams.Add(1);
			// Compare with wall end planes
			if (lineDir.x != 0) { // Cannot be "parallel" to face plane
				lineInsideParams.Add((area1 - p0.x) / lineDir.x);
				lineInsideParams.Add((area2 - p0.x) / lineDir.x);
			}
			// Compare with wall face planes
			foreach (SimplePlane wallFace in wallFaces) {
				float lineToFaceAngle = Vector3.Dot(wallFace.NormalVector, lineDir);
				if (lineToFaceAngle != 0) { // Cannot be "parallel" to face plane
					lineInsideParams.Add(Vector3.Dot(wallFace.NormalVector, wallFace.P0 - p0) / lineToFaceAngle);
				}
			}

			// Get the cut points
			List<float> cutInsideParams = new List<float>(6);

			// Candidate params in [0,1] are kept only if the point lies inside a slice 0.00005
			// thick and between the floor and the top. The tested bounds are tighter than the
			// 0.0001 cut planes, so a point exactly on a cut plane still counts as inside.
			foreach (float param in lineInsideParams) {
				// Filter out the parameters that have already been considered
				// Also filter out the points that wouldn't cut the wall segment
				if (param >= 0 && param <= 1 && !cutInsideParams.Contains(param)) {
					Vector3 p = p0 + param * lineDir;
					float h = thickWallFaces[0].CalculatePointHeightOnPlane(new Vector2(p.x, p.z));
					float H = thickWallFaces[1].CalculatePointHeightOnPlane(new Vector2(p.x, p.z));
					if (p.x >= thickArea1 && p.x <= thickArea2 && p.y >= h && p.y <= H) {
						cutInsideParams.Add(param);
					}
				}
			}

			// Exit if line never enters wall slice
			if (cutInsideParams.Count < 2) {
				return false;
			}

			// Calculate and set the line points
			float pa = Mathf.Min(cutInsideParams[0], cutInsideParams[1]);
			float pA = Mathf.Max(cutInsideParams[0], cutInsideParams[1]);

			if (pa == 0f && pA == 1f) {
				return true;
			}

			// p1 is set before p0 because both are computed from the original p0.
			p1 = p0 + (pA * lineDir);
			p0 = p0 + (pa * lineDir);

			return true;
		}
		/// <summary> Adds faces to the inside of the wall holes using the data from cutterSurfaces </summary> 
		private void AddInsideOfHoles()
		{
			int i = 0;
			List<Vector3> insideHole;
			string name = "_wall" + Id; // Need to get it here because ToString returns type etc
			ColorUsage c = ColorUsage.INSIDE_HOLE;
			Vector2 vertOff = Vector2.zero;
			bool flipFace = true;
			// Hole inner faces are built from the Right-face cutters only. Each cutter edge is
			// swept across the wall at 0, half and full thickness, and each of the three lines is
			// clipped to the wall volume.
			foreach (List<Vector3> cutterSurf in GetCutterSurfaces(CubeFaceType.Right)) {
				// Type inside
				string theName = "wall_hole" + (i++) + "_insidesurf";

				for (int j = 0; j < cutterSurf.Count; j++) {
					Vector3 p0 = cutterSurf[j];
					// The modulo closes the loop, so the last point joins the first.
					Vector3 p1 = cutterSurf[(j + 1) % cutterSurf.Count];
					Vector3 p0b = p0 + (Vector3.forward * 0.5f * Thickness);
					Vector3 p1b = p1 + (Vector3.forward * 0.5f * Thickness);
					Vector3 p0c = p0 + (Vector3.forward * Thickness);
					Vector3 p1c = p1 + (Vector3.forward * Thickness);

					// The two lines on the right half are clipped against the right top plane, and
					// the line on the far face against the left top plane. This lets the hole
					// follow different ceilings on each side.
					bool result0 = KeepLineInsideWall(ref p0, ref p1, m_bottomAtHighestFloorPlane, m_topAboveStripPlaneRight);
					bool result1 = KeepLineInsideWall(ref p0b, ref p1b, m_bottomAtHighestFloorPlane, m_topAboveStripPlaneRight);
					bool result2 = KeepLineInsideWall(ref p0c, ref p1c, m_bottomAtHighestFloorPlane, m_topAboveStripPlaneLeft);

					// An edge is skipped unless all three clipped lines are valid, so holes
					// crossing the wall top get no inside face there.
					if (result0 && result1 && result2) {
						insideHole = new List<Vector3>(6);
						insideHole.Add(p0);
						insideHole.Add(p1);
						insideHole.Add(p1b);
						insideHole.Add(p1c);
						insideHole.Add(p0c);
						insideHole.Add(p0b);

						Vector3 edgeDir = p1 - p0;
						// The normal is the edge direction turned a quarter turn in the XY plane.
						Vector3 normalLeft = new Vector3(edgeDir.y, -edgeDir.x, 0);
						AddSurface(new TessPlane(insideHole, normalLeft, "wall", theName + j + name, c, vertOff, null, flipFace));
					}
				}
			}
		}
		/// <summary> Set the strips </summary> 
		private void SetStrips(WhichSide whichSide)
		{
			DbZone z = GetZone(whichSide);
			m_floorStrip[(int)whichSide] = (z != null && z.FloorStrip);
			m_ceilingStrip[(int)whichSide] = (z != null && z.CeilingStrip);
		}
	}
}
