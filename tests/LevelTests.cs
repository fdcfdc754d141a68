using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DbScene;
using UnityEngine;
using Xunit;

// Issue 4: a level's XML becomes its 3D scene (LoadLevel + DbLevel and the DbScene classes).
public class LevelTests
{
	const string Urls = "http://dev.project.example/?service=get_profile&id=1&ts=20130613100442";

	/// The levels of the stand-in server's house project (L1 ground floor, L2 upper floor).
	static string HouseLevel(int index)
	{
		string house = File.ReadAllText(Path.Combine(StandInServer.FindDataDir(), "public", "projects", "house.xml"));
		return Regex.Matches(house, "<LEVEL_DETAILS>.*?</LEVEL_DETAILS>", RegexOptions.Singleline)[index].Value;
	}

	/// A level with points 1.. at the given plan coordinates (cm) and the given walls and zones.
	static string Plan(int[] xy, string rest)
	{
		string xml = "<LEVEL_DETAILS><LEVEL_KEY>T</LEVEL_KEY><HEIGHT>250</HEIGHT><GEOMETRY>";
		for (int i = 0; i < xy.Length / 2; ++i)
			xml += "<FLOOR_POINT><POINT_ID>" + (i + 1) + "</POINT_ID><POINT><X>" + xy[2 * i] + "</X><Y>" + xy[2 * i + 1] + "</Y></POINT></FLOOR_POINT>";
		return xml + rest + "</GEOMETRY></LEVEL_DETAILS>";
	}

	static string Wall(int id, int from, int to, int thickness, string items = "")
	{
		return "<WALL_DATA><WALL_ID>" + id + "</WALL_ID><STARTS_AT>" + from + "</STARTS_AT><ENDS_AT>" + to + "</ENDS_AT><THICKNESS>"
			+ thickness + "</THICKNESS>" + items + "</WALL_DATA>";
	}

	/// Sends the level as the page does and waits until it is shown (or its error box shows); returns
	/// what `scene` lists.
	static string Page(Host host, string levelXml, params string[] before)
	{
		string file = Path.Combine(Path.GetTempPath(), "level-" + Guid.NewGuid().ToString("N") + ".xml");
		File.WriteAllText(file, levelXml);
		host.Do(before);
		host.Do("send LoadObject SetProfileUrl " + Urls, "send LoadObject SetItemBaseUrl http://dev.item.example/",
			"send LoadObject SetUnityBaseUrl http://dev.unity.example/", "send LoadObject SetLevelDetails @" + file, "send LoadObject Play");
		File.Delete(file);
		Shown(host);
		return host.Do("scene");
	}

	/// Waits until the level load has ended: shown with its items, or its error box up.
	static void Shown(Host host)
	{
		string log = "";
		host.Until(() => (log += host.Do("log")).Contains("Completed ShowLevel") || host.Active("_ShowLevelErrorBox"));
	}

	/// Builds a level straight through DbLevel, as LoadLevel.ShowLevel does, with the server's item infos
	/// and a product loader that only records the items (no downloads).
	static DbLevel Build(string levelXml, float? cutHeight = null)
	{
		EngineLoop.Reset();
		var loader = new GameObject("loader").AddComponent<DbProductLoader>();
		loader.LoadItemsImmediately = false;
		loader.LoadFixturesImmediately = false;
		loader.LoadMaterialsImmediately = false;
		DbItemBase.DbProductLoaderInstance = loader;
		DbMaterialUsage.DbProductLoaderInstance = loader;
		DbItemBase.ItemInfoLoaderInstance = null;
		DbItemBase.ClearItemInfos();
		foreach (string file in Directory.GetFiles(Path.Combine(StandInServer.FindDataDir(), "items")))
			DbItemBase.AddItemInfoNode(XMLMiniReader.XMLParser.Parse(File.ReadAllText(file)).GetNode("GET_ITEM_INFO_RSP>0"));
		var level = new DbLevel(new GameObject("_WholeScene").transform, cutHeight, null, null);
		level.Init(XMLMiniReader.XMLParser.Parse(levelXml).GetNode("LEVEL_DETAILS>0"));
		level.Prepare();
		return level;
	}

	static MeshFilter Mesh(DbLevel level, string name)
	{
		return level.MainTransform.GetComponentsInChildren<MeshFilter>().FirstOrDefault(m => m.name == name);
	}

