using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

// Issue 5: opening projects by launch URL (meta, project XML, item infos, bundles, levels), the
// access rules, level switches, cancelling, and the product viewer, through the host scenes.
public class DownloadTests
{
	static string Play(Host h, string launchUrl)
	{
		return h.Do("send LoadObject SetProjectDetailsFromLaunchUrl " + launchUrl, "send LoadObject Play");
	}

	/// Clicks the box's button and waits until the box is gone (its load gives up then).
	static void Dismiss(Host h, string box)
	{
		h.Do("click " + box + "/Button");
		h.Until(() => h.Do("show " + box).StartsWith("error"));
		h.Do("run 0.1");
	}

	/// The built objects of that name under _WholeScene.
	static Transform[] Named(string name)
	{
		GameObject whole = GameObject.Find("/_WholeScene");
		return whole == null ? new Transform[0] : whole.GetComponentsInChildren<Transform>().Where(t => t.name == name).ToArray();
	}

	static Material MaterialOf(Transform item, string child)
	{
		return item.GetComponentsInChildren<MeshRenderer>().First(r => r.name == child).sharedMaterial;
	}

	static void SameColour(float r, float g, float b, Color c)
	{
		Assert.True(Mathf.Abs(c.r - r) < 0.01f && Mathf.Abs(c.g - g) < 0.01f && Mathf.Abs(c.b - b) < 0.01f, "colour " + c);
	}

	static PopuplistManager Levels() { return UnityEngine.Object.FindObjectOfType<LoadLevel>().LevelListManager; }

	static byte[] Gzip(string s)
	{
		using (var ms = new MemoryStream())
		{
			using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(Encoding.UTF8.GetBytes(s));
			return ms.ToArray();
		}
	}

	// ---------------------------------------------------------------- jobs

	[Fact]
	public void LaunchUrlOpensTheProjectWithItsLevelsAndShowsTheNewestIn3d()
	{
		Host h = Stage.Open("viewer");
		Play(h, "pid=1&env=test");
		h.Until(h.In3d);
		string log = h.Do("log");
		int meta = log.IndexOf("Added UnityBaseUrl = 'http://bundles.example/'"), profile = log.IndexOf("LoadProfileNode(http://files.example/profiles/1.xml)"),
			image = log.IndexOf("SetLoadImageUrl(http://files.example/images/loading.png)"), project = log.IndexOf("LoadProjectNode(http://files.example/projects/house.xml)");
		Assert.True(meta > 0 && image > 0 && profile > meta && project > profile, log);
		Assert.Equal("Family house", ProjectInfoManager.ProjectTitle);	// the project XML arrives gzipped
		Assert.Equal("", ProjectInfoManager.DisclaimerText);
		Assert.Contains("texture 320x200", h.Do("show LoadCam/Image"));
		// The item list's infos were registered, so only the others were fetched.
		Assert.Contains("Infos started/finished/failed/skipped = 8/8/0/0", log);
		Assert.Equal(new[] { "Ground floor", "Upper floor", "Upper floor (2)" }, Levels().Entries);
		Assert.Equal("Ground floor", Levels().selection);
		Assert.Single(Named("DbLevel_Level"));
		Assert.Equal(2, Named("window_1(Clone)").Length);
		Assert.Single(Named("sofa_1(Clone)"));
		Assert.Equal(2, Named("lamp_1(Clone)").Length);
		Assert.True(h.Active("3D Root/Fly"));
	}

