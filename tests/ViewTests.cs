/*
 * Drives the viewer scene through the host's command lines and checks view modes, movement, page
 * calls, menus, lists, labels, links, the log upload and smaller UI parts. Each test opens a fresh
 * scene with Stage.Open, and most load the demo project through Viewer(demo: true) and then wait
 * for a 3D overlay. Do runs its commands in order and returns what they printed, which tests
 * compare with the expected ExternalCall or OpenURL lines. Tests that change static state, such as
 * the planner flag, the application version or the disclaimer text, restore it in finally blocks,
 * because later tests in the same process read those statics.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Stage;

// Issue 7: view modes, flying and walking, page calls, menus and lists, info labels, links, the log
// upload and the smaller UI components, through the viewer scene of the host example.
public class ViewTests
{
	/// <summary>
	/// The order matches the controller paths in the mode-buttons test index by index, and the
	/// names double as the overlay's button names under Modes/.
	/// </summary>
	static readonly string[] Modes = { "First", "Male", "Female", "Fly" };

	/// The viewer, with the server's demo project shown in the fly view when asked.
	static Host Viewer(bool demo = false)
	{
		Host h = Stage.Open("viewer");
		if (demo)
		{
			// The launch URL gives the project id and environment, and Play starts loading; Until
			// then polls, by default for up to 8 seconds, until either 3D overlay is active.
			h.Do("send LoadObject SetProjectDetailsFromLaunchUrl pid=1&env=test", "send LoadObject Play");
			h.Until(h.In3d);
		}
		return h;
	}

	// `key None S` runs S seconds of frames without waiting (no key of the viewer is None).

	static Transform T(string path) { return Obj(path).transform; }
	/// <summary>
	/// Looked up on every use, so after each Stage.Open rebuilds the engine it refers to the
	/// current scene's script.
	/// </summary>
	static ActivationScript Act { get { return UnityEngine.Object.FindObjectOfType<ActivationScript>(); } }
	/// <summary>
	/// Tests treat a gray icon as the selected mode and a white one as any other.
	/// </summary>
	static Color Icon(string overlay, string mode) { return Obj("2D Root/" + overlay + "/Modes/" + mode + "/Icon").GetComponent<UISprite>().color; }
	/// <summary>
	/// Positions match within 0.02 units and floats within the given tolerance; a failure message
	/// prints both values.
	/// </summary>
	static void Near(Vector3 a, Vector3 b) { Assert.True(Vector3.Distance(a, b) < 0.02f, a + " != " + b); }
	static void Near(float a, float b, float tolerance = 0.05f) { Assert.True(Mathf.Abs(a - b) < tolerance, a + " != " + b); }

	// ---- the jobs ---------------------------------------------------------------------------

	[Fact]
	public void ModeButtonsTurnOnOnlyTheirViewMoveTheListenerSetTheLightsAndHighlight()
	{
		Host h = Viewer(demo: true);
		string[] controllers = { "3D Root/First", "3D Root/Male", "3D Root/Female", "3D Root/Fly" };
		// The list ends on First again, so returning to a mode already left is checked as well.
		foreach (string mode in new[] { "First", "Male", "Female", "Fly", "First" })
		{
			// key None runs 0.3 s of frames so the switch can settle before the checks.
			h.Do("click Overlay3d/Modes/" + mode, "key None 0.3");
			for (int i = 0; i < 4; ++i)
			{
				// Exactly one controller is active, and only the chosen mode's icon is gray.
				Assert.Equal(Modes[i] == mode, Obj(controllers[i]).activeSelf);
				Assert.Equal(Modes[i] == mode ? Color.gray : Color.white, Icon("Overlay3d", Modes[i]));
			}
			// First person has its own camera child, Male and Female share ThirdCam, and Fly is
			// itself a camera.
			string cam = mode == "First" ? "3D Root/First/Camera" : mode == "Fly" ? "3D Root/Fly" : "3D Root/ThirdCam";
			foreach (string c in new[] { "3D Root/First/Camera", "3D Root/ThirdCam", "3D Root/Fly" })
				Assert.Equal(c == cam, Obj(c).activeInHierarchy);
			// The active camera carries the MainCamera tag, and the audio listener has been moved
			// onto it.
			Assert.Equal("MainCamera", Obj(cam).tag);
			Near(T(cam).position, T("_AudioListener").position);
			Assert.Equal(mode == "First", Obj("3D Root/CeilingLight").activeSelf);
			// Each view has its own sun intensity: 0.15 for first person, 0.12 for fly and 0.14
			// for the two figures.
			float intensity = mode == "First" ? 0.15f : mode == "Fly" ? 0.12f : 0.14f;
			Assert.Equal(intensity, Obj("3D Root/DirLight").GetComponent<Light>().intensity);
			Assert.Equal(mode == "Fly" ? 0.8235294f : 200f / 255f, RenderSettings.ambientLight.r, 5);
			// The menu camera stays off in every 3D mode.
			Assert.False(Obj("2D Root/MenuCam").activeSelf);
		}
	}

	[Fact]
	public void FlyViewRotatesUntilSteeredTurnsZoomsAndEasesBackToItsStart()
	{
		Host h = Viewer(demo: true);
		Transform fly = T("3D Root/Fly");
		Camera cam = fly.GetComponent<Camera>();
		FlyLook look = fly.GetComponent<FlyLook>();
		// Pitch and yaw are taken before any frame runs, so the centre button can later be checked
		// against them.
		float startPitch = fly.eulerAngles.x;
		float yaw = fly.eulerAngles.y;
		// Left alone, the fly view auto-rotates, so within half a second its yaw has changed.
		h.Do("run 0.5");
		Assert.True(look.AutoPlay);
		Assert.NotEqual(yaw, fly.eulerAngles.y);

		// Steering stops the auto-rotation; once the button is let go the view stays.
		yaw = fly.eulerAngles.y;
		// Holding the left nav button steers, which switches AutoPlay off and turns the view by
		// more than 10 degrees.
		h.Do("press Nav/Left down", "run 0.5", "press Nav/Left up", "run 0.5");
		Assert.False(look.AutoPlay);
		Assert.True(Mathf.DeltaAngle(yaw, fly.eulerAngles.y) > 10f);
		yaw = fly.eulerAngles.y;
		// After release the yaw holds within 0.01 degrees, which shows that auto-rotation has not
		// resumed.
		h.Do("run 0.5");
		Near(yaw, fly.eulerAngles.y, 0.01f);
		h.Do("drag - 50 0");
		Assert.NotEqual(yaw, fly.eulerAngles.y);
		// The up button and an upward drag together raise the pitch by more than 5 degrees.
		h.Do("press Nav/Up down", "run 0.5", "press Nav/Up up", "drag - 0 -40");
		Assert.True(fly.eulerAngles.x > startPitch + 5f);

		// Keys and buttons change the field of view within the slider's 20..70.
		Assert.Equal(45f, cam.fieldOfView);
		// The keypad zooms by about 20 degrees a second: half a second takes 45 to about 35, and
		// three more seconds clamp at 20.
		h.Do("key KeypadPlus 0.5");
		Near(35f, cam.fieldOfView, 0.8f);
		h.Do("key KeypadPlus 3");
		Assert.Equal(20f, cam.fieldOfView);
		h.Do("key KeypadMinus 5");
		Assert.Equal(70f, cam.fieldOfView);
		// From 70, half a second on the plus button lowers the view angle by about 12.5, to
		// roughly 57.5.
		h.Do("press Zoom/Plus down", "key None 0.5", "press Zoom/Plus up");
		Near(57.5f, cam.fieldOfView, 1.8f);
		// The slider is the field of view reversed over 20..70: 20 gives 1, 70 gives 0, and 57.5
		// gives 1 − 37.5/50 = 0.25.
		Assert.Equal(1f - (cam.fieldOfView - 20f) / 50f, Obj("2D Root/Overlay3d/Zoom/Slider").GetComponent<UISlider>().sliderValue, 3);

		// Centre eases both the zoom and the pitch back to their start values within 2.5 s.
		h.Do("click Nav/Center", "run 2.5");
		Near(45f, cam.fieldOfView, 0.1f);
		Near(startPitch, fly.eulerAngles.x, 0.3f);
	}

	[Fact]
	public void WalkersGoForwardAndTurnAndTheFirstPersonViewTiltsWithinItsLimits()
	{
		Host h = Viewer(demo: true);
		h.Do("click Overlay3d/Modes/First");
		Transform first = T("3D Root/First"), camera = T("3D Root/First/Camera");
		h.Do("key RightArrow 1.5");	// from 315 degrees to 90, where the walks below meet no wall
		Vector3 start = first.position;
		// The heading is converted to radians to build the forward vector (sin, 0, cos) in the
		// floor plane.
		float yaw = first.eulerAngles.y * Mathf.Deg2Rad;
		h.Do("key UpArrow 1");
		// One second of walking moves 1.5 units along the heading.
		Near(start + 1.5f * new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)), first.position);
		float heading = first.eulerAngles.y;
		h.Do("key LeftArrow 0.5");
		// Half a second of turning turns 45 degrees, and Repeat keeps the expected heading within
		// 0..360.
		Near(Mathf.Repeat(heading - 45f, 360f), first.eulerAngles.y, 0.5f);

		// Shift with the arrows tilts the camera only; the tilt stops at 80 degrees.
		Vector3 at = first.position;
		h.Do("key LeftShift+UpArrow 0.5");
		// Tilting runs at about 50 degrees a second, so half a second gives −25. Five seconds the
		// other way stop at the 80 limit, while the body keeps its place and stays level.
		Near(-25f, first.GetComponent<FPSInputControllerMod>().Pitch, 0.5f);
		h.Do("key LeftShift+DownArrow 5");
		Assert.Equal(80f, first.GetComponent<FPSInputControllerMod>().Pitch, 3);
		Near(at, first.position);
		Assert.Equal(0f, first.eulerAngles.x);

		// The figure walks along its move direction with the nav wheel and turns with it.
		h.Do("click Overlay3d/Modes/Male");
		Transform male = T("3D Root/Male");
		// The move direction is read before walking, so the walk can be measured along it.
		Vector3 dir = male.GetComponent<ThirdPersonControllerMod>().GetMoveDirection();
		at = male.position;
		h.Do("press Nav/Up down", "key None 1", "press Nav/Up up", "key None 0.5");
		// A dot product over 1 means more than one unit covered along the direction, and a cross
		// product near zero means no sideways drift.
		Assert.True(Vector3.Dot(male.position - at, dir) > 1f);
		Near(0f, Vector3.Cross(male.position - at, dir).magnitude, 0.01f);
		h.Do("press Nav/Right down", "key None 0.5", "press Nav/Right up", "key None 0.5");
		Vector3 turned = male.GetComponent<ThirdPersonControllerMod>().GetMoveDirection();
		// A dot product below 0.94 means a turn of more than about 20 degrees, and the figure now
		// faces where it walks.
		Assert.True(Vector3.Dot(dir, turned) < 0.94f);
		Near(turned, male.forward);

		// Walls stop the walker its radius short (wall 15's face is at z 4.85); the kitchen floor,
		// 20 cm up and within its step, lifts it.
		h.Do("click Overlay3d/Modes/First", "click Nav/Center", "key RightArrow 0.5", "key UpArrow 5");
		Near(new Vector3(1f, 0f, 4.55f), first.position);
		h.Do("key RightArrow 1", "key UpArrow 2.5");
		// The walker ends 0.2 up, at the height of the kitchen floor.
		Near(0.2f, first.position.y, 0.01f);
	}

	[Fact]
	public void PageCallsPickTheStartModeReportTheCameraAndOpenThePlanner()
	{
		Host h = Viewer();
		// Before any project is loaded, the planner call prints nothing.
		Assert.Equal("", h.Do("send ActivationObject LaunchHomeDesigner"));
		// The demo button loads the project the server answers without a pid, in the mode asked for.
		h.Do("send LoadObject SetMode female", "click NoProject/Buttons/Demo");
		h.Until(h.In3d);
		Assert.Equal("Family house", ProjectInfoManager.ProjectTitle);
		h.Do("run 0.3");
		Assert.True(Obj("3D Root/Female").activeSelf);
		Assert.Equal(Color.gray, Icon("Overlay3d", "Female"));
		// With a project loaded, the same call reaches the page as OpenPlanner.
		Assert.Equal("ExternalCall OpenPlanner L1\n", h.Do("send ActivationObject LaunchHomeDesigner"));

		h.Do("click Overlay3d/Modes/First", "key UpArrow 1", "key RightArrow 0.3");
		Transform first = T("3D Root/First");
		// The pose is reported as x and z in hundredths, rounded, and the heading as (360 − yaw)
		// mod 360, so a yaw of 90 gives 270 and a yaw of 0 gives 0.
		string pose = "ExternalCall GetCameraCallback " + Mathf.RoundToInt(first.localPosition.x * 100f) + " "
			+ Mathf.RoundToInt(first.localPosition.z * 100f) + " " + Mathf.RoundToInt(360f - first.localEulerAngles.y) % 360 + "\n";
		Assert.Equal(pose, h.Do("send LoadObject GetCamera"));
		// The C key prints the same callback as the page's GetCamera.
		Assert.Equal(pose, h.Do("key C"));

		h.Do("log");
		// An unknown code is rejected with a log line, and asking for the current language is only
		// noted, so English stays.
		h.Do("send ActivationObject SetLanguage xx", "send ActivationObject SetLanguage en");
		string log = h.Do("log");
		Assert.Contains("Invalid language code 'xx'", log);
		Assert.Contains("Language already set to English", log);
		Assert.Equal("English", Localization.instance.currentLanguage);

		Light sun = Obj("3D Root/DirLight").GetComponent<Light>();
		// The shadows switch between none and soft, with no step in between.
		h.Do("send ActivationObject SetShowShadows false");
		Assert.Equal(LightShadows.None, sun.shadows);
		h.Do("send ActivationObject SetShowShadows true");
		Assert.Equal(LightShadows.Soft, sun.shadows);

		// showMessage uses the incompatibility box with the given text and without a Continue
		// button.
		h.Do("send ActivationObject showMessage Please update the app");
		Assert.True(h.Active("2D Root/IncompBox"));
		Assert.Equal("Please update the app", h.Label("IncompBox/Message"));
		Assert.False(Obj("2D Root/IncompBox/Continue").activeSelf);
	}

	[Fact]
	public void MenusLeadFromTheViewsToTheProjectMenusAndBack()
	{
		Host h = Viewer(demo: true);
		// Opening the menu from a figure view turns on the project menu and its camera and turns
		// off the controller and the 3D overlay.
		h.Do("click Overlay3d/Modes/Male", "click Overlay3d/Menu");
		Assert.True(h.Active("Menus/Project3d") && h.Active("2D Root/MenuCam"));
		Assert.False(h.In3d() || Obj("3D Root/Male").activeSelf);

		// The media view replaces the menu camera with its own camera and panel.
		h.Do("click Project3d/Buttons/Media");
		Assert.True(h.Active("3D Root/MediaCam") && h.Active("2D Root/Media"));
		Assert.False(h.Active("2D Root/MenuCam"));
		h.Do("click Media/Menu");
		Assert.True(h.Active("Menus/ProjectMedia"));
		h.Do("click ProjectMedia/Menu3d");
		Assert.True(h.Active("Menus/Project3d"));

		// The about menu slides in with the build label; its back button now leads to this menu.
		h.Do("click Project3d/Buttons/About", "run 0.6");
		Assert.True(h.Active("Menus/About"));
		Assert.False(h.Active("Menus/Project3d"));
		Assert.Equal("(-1)", h.Label("About/Build"));
		h.Do("click About/Back", "run 0.6");
		Assert.True(h.Active("Menus/Project3d"));
		Assert.False(h.Active("Menus/About"));

		// View3d returns to Male, the mode used last.
		h.Do("click Project3d/Buttons/View3d");
		Assert.True(h.In3d() && Obj("3D Root/Male").activeSelf);
		h.Do("send ActivationObject SwitchToPreviousMenuMode");
		Assert.True(h.Active("Menus/Project3d"));
		Assert.False(Obj("3D Root/Male").activeSelf);
		// Closing the project leads back to the start menu.
		h.Do("click Project3d/Buttons/Close");
		Assert.True(h.Active("Menus/NoProject"));
	}

	[Fact]
	public void LanguageListSwitchesTheLanguageOfButtonsAndBoxesAndGoesBack()
	{
		Host h = Viewer();
		// The English text is read before switching, so the translated one can be shown to differ
		// from it.
		string englishNoNet = Localization.instance.Get("ErrorMsgNoInternet");
		h.Do("click NoProject/Buttons/Language", "run 0.6");
		// Rows list the languages in order, and the tick icon marks only the current one.
		Assert.Equal("English", h.Label("Languages/Panel/Table/001_listItem/Label"));
		Assert.Equal("Deutsch", h.Label("Languages/Panel/Table/002_listItem/Label"));
		Assert.True(h.Active("Languages/Panel/Table/001_listItem/Icon"));
		Assert.False(h.Active("Languages/Panel/Table/002_listItem/Icon"));

		// Picking a row switches the language and slides back to the start menu with its labels
		// translated.
		h.Do("click Languages/Panel/Table/002_listItem", "run 0.6");
		Assert.Equal("Deutsch", Localization.instance.currentLanguage);
		Assert.True(h.Active("Menus/NoProject"));
		Assert.False(h.Active("Menus/Languages"));
		Assert.Equal("Anmelden", h.Label("NoProject/Buttons/SignIn"));
		try
		{
			// Going offline and resuming runs a connectivity check, whose box takes its message
			// from the new language.
			h.Do("net off", "resume");
			string message = h.Label("_NoNetErrorBox/Message");
			Assert.Equal(Localization.instance.Get("ErrorMsgNoInternet"), message);
			Assert.NotEqual(englishNoNet, message);
		}
		finally
		{
			h.Do("net on");
		}
	}

	[Fact]
	public void LevelListNamedByItsButtonGoesTo3dOnTheSelectedLevel()
	{
		Host h = Viewer(demo: true);
		DynamicList list = Obj("2D Root/Menus/Levels").GetComponent<DynamicList>();
		// The list has no name until a button opens it; the Levels button then names it after
		// itself.
		Assert.Null(list.NameTag);
		h.Do("click Overlay3d/Menu", "click Project3d/Buttons/Levels", "run 0.6", "log");
		Assert.Equal("Levels", list.NameTag);
		Assert.Equal("Ground floor", h.Label("Levels/Panel/Table/001_listItem/Label"));
		Assert.True(h.Active("Levels/Panel/Table/001_listItem/Icon"));
		// Picking the ticked current level goes back to the 3D fly view and logs no ShowLevel
		// call.
		h.Do("click Levels/Panel/Table/001_listItem");
		Assert.True(h.In3d() && Obj("3D Root/Fly").activeSelf);
		Assert.DoesNotContain("ShowLevel(", h.Do("log"));
	}

	[Fact]
	public void InfoLabelsShowTheVersionTitleAndItemsLoaded()
	{
		// The version is set before the scene opens, so both version labels read it. It is reset
		// in finally because other tests expect 1.0.0.
		Application.SetVersion("2.5.0");
		try
		{
			Host h = Viewer(demo: true);
			Assert.Equal("Version 2.5.0", h.Label("NoProject/Version"));
			Assert.Equal("Version 2.5.0", h.Label("About/Version"));
			h.Do("click Overlay3d/Menu");
			Assert.Equal("Family house", h.Label("Project3d/Title"));
			// A 103-character title no longer fits the label, which then ends in an ellipsis.
			ProjectInfoManager.ProjectTitle = "Family house " + new string('x', 90);
			Assert.Matches(@"^Family house x+\.\.\.$", h.Label("Project3d/Title"));	// cut to the label's width
			// Items read as loaded / total, both in the project menu and on the loading screen.
			Assert.Equal("10 / 10", h.Label("Project3d/Items"));
			Assert.Equal("10 / 10", h.Label("Loading/Items"));
		}
		finally
		{
			Application.SetVersion("1.0.0");
		}
	}

	[Fact]
	public void LinksOpenTheirPagesByLanguageAndClearCacheEmptiesTheCache()
	{
		Host h = Viewer(demo: true);
		// Loading the demo filled the cache, and Clear Cache on the start menu empties it
		// completely.
		Assert.True(Caching.spaceOccupied > 0);
		h.Do("click Overlay3d/Menu", "click Project3d/Buttons/Close", "click NoProject/Buttons/ClearCache");
		Assert.Equal(0, Caching.spaceOccupied);

		Assert.Matches(@"^OpenURL http://test\.account\.[a-z]+\.com/user/add\n$", h.Do("click NoProject/Buttons/SignUp"));
		Assert.Matches(@"^OpenURL http://www\.[a-z]+\.com\n$", h.Do("click NoProject/Buttons/Web"));
		h.Do("send ActivationObject SetLanguage de");
		// The web and pricing links follow the language: after switching to German, both use the
		// German domain.
		Assert.Matches(@"^OpenURL http://www\.[a-z]+\.de\n$", h.Do("click NoProject/Buttons/Web"));
		h.Do("send ActivationObject SwitchToBecomeVip");
		Assert.Matches(@"^OpenURL http://www\.[a-z]+\.de/pricing\n$", h.Do("click BecomeVip/Pricing"));
	}

	[Fact]
	public void ShiftLUploadsTheLogAndWithAltInTheProductViewerAScreenshot()
	{
		string uploads = Path.Combine(Stage.Server.ReceivedDir, "uploads.txt");
		// Entries in the uploads file are separated by "=== ", so the number of parts minus one is
		// the number of uploads. Counting from the value before lets earlier tests' uploads in the
		// shared directory stay.
		Func<int> count = () => File.Exists(uploads) ? File.ReadAllText(uploads).Split("=== ").Length - 1 : 0;
		int before = count();
		Host h = Viewer();
		h.Do("key LeftShift+L");
		h.Until(() => count() == before + 1);
		string last = File.ReadAllText(uploads).Split("=== ").Last();
		// A log upload carries the page path, the log lines and the device data, but no
		// screenshot.
		Assert.Contains("/levelviewer.php", last);
		Assert.Contains("ActivationScript.Awake()", last);
		Assert.Contains("deviceModel: ", last);
		Assert.DoesNotContain("screenShot", last);

		h = Stage.Open("product");
		// Alt in the product scene adds a screenshot. Its saved file name is taken from the "bytes
		// saved as" line and must exist in the received directory.
		h.Do("key LeftShift+LeftAlt+L");
		h.Until(() => count() == before + 2);
		last = File.ReadAllText(uploads).Split("=== ").Last();
		Assert.Contains("logText: ", last);
		string png = System.Text.RegularExpressions.Regex.Match(last, @"screenShot: \d+ bytes saved as (\S+)").Groups[1].Value;
		Assert.True(File.Exists(Path.Combine(Stage.Server.ReceivedDir, png)), last);
	}

	// ---- the smaller components ---------------------------------------------------------------

	[Fact]
	public void StartSettingsAndTheShadowsSwitch()
	{
		Host h = Viewer();
		// ActivateOnAwake, InitializeSettings and Activator on a desktop screen.
		Assert.True(h.Active("2D Root/Menus"));
		// On a desktop screen no error box shows, shadows use 4 cascades, and the web button is
		// shown in place of the store button.
		Assert.False(h.Active("2D Root/ErrorBox") || h.Active("2D Root/IncompBox"));
		Assert.Equal(4, QualitySettings.shadowCascades);
		Assert.True(h.Active("NoProject/Buttons/Web"));
		Assert.False(h.Active("NoProject/Buttons/Store"));

		// ButtonToggle: on at start, each click flips its tick and the shadows.
		Light sun = Obj("3D Root/DirLight").GetComponent<Light>();
		Assert.Equal(LightShadows.Soft, sun.shadows);
		h.Do("send LoadObject SetProjectDetailsFromLaunchUrl pid=1&env=test", "send LoadObject Play");
		h.Until(h.In3d);
		// Each click on the shadows toggle flips both the light's shadows and the toggle's tick.
		h.Do("click Overlay3d/Shadows");
		Assert.Equal(LightShadows.None, sun.shadows);
		Assert.False(h.Active("Overlay3d/Shadows/Check"));
		h.Do("click Overlay3d/Shadows");
		Assert.Equal(LightShadows.Soft, sun.shadows);
		Assert.True(h.Active("Overlay3d/Shadows/Check"));
	}

	[Fact]
	public void PhoneScreenHasTheStoreButtonTheMobileSiteAndTheMobileOverlayInOneRow()
	{
		Host h = Stage.Open("viewer", phone: true);
		// Activator and LaunchUrl: the app store button instead of the web site, and the mobile site.
		Assert.True(h.Active("NoProject/Buttons/Store"));
		Assert.False(h.Active("NoProject/Buttons/Web"));
		// On the phone-sized screen the store button opens the app page, and pricing opens the
		// mobile site.
		Assert.Matches(@"^OpenURL https://play\.google\.com/store/apps/details\?id=[a-z.]+\n$", h.Do("click NoProject/Buttons/Store"));
		h.Do("send ActivationObject SwitchToBecomeVip");
		Assert.Matches(@"^OpenURL http://m\.[a-z]+\.com/pricing\n$", h.Do("click BecomeVip/Pricing"));

		h.Do("send LoadObject SetMode male", "send LoadObject SetProjectDetailsFromLaunchUrl pid=1&env=test", "send LoadObject Play");
		h.Until(h.In3d);
		h.Do("run 0.3");
		// A small screen uses the mobile overlay and keeps the desktop overlay off.
		Assert.False(h.Active("2D Root/Overlay3d"));
		Assert.Equal(Color.gray, Icon("Overlay3dMobile", "Male"));
		// 640 wide: six slots of 106.7, the nav buttons first and the menu button last.
		Near(-266.667f, T("2D Root/Overlay3dMobile/Nav/Up").localPosition.x);
		Near(53.333f, T("2D Root/Overlay3dMobile/Nav/Right").localPosition.x);
		Near(266.667f, T("2D Root/Overlay3dMobile/Menu").localPosition.x);
		// In landscape at 450x300 the width becomes 640 · 1.5 = 960, so the slots are 160 wide and
		// the end centres sit at ±400.
		h.Do("screen 450 300");
		Near(400f, T("2D Root/Overlay3dMobile/Menu").localPosition.x);
		Near(-400f, T("2D Root/Overlay3dMobile/Nav/Up").localPosition.x);
	}

	[Fact]
	public void PlannerButtonFollowsIsPlannerAndOpensThePlanner()
	{
		try
		{
			Host h = Viewer(demo: true);
			h.Do("click Overlay3d/Menu");
			// The button follows the static flag as soon as it changes, without reopening the
			// menu; finally resets the flag so other tests start with it false.
			Assert.False(h.Active("Project3d/Buttons/Planner"));
			LoadLevel.IsPlanner = true;
			Assert.True(h.Active("Project3d/Buttons/Planner"));
			Assert.Equal("ExternalCall OpenPlanner L1\n", h.Do("click Project3d/Buttons/Planner"));
			LoadLevel.IsPlanner = false;
			Assert.False(h.Active("Project3d/Buttons/Planner"));
		}
		finally
		{
			LoadLevel.IsPlanner = false;
		}
	}

	[Fact]
	public void DebugPanelsSetSsaoAndTheShadowDistance()
	{
		Host h = Viewer(demo: true);
		SSAOEffect ssao = Obj("3D Root/Fly").GetComponent<SSAOEffect>();
		bool was = ssao.enabled;
		// Presses at fixed screen points reach the debug panels: the first toggles SSAO, the
		// second sets the radius to 0.55, the third sets the shadow distance to 100.5.
		h.Do("mouse 820 20 up");
		Assert.Equal(!was, ssao.enabled);
		h.Do("mouse 914 60 down");
		Assert.Equal(0.55f, ssao.m_Radius, 3);
		h.Do("mouse 914 150 down");
		Assert.Equal(100.5f, QualitySettings.shadowDistance, 3);
	}

	// ---- the rules they rest on ---------------------------------------------------------------

	[Fact]
	public void PersonControllersHandTheirPoseOnAndARepeatedModeChangesNothing()
	{
		Host h = Viewer(demo: true);
		// First person is moved and turned away from its start, so the pose that is handed on can
		// be told apart.
		h.Do("click Overlay3d/Modes/First", "key UpArrow 0.5", "key LeftArrow 0.3");
		Transform first = T("3D Root/First"), male = T("3D Root/Male"), female = T("3D Root/Female");
		h.Do("click Overlay3d/Modes/Male");
		// Male takes the first-person position, and its move direction is built from the
		// first-person yaw.
		Near(first.localPosition, male.localPosition);
		float yaw = first.localEulerAngles.y * Mathf.Deg2Rad;
		Near(new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)), male.GetComponent<ThirdPersonControllerMod>().GetMoveDirection());

		h.Do("key UpArrow 0.5", "key RightArrow 0.3");
		h.Do("click Overlay3d/Modes/Female");
		Near(male.localPosition, female.localPosition);
		Near(male.forward, female.forward);
		h.Do("key UpArrow 0.5");
		Vector3 walked = female.localPosition;
		// Choosing the current figure mode again logs no mode change and leaves the figure where
		// it walked.
		h.Do("log", "click Overlay3d/Modes/Female");
		Assert.DoesNotContain("OnModeChanged", h.Do("log"));
		Assert.Equal(walked, female.localPosition);
		h.Do("click Overlay3d/Modes/First");
		// Back in first person, both the position and the heading come from the female figure.
		Near(female.localPosition, first.localPosition);
		Near(female.localEulerAngles.y, first.localEulerAngles.y, 0.1f);

		// The fly view keeps its own place; choosing it again starts the auto-rotation again.
		FlyLook look = T("3D Root/Fly").GetComponent<FlyLook>();
		h.Do("click Overlay3d/Modes/Fly", "press Nav/Left down", "key None 0.3", "press Nav/Left up", "key None 0.3");
		Assert.False(look.AutoPlay);
		// Unlike the figure modes, choosing Fly again while it is current restarts the
		// auto-rotation.
		h.Do("click Overlay3d/Modes/Fly");
		Assert.True(look.AutoPlay);
		Assert.Equal(ActivationScript.Mode.Fly, Act.LastUsedInteractive3dMode);
	}

	[Fact]
	public void DisclaimerHoldsTheFirstSwitchOutOfLoadingUntilItIsHidden()
	{
		Host h = Viewer(demo: true);
		try
		{
			ProjectInfoManager.DisclaimerText = "Mind the step";
			// A display time of 0 makes the disclaimer wait for its OK button.
			ProjectInfoManager.DisclaimerDisplayTime = 0;
			// Only a switch out of the loading view waits for it.
			Act.SwitchToMode(ActivationScript.Mode.FirstPerson);
			Assert.True(Obj("3D Root/First").activeSelf);
			Assert.False(h.Active("2D Root/Disclaimer"));

			// Switches made after leaving the loading view are held back. The disclaimer shows,
			// the fly controller stays on, and neither the loading screen nor an overlay shows.
			Act.SwitchToMode(ActivationScript.Mode.Loading_NonInteractive);
			Act.SwitchToMode(ActivationScript.Mode.Male);
			Act.SwitchToMode(ActivationScript.Mode.Female);
			h.Do("run 1");
			Assert.True(h.Active("2D Root/Disclaimer") && h.Active("Disclaimer/OK"));
			Assert.Equal("Mind the step", h.Label("Disclaimer/Body"));
			Assert.False(h.Active("2D Root/Loading") || h.In3d());
			Assert.True(Obj("3D Root/Fly").activeSelf);
			Assert.False(Obj("3D Root/Male").activeSelf || Obj("3D Root/Female").activeSelf);

			// OK hides it and runs the queued switches in order.
			h.Do("click Disclaimer/OK", "key None 0.3");
			Assert.False(h.Active("2D Root/Disclaimer"));
			Assert.True(Obj("3D Root/Female").activeSelf && h.In3d());
			Assert.Equal(Color.gray, Icon("Overlay3d", "Female"));
			Assert.Equal("", ProjectInfoManager.DisclaimerText);
			Act.SwitchToMode(ActivationScript.Mode.Loading_NonInteractive);
			Act.SwitchToMode(ActivationScript.Mode.Male);
			Assert.True(Obj("3D Root/Male").activeSelf);

			// A timed one has no OK button and lets the switch through when its time is up.
			ProjectInfoManager.DisclaimerText = "Example furniture";
			// With one second set, the disclaimer still shows after 0.5 s and has gone by 1.2 s,
			// when first person turns on.
			ProjectInfoManager.DisclaimerDisplayTime = 1;
			Act.SwitchToMode(ActivationScript.Mode.Loading_NonInteractive);
			Act.SwitchToMode(ActivationScript.Mode.FirstPerson);
			h.Do("run 0.5");
			Assert.True(h.Active("2D Root/Disclaimer"));
			Assert.False(h.Active("Disclaimer/OK") || Obj("3D Root/First").activeSelf);
			h.Do("run 0.7");
			Assert.False(h.Active("2D Root/Disclaimer"));
			Assert.True(Obj("3D Root/First").activeSelf);
		}
		finally
		{
			ProjectInfoManager.DisclaimerText = string.Empty;
		}
	}

	[Fact]
	public void TransitionSlidesAndFadesIgnoresClicksWhileSlidingAndTurnsTheReturnButtonAround()
	{
		Host h = Viewer();
		ButtonTransition about = Obj("2D Root/Menus/NoProject/Buttons/About").GetComponent<ButtonTransition>();
		// Fading is switched on for this button only; the next Stage.Open rebuilds the scene.
		about.UseFading = true;
		GameObject from = Obj("2D Root/Menus/NoProject"), to = Obj("2D Root/Menus/About");
		h.Do("click NoProject/Buttons/About", "key None 0.2");
		// Half way: the start menu leaves to the left, the about menu comes in from the right.
		Assert.True(from.transform.localPosition.x < -10f && to.transform.localPosition.x > 10f);
		Assert.True(from.GetComponentInChildren<UIWidget>().alpha < 1f && to.GetComponentInChildren<UIWidget>().alpha > 0f);
		// A second click while the slide runs adds no tweens, since each menu keeps a single
		// TweenPosition.
		h.Do("click NoProject/Buttons/About");
		Assert.Single(from.GetComponents<TweenPosition>());
		Assert.Single(to.GetComponents<TweenPosition>());
		// By 0.6 s in, the source menu is hidden, both menus are back at zero, and the target has
		// no tweens and full alpha.
		h.Do("key None 0.4");
		Assert.False(from.activeSelf);
		Assert.True(to.activeSelf);
		Assert.Equal(Vector3.zero, from.transform.localPosition);
		Assert.Equal(Vector3.zero, to.transform.localPosition);
		Assert.Empty(to.GetComponents<UITweener>());
		Assert.Equal(1f, to.GetComponentInChildren<UIWidget>().alpha);

		// The return button slides (and fades) the other way; then the button takes clicks again.
		ButtonTransition back = Obj("2D Root/Menus/About/Back").GetComponent<ButtonTransition>();
		// The back button is set up as the reverse transition: from About to the start menu,
		// sliding right, with fading carried over.
		Assert.Equal((to, from, ButtonTransition.TransitionType.SlideRight, true), (back.From, back.To, back.Transition, back.UseFading));
		h.Do("click About/Back", "key None 0.2");
		Assert.True(to.transform.localPosition.x > 10f && from.transform.localPosition.x < -10f);
		h.Do("key None 0.4");
		Assert.True(from.activeSelf && !to.activeSelf);
		Assert.Equal(1f, from.GetComponentInChildren<UIWidget>().alpha);
		h.Do("click NoProject/Buttons/About", "key None 0.6");
		Assert.True(to.activeSelf && !from.activeSelf);
	}

	[Fact]
	public void BecomeVipBackLeadsToTheMenuShownBeforeOrTheStartMenu()
	{
		Host h = Viewer();
		// Opened from About, the VIP menu sets its back button to lead to About.
		h.Do("click NoProject/Buttons/About", "run 0.6", "send ActivationObject SwitchToBecomeVip");
		Assert.True(h.Active("Menus/BecomeVip"));
		Assert.False(h.Active("Menus/About"));
		ButtonTransition back = Obj("2D Root/Menus/BecomeVip/Back").GetComponent<ButtonTransition>();
		Assert.Equal(Obj("2D Root/Menus/About"), back.To);
		h.Do("click BecomeVip/Back", "run 0.6");
		Assert.True(h.Active("Menus/About"));
		Assert.False(h.Active("Menus/BecomeVip"));

		// The same mode again is ignored; forced while the VIP menu shows, back and the previous
		// menu become the start menu.
		h.Do("send ActivationObject SwitchToBecomeVip");
		Assert.True(h.Active("Menus/About"));
		// A forced switch while the VIP menu shows keeps About the first time. The second time the
		// menu shown before is VIP itself, so back and the previous menu become the start menu.
		Act.SwitchToMode(ActivationScript.Mode.Menu_BecomeVip, true);
		Assert.Equal(Obj("2D Root/Menus/About"), back.To);
		Act.SwitchToMode(ActivationScript.Mode.Menu_BecomeVip, true);
		Assert.Equal(Obj("2D Root/Menus/NoProject"), back.To);
		h.Do("send ActivationObject SwitchToPreviousMenuMode");
		Assert.False(h.Active("Menus/BecomeVip"));
		Assert.True(h.Active("Menus/NoProject"));
	}
}
