using System;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

// The start-up jobs of issue 3: the viewer's start (layout, version, connectivity, compatibility,
// resume; the saved environment is AccountTests'), the bundle and popup scenes, and the page's calls
// into LoadLevel.
public class StartTests
{
	static GameObject UI(string path) { return Stage.Obj("2D Root/" + path); }

	static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }

	static int NoNetBoxes()
	{
		Transform root = GameObject.Find("2D Root").transform;
		int n = 0;
		for (int i = 0; i < root.childCount; ++i)
		{
			if (root.GetChild(i).name == "_NoNetErrorBox" && root.GetChild(i).gameObject.activeSelf) ++n;
		}
		return n;
	}

	// ---- the jobs ---------------------------------------------------------------------------

	[Fact]
	public void ViewerStartLaysOutTheNoProjectMenuStoresTheVersionAndChecksCompatibility()
	{
		Host host = Stage.Open("viewer");
		Assert.Contains("ExternalCall UnityIsReady", host.StartText);
		Assert.Equal(640, GameObject.Find("2D Root").GetComponent<UIRoot>().manualHeight);
		Assert.Equal(853, ActivationScript.NguiScreenWidth);
		Assert.True(UI("Menus/NoProject").activeInHierarchy);
		Assert.False(UI("Menus/SignIn").activeSelf);
		Assert.Equal("1.0.0", PlayerPrefs.GetString("storedVersion"));

		string log = host.Do("run 0.5", "log");
		Assert.Equal(1, Count(log, "service=get_compatibility"));
		Assert.False(UI("IncompBox").activeSelf);
	}

	[Fact]
	public void OfflineStartShowsOneNoNetBoxAndRunsTheQueuedChecksOnceTheNetIsBack()
	{
		Host host = Stage.Open("viewer", offline: true);
		Assert.Equal(1, NoNetBoxes());
		Assert.Contains("No connection", host.Do("show _NoNetErrorBox"));

		// Another check while the box shows queues its work but adds no box.
		string log = host.Do("pause", "resume", "log");
		Assert.Contains("Application is waking up", log);
		Assert.Equal(1, NoNetBoxes());

		// The button re-checks: still offline, so the box comes back and nothing ran.
		log = host.Do("click _NoNetErrorBox/Button", "run 1", "log");
		Assert.Equal(1, NoNetBoxes());
		Assert.DoesNotContain("CheckCompatibility(", log);

		// Back online the button runs everything queued (the start's two checks and sign-in,
		// the resume's check) once.
		log = host.Do("net on", "click _NoNetErrorBox/Button", "run 1", "log");
		Assert.Equal(0, NoNetBoxes());
		Assert.Equal(2, Count(log, "CheckCompatibility("));
		Assert.Equal(1, Count(log, "AttemptSignIn email"));

		// The queue was emptied: the next check runs only its own work.
		log = host.Do("pause", "resume", "run 0.5", "log");
		Assert.Equal(1, Count(log, "CheckCompatibility("));
	}

	[Fact]
	public void BundleStartPlacesTheCameraAndTakesOnlySixDigitColours()
	{
		Host host = Stage.Open("bundle");
		Assert.Contains("ExternalCall UnityIsReady", host.StartText);
		Camera cam = Camera.main;
		Assert.Equal(new Vector3(0f, 15f, -25f), cam.transform.position);
		Assert.Equal(27f, cam.transform.eulerAngles.x, 3);

		Assert.DoesNotContain("error", host.Do("send LoadObject SetBackgroundColor 336699"));
		Assert.Equal(CameraClearFlags.SolidColor, cam.clearFlags);
		Assert.Equal(new Color(0.2f, 0.4f, 0.6f), cam.backgroundColor);

		host.Do("send LoadObject SetBackgroundColor 3366", "send LoadObject SetBackgroundColor 33669900");
		Assert.Equal(new Color(0.2f, 0.4f, 0.6f), cam.backgroundColor);
	}

	[Fact]
	public void PopupOpensOnAPressAndPicksTheRowReleasedOver()
	{
		Host host = Stage.Open("popup");
		// A release while closed, or off the list, picks nothing; a release on the button keeps it open.
		Assert.Equal("", host.Do("mouse 20 45 up", "mouse 20 15 down", "mouse 20 15 up", "mouse 200 200 up"));
		// The release off the button closed the list: a release over a row now picks nothing.
		Assert.Equal("", host.Do("mouse 20 45 up"));
		Assert.Equal("Picked 1 First person\n", host.Do("mouse 20 15 down", "mouse 20 15 up", "mouse 20 65 up"));
		Assert.Equal("Picked 0 Fly\n", host.Do("mouse 20 15 down", "mouse 20 15 up", "mouse 20 45 up"));
	}

	[Fact]
	public void LoadLevelSignalsReadyAndThePageCallsReachIt()
	{
		// The calls that build, open, clean and report levels are the jobs of the level, download
		// and view tests.
		Host host = Stage.Open("viewer");
		Assert.Contains("ExternalCall UnityIsReady", host.StartText);
		host.Do("log");

		string log = host.Do("send LoadObject SetMode first", "send LoadObject SetLevel 1", "send LoadObject SetFontColor 000000",
			"send LoadObject SetPlaying", "send LoadObject ShowBlankScreen", "send LoadObject SetWallHeight high", "log");
		Assert.DoesNotContain("error:", log);
		Assert.Contains("SetMode(first)", log);
		Assert.Contains("SetLevel() not implemented", log);
		Assert.Contains("SetFontColor() not implemented", log);
		Assert.Contains("SetPlaying is called", log);
		Assert.Contains("ShowBlankScreen()", log);
		Assert.Contains("Invalid input for SetWallHeight(): 'high'", log);
		try
		{
			Assert.DoesNotContain("SetPlaying is called", host.Do("send LoadObject SetDebugMode false", "send LoadObject SetPlaying", "log"));
		}
		finally { LogUtil.DebugMode = true; }

		host.Do("send LoadObject SetLanguage de");
		Assert.Equal("Deutsch", Localization.instance.currentLanguage);
		Assert.Equal("Anmelden", host.Label("NoProject/Buttons/SignIn"));

		host.Do("send LoadObject SetBackgroundColor 336699");
		Assert.Equal(new Color(0.2f, 0.4f, 0.6f), UI("LoadCam").GetComponent<Camera>().backgroundColor);
	}

	// ---- the rules they rest on -------------------------------------------------------------

	[Fact]
	public void LimitedCompatibilityShowsTheBoxWithContinueAndResumeChecksAgainButPauseDoesNot()
	{
		Host host = Stage.Open("viewer", compat: "limited");
		host.Until(() => UI("IncompBox").activeSelf);
		Assert.True(UI("IncompBox/Continue").activeSelf);
		Assert.NotEqual("", UI("IncompBox/Message").GetComponent<UILabel>().text);
		host.Do("click IncompBox/Continue", "run 1", "log");
		Assert.False(UI("IncompBox").activeSelf);

		Assert.DoesNotContain("CheckCompatibility(", host.Do("pause", "run 0.5", "log"));
		Assert.False(UI("IncompBox").activeSelf);
		host.Do("resume");
		host.Until(() => UI("IncompBox").activeSelf);

		host.Do("net off", "pause", "resume");
		Assert.Equal(1, NoNetBoxes());
	}

	[Fact]
	public void NoCompatibilityShowsTheBoxWithoutContinue()
	{
		Stage.Open("viewer", compat: "none").Until(() => UI("IncompBox").activeSelf);
		Assert.False(UI("IncompBox/Continue").activeSelf);
		Assert.NotEqual("", UI("IncompBox/Message").GetComponent<UILabel>().text);
	}

	[Fact]
	public void BundleCacheIsCleanedOnlyWhenTheVersionChanges()
	{
		Host host = Stage.Open("viewer");
		host.Do("run 0.5");
		const string bundle = "http://bundles.example/sofa_1.unity3d";
		WWW www = WWW.LoadFromCacheOrDownload(bundle, 1);
		for (int i = 0; i < 500 && !www.isDone; ++i) Thread.Sleep(10);
		Assert.True(Caching.IsVersionCached(bundle, 1));
		try
		{
			Assert.Contains("are the same, do nothing", host.Do("pause", "resume", "run 0.5", "log"));
			Assert.True(Caching.IsVersionCached(bundle, 1));

			Application.SetVersion("1.1.0");
			Assert.Contains("Clear bundle cache", host.Do("pause", "resume", "run 0.5", "log"));
			Assert.False(Caching.IsVersionCached(bundle, 1));
			Assert.Equal("1.1.0", PlayerPrefs.GetString("storedVersion"));
		}
		finally
		{
			Application.SetVersion("1.0.0");
		}
	}

	[Fact]
	public void ScreenChangeReLaysTheMenusAndClipsTheOpenListAndAHiddenOneWhenShownAgain()
	{
		Host host = Stage.Open("viewer");
		host.Do("click NoProject/Buttons/Language", "run 0.6");
		UIPanel panel = UI("Menus/Languages/Panel").GetComponent<UIPanel>();
		Assert.True(panel.gameObject.activeInHierarchy);

		// Portrait: 640 wide, taller by the aspect; the list clips below its 100 high header.
		host.Do("screen 768 1024");
		Assert.Equal(853, GameObject.Find("2D Root").GetComponent<UIRoot>().manualHeight);
		Assert.Equal(640, ActivationScript.NguiScreenWidth);
		Assert.Equal(new Vector4(0f, -476.5f, 640f, 753f), panel.clipRange);

		// Landscape: the aspect is capped, the height stays 640 and the width grows; the hidden
		// list keeps its clipping until it shows again.
		host.Do("click Languages/Back", "run 0.6", "screen 1920 1080");
		Assert.Equal(640, GameObject.Find("2D Root").GetComponent<UIRoot>().manualHeight);
		Assert.Equal(1138, ActivationScript.NguiScreenWidth);
		Assert.Equal(new Vector4(0f, -476.5f, 640f, 753f), panel.clipRange);
		host.Do("click NoProject/Buttons/Language", "run 0.6");
		Assert.Equal(new Vector4(0f, -370f, 640f, 540f), panel.clipRange);
	}
}