	static Vector3[] World(MeshFilter m)
	{
		return m.sharedMesh.vertices.Select(v => m.transform.TransformPoint(v)).ToArray();
	}

	/// The world triangles of a mesh, each as its three corners.
	static List<Vector3[]> Triangles(MeshFilter m)
	{
		Vector3[] v = World(m);
		int[] t = m.sharedMesh.triangles;
		var list = new List<Vector3[]>();
		for (int i = 0; i < t.Length; i += 3)
			list.Add(new[] { v[t[i]], v[t[i + 1]], v[t[i + 2]] });
		return list;
	}

	static float Area(IEnumerable<Vector3[]> triangles)
	{
		return triangles.Sum(t => Vector3.Cross(t[1] - t[0], t[2] - t[0]).magnitude / 2);
	}

	/// The direction a triangle's front faces (the engine draws it seen from there).
	static Vector3 Front(Vector3[] t)
	{
		return Vector3.Cross(t[1] - t[0], t[2] - t[0]).normalized;
	}

	static Vector3 Centre(Vector3[] t)
	{
		return (t[0] + t[1] + t[2]) / 3;
	}

	static Material MaterialOf(DbLevel level, string name)
	{
		return Mesh(level, name).GetComponent<MeshRenderer>().sharedMaterial;
	}

	[Fact]
	public void PageLevelIsBuiltUnderTheWholeSceneWithItsItems()
	{
		Host host = Stage.Open("viewer");
		string scene = Page(host, HouseLevel(0));
		Assert.Contains("DbLevel_Level/DbWall_LineBase13_Wall/wall_wall_left_wall13: 9 vertices, 9 triangles", scene);	// window hole
		Assert.Contains("DbWall_LineBase13_Wall/wall_wall_hole0_insidesurf", scene);
		Assert.Contains("DbDivider_LineBase20_Divider/wall_floorside_divider20", scene);
		Assert.Contains("DbZone_zone2/ceiling_ceiling_zone2", scene);
		Assert.Contains("DbZone_zone1/floor_floor_zone1: 4 vertices, 2 triangles, material floor_oak", scene);
		Assert.Contains("DbDoor_door_1_WallItem_Door/transObj_adjustRotation/door_1(Clone)", scene);
		Assert.Contains("DbStairs_stairs_1_Stairs/transObj_adjustRotation/stairs_1(Clone)/steps", scene);
		Assert.Contains("DbCeilingItem_lamp_1_CeilingItem/transObj_adjustRotation/lamp_1(Clone)/shade", scene);
		Assert.Matches(@"bounds: center \([-\d.]+, [-\d.]+, [-\d.]+\) size \(7\.\d+, [\d.]+, 5\.4\)", scene);
	}

	[Fact]
	public void WallHeightSentFirstCutsTheWallsAndLeavesTheCeilingsOut()
	{
		Host host = Stage.Open("viewer");
		string scene = Page(host, HouseLevel(0), "send LoadObject SetWallHeight 150");
		Assert.Contains("DbWall_LineBase16_Wall/top_top_wall_wall16: 8 vertices", scene);	// the door cuts the top
		Assert.DoesNotContain("ceiling_ceiling", scene);

		DbLevel level = Build(HouseLevel(0), 1.5f);
		Assert.Equal(1.5f, World(Mesh(level, "wall_wall_left_wall16")).Max(v => v.y), 3);
		// The door (z 2.6 .. 3.5 on the plan, 2.1 high) now crosses the wall's top edge: an open notch.
		List<Vector3[]> left16 = Triangles(Mesh(level, "wall_wall_left_wall16"));
		Assert.DoesNotContain(left16, t => Centre(t).z > 2.6f && Centre(t).z < 3.5f && Centre(t).y > 0);
		Assert.Equal((4.85f - 0.1f) * 1.551f - 0.9f * 1.5f, Area(left16), 2);
		Assert.Null(level.MainTransform.GetComponentsInChildren<MeshFilter>().FirstOrDefault(m => m.name.StartsWith("ceiling")));
		// A point below the cut leaves its own walls uncut; the others are still cut.
		level = Build(HouseLevel(0).Replace("<X>700</X><Y>0</Y></POINT>", "<X>700</X><Y>0</Y><HEIGHT>100</HEIGHT></POINT>"), 1.5f);
		Assert.Equal(1.5f, World(Mesh(level, "wall_wall_left_wall16")).Max(v => v.y), 3);
		var low13 = World(Mesh(level, "wall_wall_left_wall13"));
		Assert.Equal(1f, low13.Where(v => v.z < 1f).Max(v => v.y), 1);
		Assert.Equal(2.5f, low13.Max(v => v.y), 1);
	}