	[Fact]
	public void ClonesAreFittedOpenedTrimmedAndGetTheirMaterials()
	{
		Host h = Stage.Open("viewer");
		Play(h, "pid=1");
		h.Until(h.In3d);
		// The door leaf turns about its pivot by the opening angle.
		Transform leaf = Named("transObj_openAndScale_door_door_1").Single();
		Assert.Equal(30f, leaf.localEulerAngles.y, 2);
		Assert.Equal("color_8B5A2B_0", MaterialOf(leaf, "leaf").name);
		// A 90 cm railing of 45 cm sections: two sections without posts, a post at each end.
		Transform railing = Named("DbRailing_railing_1_Railing").Single();
		string[] parts = Enumerable.Range(0, railing.childCount).Select(i => railing.GetChild(i).name).ToArray();
		Assert.Equal(new[] { "sectionTransformObj_0", "sectionTransformObj_1", "postTransformObj_1", "postTransformObj_2" }, parts);
		Assert.DoesNotContain(railing.GetComponentsInChildren<Transform>(), t => t.name == "post" && t.parent.parent.parent.name.StartsWith("section"));
		Assert.DoesNotContain(railing.GetComponentsInChildren<Transform>(), t => t.name == "section" && t.parent.parent.parent.name.StartsWith("post"));
		Assert.Equal(0.9f, railing.Find("postTransformObj_2").localPosition.x, 3);
		Assert.Equal(0.675f, railing.Find("sectionTransformObj_1").localPosition.x, 3);
		// The stairs hide the left railing as their placement asks.
		Transform stairs = Named("stairs_1(Clone)").Single();
		Assert.Null(stairs.Find("railing_left"));
		Assert.NotNull(stairs.Find("railing_right"));
		// Replaced and item-part materials: the sofa fabric, the profile's kitchen top and front,
		// the standard list's chrome; each copy keeps the part's material name.
		Transform sofa = Named("sofa_1(Clone)").Single(), kitchen = Named("kitchen_1(Clone)").Single();
		Assert.Equal("fabric_blue", MaterialOf(sofa, "seat").name);
		Assert.Equal("kitchen_top_surface", MaterialOf(kitchen, "top").name);
		SameColour(0.5f, 0.5f, 0.52f, MaterialOf(kitchen, "top").color);
		SameColour(0.95f, 0.95f, 0.95f, MaterialOf(kitchen, "body").color);
		SameColour(0.8f, 0.8f, 0.85f, MaterialOf(kitchen, "handle").color);
	}

	[Fact]
	public void LaunchUrlWithoutPidIsIgnored()
	{
		Host h = Stage.Open("viewer");
		Play(h, "env=test");
		h.Do("run 0.5");
		Assert.DoesNotContain("LoadUrlsAndStartProject", h.Do("log"));
		Assert.True(h.Active("Menus/NoProject"));
	}

	[Fact]
	public void LevelsSwitchFromThePopupAndTheListKeepTheirCameraAndStopAndCleanStartsAfresh()
	{
		Host h = Stage.Open("viewer");
		Play(h, "pid=1");
		h.Until(h.In3d);
		h.Do("click Overlay3d/Modes/First", "key UpArrow 1");
		Vector3 walked = GameObject.Find("3D Root/First").transform.position;
		// The popup's third entry is the second level named "Upper floor".
		Levels().selection = "Upper floor (2)";
		h.Until(() => h.In3d() && Named("table_1(Clone)").Length == 1);
		Assert.Contains("ShowLevel(L3)", h.Do("log"));
		Assert.Single(Named("DbLevel_Level"));
		Assert.Empty(Named("sofa_1(Clone)"));
		Assert.NotEqual(walked, GameObject.Find("3D Root/First").transform.position);
		// Back through the level list menu: the ground floor is rebuilt where it was left.
		h.Do("click Overlay3d/Menu", "run 0.8", "click Project3d/Buttons/Levels", "run 1.2");
		Assert.Equal("Upper floor (2)", h.Label("Levels/Panel/Table/003_listItem/Label"));
		Assert.True(h.Active("Levels/Panel/Table/003_listItem/Icon"));
		h.Do("click Levels/Panel/Table/001_listItem");
		h.Until(() => h.In3d() && Named("sofa_1(Clone)").Length == 1);
		Assert.True(Vector3.Distance(walked, GameObject.Find("3D Root/First").transform.position) < 0.01f);

		h.Do("send LoadObject StopAndClean");
		Assert.Empty(Levels().Entries);
		Assert.Empty(Named("DbLevel_Level"));
		Play(h, "pid=21");
		h.Until(() => h.In3d() && Named("sofa_1(Clone)").Length == 1);
		Assert.Equal(3, Levels().Entries.Count);
		Assert.Single(Named("DbLevel_Level"));
		// The saved camera states went with the levels: the level starts where its file says.
		Assert.Contains("GetCameraCallback 100 120 45", h.Do("send LoadObject GetCamera"));
	}

