using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

// The start-up jobs of issue 3: the viewer's start (layout, saved environment, version, connectivity,
// compatibility, resume), the bundle and popup scenes, and the page's calls into LoadLevel.
public class StartTests
{
	/// Starts the viewer as Stage.Open does, with the server's compatibility answer, the network
	/// state and a saved environment chosen before the first frame.
	static Host StartViewer(string compat = null, bool offline = false, string savedEnv = null)
	{
		Stage.Server.Compatibility = compat;
		Environment.SetEnvironmentVariable("VIEWER_PREFS", Path.Combine(Path.GetTempPath(), "viewer-prefs-" + Guid.NewGuid().ToString("N") + ".txt"));
		if (savedEnv != null)
		{
			PlayerPrefs.SetString("UserEnvironment", savedEnv);
			PlayerPrefs.Save();
		}
		Application.SetWebPlayer(false);
		Application.SetInternetReachability(offline ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork);
		return Host.Build("viewer");
	}

	static GameObject UI(string path)
	{
		Transform t = GameObject.Find("2D Root").transform.Find(path);
		return t != null ? t.gameObject : null;
	}

	/// Runs the loop in short real-time steps until the condition holds (replies may be slow under load).
	static void RunUntil(Host host, Func<bool> done, float seconds = 5f)
	{
		for (float t = 0f; t < seconds && !done(); t += 0.1f) host.Do("run 0.1");
	}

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
	public void ViewerStartLaysOutTheNoProjectMenuRestoresTheEnvironmentAndChecksCompatibility()
	{
		Host host = StartViewer(savedEnv: "stage");
		Assert.Contains("ExternalCall UnityIsReady", host.StartText);
		Assert.Equal(640, GameObject.Find("2D Root").GetComponent<UIRoot>().manualHeight);
		Assert.Equal(853, ActivationScript.NguiScreenWidth);
		Assert.True(UI("Menus/NoProject").activeInHierarchy);
		Assert.False(UI("Menus/SignIn").activeSelf);
		Assert.Equal("stage", UrlManager.Environment);
		Assert.Contains("Environment: stage", host.Do("show NoProject/Env"));
		Assert.Equal("1.0.0", PlayerPrefs.GetString("storedVersion"));

		string log = host.Do("run 0.5", "log");
		Assert.Equal(1, Count(log, "service=get_compatibility"));
		Assert.False(UI("IncompBox").activeSelf);
	}