	[Fact]
	public void CtrlPLoadsTheLocalTestLevelOutsideAWebBuild()
	{
		Host host = Stage.Open("viewer");
		host.Do("key LeftControl+P");
		Shown(host);
		string scene = host.Do("scene");
		Assert.Contains("DbZone_zone1/floor_floor_zone1", scene);
		Assert.Contains("DbWall_LineBase12_Wall/wall_wall_left_wall12: 4 vertices, 2 triangles, material wallpaper_green", scene);
		Assert.Contains("sofa_1(Clone)/seat: 24 vertices, 12 triangles, material fabric_blue", scene);

		host = Stage.Open("viewer", web: true);
		Assert.DoesNotContain("DbLevel_Level", host.Do("key LeftControl+P", "run 0.5", "scene"));
	}

	[Fact]
	public void EmptyLevelShowsTheNoGeometryBoxAndAnUnknownPointLeavesOnlyItsWallOut()
	{
		Host host = Stage.Open("viewer");
		string shown = Page(host, "<LEVEL_DETAILS><LEVEL_KEY>E1</LEVEL_KEY><NAME>Plot</NAME><HEIGHT>250</HEIGHT></LEVEL_DETAILS>")
			+ host.Do("show _ShowLevelErrorBox");
		Assert.Contains("_ShowLevelErrorBox: active", shown);
		Assert.Contains("no walls, floors or items", shown);
		host.Do("click _ShowLevelErrorBox/Button");
		host.Until(host.In3d);

		string xml = HouseLevel(0).Replace("<DIVIDER_DATA>",
			"<WALL_DATA><WALL_ID>30</WALL_ID><STARTS_AT>1</STARTS_AT><ENDS_AT>99</ENDS_AT><THICKNESS>10</THICKNESS></WALL_DATA><DIVIDER_DATA>");
		DbLevel level = Build(xml);
		Assert.Contains("Failed to create wall. Exception: System.ArgumentException: Point with ID = 99 does not exist", LogUtil.LogText);
		Assert.DoesNotContain(level.MainTransform.GetComponentsInChildren<Transform>(), t => t.name.Contains("LineBase30"));
		foreach (int id in new[] { 11, 12, 13, 14, 15, 16 })
			Assert.NotNull(Mesh(level, "wall_wall_left_wall" + id));
		Assert.Equal(2, level.MainTransform.GetComponentsInChildren<MeshFilter>().Count(m => m.name.StartsWith("floor_floor_zone")));
	}