	[Fact]
	public void ProductViewerShowsItemsAndMaterialsAndFramesThem()
	{
		Host h = Stage.Open("product");
		h.Until(() => Named("d03a8b38-bf67-11e0-9a6e-d8d385b261c8(Clone)").Length == 1);
		FlyLook fly = GameObject.Find("LoadObject").GetComponent<FlyLook>();
		h.Do("send LoadObject ShowItem sofa_1");
		h.Until(() => Named("sofa_1(Clone)").Length == 1);
		Assert.Empty(Named("d03a8b38-bf67-11e0-9a6e-d8d385b261c8(Clone)"));
		Assert.True(Vector3.Distance(new Vector3(0f, 0.4f, 0f), fly.Origin) < 0.001f, "origin " + fly.Origin + " r " + fly.ObjectRadius);
		Assert.Equal(1.2f * Mathf.Sqrt(1f + 0.16f + 0.2025f), fly.ObjectRadius, 3);
		h.Do("send LoadObject ShowMaterial fabric_blue");
		h.Until(() => Named("Sphere").Length == 1);
		Assert.Empty(Named("sofa_1(Clone)"));
		Material m = Named("Sphere")[0].GetComponent<MeshRenderer>().sharedMaterial;
		Assert.Equal("fabric_blue", m.name);
		SameColour(0.2f, 0.35f, 0.65f, m.color);
		h.Do("send LoadObject ShowItem no_such_item");
		h.Until(() => h.Do("log").Contains("Could not load asset (GameObject) no_such_item"));
		Assert.Single(Named("Sphere"));
		Assert.Contains("background (0.2, 0.4, 0.6)", h.Do("send LoadObject SetBackgroundColor 336699", "show LoadObject"));
	}

	// ---------------------------------------------------------------- access rules

	[Fact]
	public void AnonymousUsersAreSentToSignInForNoWalkAndPrivateProjects()
	{
		Host h = Stage.Open("viewer");
		Play(h, "pid=12");
		h.Until(() => h.Active("Menus/NotSignedIn"));
		Assert.Empty(Named("DbLevel_Level"));
		h.Do("click NotSignedIn/Back", "run 0.8");
		// A private project after an opened one: the sign-in menu, and the earlier project is not
		// reloaded behind it.
		Play(h, "pid=1");
		h.Until(h.In3d);
		h.Do("log");
		Play(h, "pid=13");
		h.Until(() => h.Active("Menus/NotSignedIn"));
		h.Do("run 0.5");
		Assert.True(h.Active("Menus/NotSignedIn"));
		Assert.DoesNotContain("LoadLevelDetails", h.Do("log"));
		Play(h, "pid=999");
		h.Until(() => h.Active("_AccessDeniedErrorBox"));
		Assert.Equal(Localization.instance.Get("ErrorAccessNotFoundProject"), h.Label("_AccessDeniedErrorBox/Message"));
	}