	[Fact]
	public void OfflineStartShowsOneNoNetBoxAndRunsTheQueuedChecksOnceTheNetIsBack()
	{
		Host host = StartViewer(offline: true);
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
	public void LoadLevelSignalsReadyAndEveryPageCallReachesIt()
	{
		Host host = Stage.Open("viewer");
		Assert.Contains("ExternalCall UnityIsReady", host.StartText);
		host.Do("run 0.5", "log");

		string log = host.Do("send LoadObject SetMode first", "send LoadObject SetLevel 1", "send LoadObject SetFontColor 000000",
			"send LoadObject SetPlaying", "send LoadObject ShowBlankScreen", "send LoadObject SetWallHeight high", "log");
		Assert.DoesNotContain("error:", log);
		Assert.Contains("SetMode(first)", log);
		Assert.Contains("SetLevel() not implemented", log);
		Assert.Contains("SetFontColor() not implemented", log);
		Assert.Contains("SetPlaying is called", log);
		Assert.Contains("ShowBlankScreen()", log);
		Assert.Contains("Invalid input for SetWallHeight(): 'high'", log);

		host.Do("send LoadObject SetLanguage de");
		Assert.Equal("Deutsch", Localization.instance.currentLanguage);
		Assert.Contains("Anmelden", host.Do("show NoProject/Buttons/SignIn"));

		host.Do("send LoadObject SetBackgroundColor 336699");
		Assert.Equal(new Color(0.2f, 0.4f, 0.6f), UI("LoadCam").GetComponent<Camera>().backgroundColor);

		host.Do("send LoadObject ReceivedMemoryWarning");
		Assert.Contains("low-system-memory", host.Do("show _iosReceivedMemoryWarning"));

		// The wrapper's path: base urls, profile and level XML given, then Play builds the level.
		string xml = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Downloaded", "LevelDetailsTestItemColorsAndMaterials.xml"));
		int mark = LogUtil.LogText.Length;
		log = host.Do("send LoadObject SetUnityBaseUrl http://bundles.example/", "send LoadObject SetItemBaseUrl http://items.example/",
			"send LoadObject SetProfileUrl http://files.example/profiles/1.xml", "send LoadObject SetWallHeight 250",
			"send LoadObject SetLevelDetails @" + xml, "send LoadObject Play");
		RunUntil(host, () => LogUtil.LogText.IndexOf("Completed ShowLevel", Math.Min(mark, LogUtil.LogText.Length)) >= 0);
		Assert.Contains("ShowLevel(TEST_COLORS)", host.Do("log"));
		Assert.Matches(@"\d+ vertices", host.Do("scene"));
		Assert.Matches(@"ExternalCall GetCameraCallback -?\d+ -?\d+ \d+", host.Do("send LoadObject GetCamera"));

		log = host.Do("send LoadObject StopAndClean", "run 0.2", "log");
		Assert.Contains("StopAndClean called", log);
		Assert.Contains("bounds: none", host.Do("scene"));

		host.Do("send LoadObject SetProjectDetailsFromLaunchUrl pid=1&env=test");
		Assert.Equal("test", UrlManager.Environment);
		log = host.Do("send LoadObject Play", "log");
		Assert.Contains("LoadUrlsAndStartProject", log);
	}

	// ---- the rules they rest on -------------------------------------------------------------

	[Theory]
	[InlineData("full", false, false)]
	[InlineData("limited", true, true)]
	[InlineData("none", true, false)]
	public void CompatibilityAnswerDecidesTheBoxAndItsContinueButton(string answer, bool box, bool canContinue)
	{
		Host host = StartViewer(compat: answer);
		if (box) RunUntil(host, () => UI("IncompBox").activeSelf);
		else host.Do("run 1");
		Assert.Equal(box, UI("IncompBox").activeSelf);
		if (!box) return;
		Assert.Equal(canContinue, UI("IncompBox/Continue").activeSelf);
		Assert.NotEqual("", UI("IncompBox/Message").GetComponent<UILabel>().text);
		if (canContinue)
		{
			host.Do("click IncompBox/Continue", "run 1");
			Assert.False(UI("IncompBox").activeSelf);
		}
	}

	[Fact]
	public void ResumeRechecksCompatibilityAndConnectivityButPauseDoesNot()
	{
		Host host = StartViewer();
		host.Do("run 1", "log");
		Stage.Server.Compatibility = "limited";
		Assert.DoesNotContain("CheckCompatibility(", host.Do("pause", "run 0.5", "log"));
		Assert.False(UI("IncompBox").activeSelf);

		host.Do("resume");
		RunUntil(host, () => UI("IncompBox").activeSelf);
		Assert.True(UI("IncompBox").activeSelf);

		host.Do("net off", "pause", "resume");
		Assert.Equal(1, NoNetBoxes());
	}

	[Fact]
	public void BundleCacheIsCleanedOnlyWhenTheVersionChanges()
	{
		Host host = StartViewer();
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
	public void ScreenChangeReLaysTheMenusAndTheOpenListsClipping()
	{
		Host host = StartViewer();
		try
		{
			host.Do("click NoProject/Buttons/Language", "run 1");
			UIPanel panel = UI("Menus/Languages/Panel").GetComponent<UIPanel>();
			Assert.True(panel.gameObject.activeInHierarchy);

			// Portrait: 640 wide, taller by the aspect; the list clips below its 100 high header.
			host.Do("screen 768 1024");
			Assert.Equal(853, GameObject.Find("2D Root").GetComponent<UIRoot>().manualHeight);
			Assert.Equal(640, ActivationScript.NguiScreenWidth);
			Assert.Equal(new Vector4(0f, -476.5f, 640f, 753f), panel.clipRange);

			// Landscape: the aspect is capped, the height stays 640 and the width grows.
			host.Do("screen 1920 1080");
			Assert.Equal(640, GameObject.Find("2D Root").GetComponent<UIRoot>().manualHeight);
			Assert.Equal(1138, ActivationScript.NguiScreenWidth);
			Assert.Equal(new Vector4(0f, -370f, 640f, 540f), panel.clipRange);
		}
		finally
		{
			Screen.SetResolution(1024, 768);
		}
	}
}