	[Fact]
	public void WallsMeetAtMitredCornersAndButtEndsBetweenThicknesses()
	{
		// A 20 cm wall 1 from (0,0) to (3,0), a 20 cm wall 4 coming down to (0,0) at a right angle, a 30 cm
		// wall 2 on from (3,0) to (6,0) and a 30 cm wall 3 on to (9,0); no zones, so all at one elevation.
		DbLevel level = Build(Plan(new[] { 0, 0, 300, 0, 600, 0, 900, 0, 0, 300 },
			Wall(1, 1, 2, 20) + Wall(2, 2, 3, 30) + Wall(3, 3, 4, 30) + Wall(4, 5, 1, 20)));
		Material hidden = ColorUsage.WALLTOP.GetUnityMaterial();
		// The right-angled corner: the inner faces meet 10 cm in, the outer ones 10 cm out, and the mitre
		// faces run from the wall line to the outer corner, hidden in the joint.
		Assert.Equal(0.1f, World(Mesh(level, "wall_exterior_wall_exterior_left_wall1")).Min(v => v.x), 3);
		Assert.Equal(-0.1f, World(Mesh(level, "wall_exterior_wall_exterior_right_wall1")).Min(v => v.x), 3);
		Assert.Equal(0.1f, World(Mesh(level, "wall_exterior_wall_exterior_left_wall4")).Min(v => v.z), 3);
		Assert.Equal(-0.1f, World(Mesh(level, "wall_exterior_wall_exterior_right_wall4")).Min(v => v.z), 3);
		Assert.Contains(World(Mesh(level, "wall_wall_back_right_wall1")), v => Math.Abs(v.x + 0.1f) < 0.001f && Math.Abs(v.z + 0.1f) < 0.001f);
		Assert.Same(hidden, MaterialOf(level, "wall_wall_back_right_wall1"));
		// (3,0): 20 cm meets 30 cm in line, a butt end. Both end faces of the thick wall show, in its side
		// colours, across its whole thickness; the thin wall ends square there, its end hidden.
		Vector3[] buttEnd = World(Mesh(level, "wall_wall_back_left_wall2")).Concat(World(Mesh(level, "wall_wall_back_right_wall2"))).ToArray();
		Assert.All(buttEnd, v => Assert.Equal(3f, v.x, 3));
		Assert.Equal(-0.15f, buttEnd.Min(v => v.z), 3);
		Assert.Equal(0.15f, buttEnd.Max(v => v.z), 3);
		Assert.Same(ColorUsage.OUTERWALL.GetUnityMaterial(), MaterialOf(level, "wall_wall_back_left_wall2"));
		Assert.Same(ColorUsage.OUTERWALL.GetUnityMaterial(), MaterialOf(level, "wall_wall_back_right_wall2"));
		Assert.Same(hidden, MaterialOf(level, "wall_wall_front_left_wall1"));
		Assert.Equal(3f, World(Mesh(level, "wall_exterior_wall_exterior_left_wall1")).Max(v => v.x), 3);
		// (6,0): equal walls in line meet square with both ends hidden.
		Assert.Equal(6f, World(Mesh(level, "wall_exterior_wall_exterior_left_wall2")).Max(v => v.x), 3);
		Assert.Equal(6f, World(Mesh(level, "wall_exterior_wall_exterior_right_wall3")).Min(v => v.x), 3);
		Assert.Same(hidden, MaterialOf(level, "wall_wall_front_left_wall2"));
		Assert.Same(hidden, MaterialOf(level, "wall_wall_back_right_wall3"));
	}

	[Fact]
	public void CuttersCrossingAFaceEdgeLeaveTheRestAndHoleInsidesFaceTheHole()
	{
		// A door cutter reaching below a wall face's bottom edge leaves a notch.
		var face = new List<Vector3> { new Vector3(0, 0, 0), new Vector3(0, 2.5f, 0), new Vector3(4, 2.5f, 0), new Vector3(4, 0, 0) };
		var door = new List<Vector3> { new Vector3(1, -0.5f, 0), new Vector3(2, -0.5f, 0), new Vector3(2, 2.1f, 0), new Vector3(1, 2.1f, 0) };
		EngineLoop.Reset();
		Transform t = new TessPlane(face, false, "wall", "w", ColorUsage.WALL, Vector2.zero, new List<List<Vector3>> { door }, true)
			.CreateMeshAndAdd(new GameObject("root").transform, false);
		List<Vector3[]> notch = Triangles(t.GetComponent<MeshFilter>());
		Assert.Equal(10f - 2.1f, Area(notch), 3);
		Assert.DoesNotContain(notch, tr => Centre(tr).x > 1 && Centre(tr).x < 2 && Centre(tr).y < 2.1f);
		Assert.All(notch, tr => Assert.Equal(-1f, Front(tr).z, 3));

		// An opening expanded to the whole wall length splits the face in two.
		string expanded = Plan(new[] { 0, 0, 300, 0 }, Wall(1, 1, 2, 20, "<OPENING_ON_WALL><ITEM_KEY>opening_1</ITEM_KEY><ITEM_TS>1</ITEM_TS>"
			+ "<WALL_OFFSET>100</WALL_OFFSET><ELEVATION>100</ELEVATION><SCALED_WIDTH>80</SCALED_WIDTH><SCALED_HEIGHT>50</SCALED_HEIGHT>"
			+ "<EXPAND_WIDTH>true</EXPAND_WIDTH></OPENING_ON_WALL>"));
		List<Vector3[]> split = Triangles(Mesh(Build(expanded), "wall_exterior_wall_exterior_left_wall1"));
		Assert.DoesNotContain(split, tr => Centre(tr).y > 1 && Centre(tr).y < 1.5f);
		Assert.Contains(split, tr => Centre(tr).y > 1.5f);
		Assert.Equal(3f * (2.551f - 0.5f), Area(split), 2);

		// An opening up to the wall top (upper floor, wall 20 at x 4, z 2 .. 3) opens the top face too.
		DbLevel upper = Build(HouseLevel(1));
		Assert.DoesNotContain(Triangles(Mesh(upper, "wall_wall_left_wall20")), tr => Centre(tr).z > 2 && Centre(tr).z < 3 && Centre(tr).y > 0);
		Assert.DoesNotContain(Triangles(Mesh(upper, "top_top_wall_wall20")), tr => Centre(tr).z > 2 && Centre(tr).z < 3);

		// The insides of a hole face into it: ground floor wall 11, opening at x 1 .. 1.8, up to 2 m.
		DbLevel ground = Build(HouseLevel(0));
		var insides = ground.MainTransform.GetComponentsInChildren<MeshFilter>().Where(m => m.name.Contains("hole0_insidesurf") && m.name.EndsWith("_wall11"))
			.Select(m => Triangles(m)[0]).ToList();
		Assert.Equal(3, insides.Count);	// the sill lies on the floor
		foreach (Vector3[] tr in insides)
		{
			Vector3 towardsHole = new Vector3(1.4f, 1f, Centre(tr).z) - Centre(tr);
			Assert.True(Vector3.Dot(Front(tr), towardsHole) > 0, "inside face at " + Centre(tr) + " faces " + Front(tr));
		}
	}