	[Fact]
	public void SignedInUsersGetBecomeVipAccessDeniedOrTheProjectWhenPaid()
	{
		Host h = Stage.Open("viewer");
		h.SignIn();
		Play(h, "pid=12");
		h.Until(() => h.Active("Menus/BecomeVip"));
		Assert.Empty(Named("DbLevel_Level"));
		h.Do("click BecomeVip/Back", "run 0.8");
		Play(h, "pid=23");
		h.Until(() => h.Active("_AccessDeniedErrorBox"));
		Assert.Equal(Localization.instance.Get("ErrorAccessDeniedProject"), h.Label("_AccessDeniedErrorBox/Message"));
		Dismiss(h, "_AccessDeniedErrorBox");
		// Her own private project opens, with its timed disclaimer before the walk.
		Play(h, "pid=13");
		h.Until(() => h.Active("Disclaimer"));
		Assert.Equal("Furniture shown is an example only.", h.Label("Disclaimer/Body"));
		h.Until(h.In3d);
		// Only this test's own call makes her paid: then the no-walk project opens.
		typeof(SignInManager).GetField("m_always3dView", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(SignInManager.Instance, true);
		h.Do("send LoadObject StopAndClean");
		Play(h, "pid=12");
		h.Until(() => Named("DbLevel_Level").Length == 1 && h.In3d());
		Assert.Equal("Studio flat", ProjectInfoManager.ProjectTitle);
	}

	// ---------------------------------------------------------------- loading rules

	[Fact]
	public void FixturesAndMaterialsAreInBeforeTheLevelShowsAndTheBarOnlyMovesForward()
	{
		Host h = Stage.Open("viewer");
		h.Do("run 1");	// downloads an earlier test cancelled land first
		Caching.CleanCache();	// a first start: no bundle is cached yet
		Play(h, "pid=1");
		float last = 0f;
		UISlider bar = Stage.Obj("2D Root/LoadCam/Progress").GetComponent<UISlider>();
		h.Until(() =>
		{
			Assert.True(bar.sliderValue >= last, "the bar went back from " + last + " to " + bar.sliderValue);
			last = bar.sliderValue;
			return h.Active("2D Root/Loading");
		}, step: 0f);
		// The frame the level shows in: doors, windows and stairs are placed, furniture not yet.
		Assert.Equal(2, Named("window_1(Clone)").Length);
		Assert.Single(Named("door_1(Clone)"));
		Assert.Single(Named("stairs_1(Clone)"));
		Assert.Equal("floor_oak", Named("floor_floor_zone1").Single().GetComponent<MeshRenderer>().sharedMaterial.name);
		Assert.Empty(Named("sofa_1(Clone)"));
		h.Until(h.In3d);
		Assert.Single(Named("sofa_1(Clone)"));
		Assert.True(bar.sliderValue >= last);
	}

	[Fact]
	public void CancelLevelReturnsToTheMenuAndCancelFurnitureStopsTheBundles()
	{
		Host h = Stage.Open("viewer");
		Play(h, "pid=1");
		h.Do("click LoadCam/Cancel", "run 0.6");
		Assert.True(h.Active("Menus/NoProject"));
		Assert.Empty(Named("DbLevel_Level"));
		// Cancelled while the level is being built.
		Play(h, "pid=1");
		h.Until(() => h.Do("log").Contains("ShowLevel(L1)"), step: 0f);
		h.Do("click LoadCam/Cancel", "run 0.6");
		Assert.True(h.Active("Menus/NoProject"));
		Assert.Empty(Named("DbLevel_Level"));
		// A new start is not held back; the furniture button stops the bundles not yet cached
		// (once the cancelled downloads have landed in the cache that is then cleaned).
		h.Do("run 1");
		Caching.CleanCache();
		Play(h, "pid=1");
		h.Until(() => h.Active("2D Root/Loading"), step: 0f);
		h.Do("click Loading/Cancel");
		h.Until(h.In3d);
		h.Do("run 0.3");
		Assert.Single(Named("door_1(Clone)"));
		Assert.Empty(Named("sofa_1(Clone)"));
		Assert.Empty(Named("kitchen_1(Clone)"));
	}

	[Fact]
	public void MemoryWarningShowsItsBoxAndStopsTheLoad()
	{
		Host h = Stage.Open("viewer");
		Play(h, "pid=1");
		h.Do("send LoadObject ReceivedMemoryWarning");
		Assert.True(h.Active("_iosReceivedMemoryWarning"));
		Assert.Contains("low-system-memory", h.Label("_iosReceivedMemoryWarning/Message"));
		h.Do("run 1");
		Assert.Empty(Named("DbLevel_Level"));
		Assert.True(h.Active("Menus/NoProject"));
		Dismiss(h, "_iosReceivedMemoryWarning");
		Play(h, "pid=1");
		h.Until(() => h.In3d() && Named("sofa_1(Clone)").Length == 1);
	}

	[Theory]
	[InlineData(200, "<!DOCTYPE html><html><body>Down for maintenance</body></html>")]
	[InlineData(500, "<ERROR/>")]
	public void MetaRepliesThatAreNoMetaShowTheErrorBox(int status, string body)
	{
		// (An error code in the meta reply is the access rules' path.)
		Host h = Stage.Open("viewer");
		using (new FakeServer((service, path) => FakeServer.Text(status, body)))
		{
			Play(h, "pid=1");
			h.Until(() => h.Active("_LoadUrlsAndStartProjectErrorBox"));
		}
		Dismiss(h, "_LoadUrlsAndStartProjectErrorBox");
		Assert.True(h.Active("Menus/NoProject"));
		Assert.Empty(Named("DbLevel_Level"));
	}

	const string Meta = "<GET_PROJECT_META_RSP><INCLUDE_WALK>true</INCLUDE_WALK><PROJECT_URL>http://files.example/projects/bad.xml</PROJECT_URL>"
		+ "<UNITY_BASE_URL>http://bundles.example/</UNITY_BASE_URL><ITEM_BASE_URL>http://items.example/</ITEM_BASE_URL>"
		+ "<PROFILE_URL>http://files.example/profiles/1.xml</PROFILE_URL></GET_PROJECT_META_RSP>";

	/// A server giving the meta above, no images, a bare profile and this project XML.
	static FakeServer Project(string projectXml)
	{
		return new FakeServer((service, path) => service == "get_project_meta" ? FakeServer.Text(200, Meta)
			: path.EndsWith(".png") ? FakeServer.Text(404, "") : path.Contains("/profiles/") ? FakeServer.Text(200, "<GET_PROFILE_RSP/>")
			: (200, Gzip(projectXml)));
	}

	[Fact]
	public void UnreadableProjectXmlReturnsToTheMenu()
	{
		Host h = Stage.Open("viewer");
		using (Project("<GET_PROJECT_INFO_RSP><NAME>Broken"))
		{
			Play(h, "pid=1");
			h.Until(() => h.Do("log").Contains("LoadLevelDetails did NOT finish successfully"));
		}
		h.Do("run 0.5");
		Assert.True(h.Active("Menus/NoProject"));
		Assert.Empty(Named("DbLevel_Level"));
	}

	[Fact]
	public void ProjectWithoutItsNewestLevelShowsTheFirstAndOneWithoutLevelsReturnsToTheMenu()
	{
		Host h = Stage.Open("viewer");
		const string plot = "<LEVEL_INFO><LEVEL_DETAILS><LEVEL_KEY>E1</LEVEL_KEY><NAME>Plot</NAME><HEIGHT>250</HEIGHT></LEVEL_DETAILS></LEVEL_INFO>";
		using (Project("<GET_PROJECT_INFO_RSP><NAME>Plot</NAME><NEWEST_LEVEL_KEY>E9</NEWEST_LEVEL_KEY>" + plot + "</GET_PROJECT_INFO_RSP>"))
		{
			Play(h, "pid=1");
			h.Until(() => h.Active("_ShowLevelErrorBox"));	// the empty level was shown
		}
		Assert.Equal("Plot", Levels().selection);
		Dismiss(h, "_ShowLevelErrorBox");
		h.Do("send LoadObject StopAndClean");
		using (Project("<GET_PROJECT_INFO_RSP><NAME>Empty</NAME></GET_PROJECT_INFO_RSP>"))
		{
			Play(h, "pid=1");
			h.Until(() => h.Do("log").Contains("Project has no level"));
		}
		h.Do("run 0.5");
		Assert.True(h.Active("Menus/NoProject"));
		Play(h, "pid=1");
		h.Until(h.In3d);
	}
}