	[Fact]
	public void ZonesCoverTheirLoopWithHolesForInnerUnitsAndDownStairs()
	{
		// A 4 m room (walls 1-4) with a 1 m column (walls 5-8) standing in its middle.
		string room = Plan(new[] { 0, 0, 400, 0, 400, 400, 0, 400, 150, 150, 250, 150, 250, 250, 150, 250 },
			Wall(1, 1, 2, 10) + Wall(2, 2, 3, 10) + Wall(3, 3, 4, 10) + Wall(4, 4, 1, 10)
			+ Wall(5, 5, 6, 10) + Wall(6, 6, 7, 10) + Wall(7, 7, 8, 10) + Wall(8, 8, 5, 10)
			+ "<FLOOR_ZONE><ZONE_ID>1</ZONE_ID><LINE_ID>1</LINE_ID><WHICH_SIDE>left</WHICH_SIDE><FLOOR_IS_VISIBLE>true</FLOOR_IS_VISIBLE>"
			+ "<CEILING_IS_VISIBLE>true</CEILING_IS_VISIBLE><Z_LEVEL>0</Z_LEVEL></FLOOR_ZONE>");
		DbLevel level = Build(room);
		Assert.Equal(16f - 1f, Area(Triangles(Mesh(level, "floor_floor_zone1"))), 3);
		Assert.Equal(16f - 1f, Area(Triangles(Mesh(level, "ceiling_ceiling_zone1"))), 3);
		Assert.All(Triangles(Mesh(level, "ceiling_ceiling_zone1")), tr => Assert.Equal(-1f, Front(tr).y, 3));
		Assert.NotNull(level.FindZone(new Vector2(0.5f, 0.5f)));
		Assert.Null(level.FindZone(new Vector2(2f, 2f)));	// inside the column
		Assert.Null(level.FindZone(new Vector2(5f, 2f)));

		// Upper floor: stairs going down cut the east zone's floor and get a box and strips below it.
		DbLevel upper = Build(HouseLevel(1));
		Assert.Equal(15f - 0.9f * 2.5f, Area(Triangles(Mesh(upper, "floor_floor_zone2"))), 2);
		foreach (string part in new[] { "boxfloor", "boxwest", "boxeast", "boxnorth", "boxsouth" })
			Assert.NotNull(Mesh(upper, "stairbox_" + part + "_stair"));
		Assert.Equal(4, upper.MainTransform.GetComponentsInChildren<MeshFilter>().Count(m => m.name.StartsWith("stairboxstrip_cutter0")));

		// Ground floor: the divider between floors at 0 and 20 cm gets a 20 cm step facing the lower zone.
		MeshFilter step = Mesh(Build(HouseLevel(0)), "wall_floorside_divider20");
		Assert.Equal(0.2f, World(step).Max(v => v.y) - World(step).Min(v => v.y), 3);
		Assert.All(Triangles(step), tr => Assert.Equal(-1f, Front(tr).x, 3));
	}

	[Fact]
	public void ItemsTakeTheHeightsOfTheirZones()
	{
		// Upper floor with the east zone raised 20 cm and a door in wall 20 (x 4, z 0.5 .. 1.4) between the
		// zones: the door takes the higher floor before its wall is shaped, so its hole runs 0.2 .. 2.3.
		string xml = HouseLevel(1).Replace("<Z_LEVEL>0</Z_LEVEL><ROOM_TYPE_CODE>hall", "<Z_LEVEL>20</Z_LEVEL><ROOM_TYPE_CODE>hall")
			.Replace("<THICKNESS>10</THICKNESS>", "<THICKNESS>10</THICKNESS><DOOR_ON_WALL><ITEM_KEY>door_1</ITEM_KEY><ITEM_TS>1</ITEM_TS>"
				+ "<WALL_OFFSET>50</WALL_OFFSET><SCALED_WIDTH>90</SCALED_WIDTH><SCALED_HEIGHT>210</SCALED_HEIGHT></DOOR_ON_WALL>");
		List<Vector3[]> wall = Triangles(Mesh(Build(xml), "wall_wall_left_wall20"));
		Func<Vector3[], bool> inDoor = t => Centre(t).z > 0.5f && Centre(t).z < 1.4f;
		Assert.DoesNotContain(wall, t => inDoor(t) && Centre(t).y > 0.2f && Centre(t).y < 2.3f);
		Assert.Contains(wall, t => inDoor(t) && Centre(t).y > 2.3f);
		Assert.Contains(wall, t => inDoor(t) && Centre(t).y < 0.2f);

		// Ground floor: a lamp given an elevation hangs that far above its zone's floor, the other one from the
		// kitchen's ceiling (2.5 m, 30 cm high); the sofa stands on the living room floor.
		DbLevel ground = Build(HouseLevel(0));
		var lamps = ground.MainTransform.GetComponentsInChildren<Transform>().Where(t => t.name == "DbCeilingItem_lamp_1_CeilingItem")
			.Select(t => t.position).ToList();
		Assert.Contains(lamps, p => p == new Vector3(2f, 0.2f, 2f));
		Assert.Contains(lamps, p => p == new Vector3(5f, 2.2f, 4f));
		Vector3 sofa = ground.MainTransform.GetComponentsInChildren<Transform>().First(t => t.name == "DbFloorItem_sofa_1_FloorItem").position;
		Assert.True(Math.Abs(sofa.y) < 0.001f && sofa.x == 1.5f, "sofa at " + sofa);
	}

	[Fact]
	public void CameraStaysWhenClearAndMovesOffObstaclesAndOutsideThePlan()
	{
		// Ground floor camera at (1, 1.2): in the living room, clear of the table and chairs.
		DbLevel level = Build(HouseLevel(0));
		level.MoveCameraIfNecessary();
		Assert.True(level.CameraPosition == new Vector2(1f, 1.2f));
		Assert.True(level.GetCreatedLevel().PersonPosition == new Vector3(1f, 0f, 1.2f));

		// Inside the table, inside a wall, outside the house.
		foreach (string spot in new[] { "<X>200</X><Y>180</Y>", "<X>0</X><Y>250</Y>", "<X>900</X><Y>180</Y>" })
		{
			level = Build(HouseLevel(0).Replace("<X>100</X><Y>120</Y>", spot));
			Vector2 before = level.CameraPosition;
			level.MoveCameraIfNecessary();
			Vector2 after = level.CameraPosition;
			Assert.True(before != after);
			Assert.NotNull(level.FindZone(after));
			Assert.False(Math.Abs(after.x - 2f) < 0.7f && Math.Abs(after.y - 1.8f) < 0.5f, "still at the table: " + after);
			Assert.Contains("MoveCameraIfNecessary(): DONE and moved", LogUtil.LogText);
		}
	}
}
