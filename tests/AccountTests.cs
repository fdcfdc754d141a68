using System;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using Xunit;

// Issue 6: signing in and out, the project list and the environment, through the viewer scene.
public class AccountTests
{
	/// <summary>
	/// The account the sign-in tests use; the asserts below expect it to come back with the name
	/// Anna Berg and the licence Free.
	/// </summary>
	const string Anna = "anna@example.com", AnnaPass = "anna-pass-1";

	/// Fills in and sends the open sign-in form, and waits for the answer.
	static void Try(Host h, string email, string password)
	{
		// Waits on the loading sign rather than on the sign-in state, so it also returns after a
		// refusal and the caller can read the error label next.
		h.Do("input SignIn/Email " + email, "input SignIn/Password " + password, "click SignIn/Button");
		h.Until(() => !h.Active("SignIn/Loading"));
	}

	static bool SignedIn() { return SignInManager.Instance.IsSignedIn; }

	static string Text(string key) { return Localization.instance.Get(key); }

	/// <summary>
	/// Runs the engine loop with realTime off for the given seconds and puts the former setting
	/// back in finally, even if Run throws; the broken-reply theory uses it to get past a 31-second
	/// wait.
	/// </summary>
	static void RunGameTime(float seconds)
	{
		bool was = EngineLoop.realTime;
		EngineLoop.realTime = false;
		try { EngineLoop.Run(seconds); }
		finally { EngineLoop.realTime = was; }
	}

	// ---------------------------------------------------------------- jobs

	[Fact]
	public void SignInFormChecksTheNetKeepsTheAccountSavesTheInputsAndCloses()
	{
		Host h = Stage.Open("viewer");
		// The net goes off only after both inputs are filled, so the click meets the no-net box;
		// the next asserts expect that box and no loading sign.
		h.Do("click NoProject/Buttons/SignIn", "run 0.6", "input SignIn/Email " + Anna, "input SignIn/Password " + AnnaPass,
			"net off", "click SignIn/Button");
		Assert.True(h.Active("_NoNetErrorBox"));
		Assert.False(h.Active("SignIn/Loading"));
		// With the net back on, confirming the box is expected to send the request, as the loading
		// sign then shows.
		h.Do("net on", "click _NoNetErrorBox/Button");
		Assert.True(h.Active("SignIn/Loading"));
		h.Until(SignedIn);
		SignInManager s = SignInManager.Instance;
		Assert.False(string.IsNullOrEmpty(s.SignInToken));
		// The tuple compares the e-mail, name and licence in one assert.
		Assert.Equal((Anna, "Anna Berg", "Free"), (s.Email, s.Username, s.LicenseName));
		Assert.Equal(Anna, PlayerPrefs.GetString("UserEmail"));
		// The password stays saved while signed in; the sign-out test checks that it is removed.
		Assert.Equal(AnnaPass, PlayerPrefs.GetString("UserPassword"));
		Assert.Equal(Anna, h.Label("NoProject/Email"));
		Assert.True(h.Active("NoProject/Buttons/SignOut") && h.Active("NoProject/Buttons/Projects"));
		Assert.False(h.Active("NoProject/Buttons/SignIn") || h.Active("SignIn/Loading"));
		// The extra 0.6 seconds let the sign-in menu finish closing before its absence is checked.
		h.Do("run 0.6");
		Assert.False(h.Active("Menus/SignIn"));
	}

	[Fact]
	public void NextStartSignsInWithTheSavedInputsWhileTheSpinnerTurns()
	{
		Host h = Stage.Open("viewer");
		h.SignIn();
		// Signed in, the account link (LaunchUrl) opens the account's home page.
		Assert.Matches(@"^OpenURL https://account\.[a-z]+\.com/home\n$", h.Do("click NoProject/Buttons/Account"));
		// keepPrefs keeps the saved e-mail and password, so the new scene signs in by itself while
		// the SigningIn cover hides the buttons.
		h = Stage.Open("viewer", keepPrefs: true);
		Assert.True(h.Active("2D Root/SigningIn"));
		Assert.False(h.Active("NoProject/Buttons"));
		h.Until(() => !h.Active("2D Root/SigningIn"));
		// A turned spinner shows it was animated during the sign-in.
		Assert.True(Stage.Obj("2D Root/SigningIn/Spinner").transform.localEulerAngles.y > 0f);	// RotateObject
		Assert.True(h.Active("NoProject/Buttons"));
		Assert.Equal(Anna, h.Label("NoProject/Email"));
	}

	[Fact]
	public void SocialLoginSignsInAndIsUsedAtTheNextStart()
	{
		// Four fields split by "|"; the first is the id the viewer saves as facebookId, as
		// asserted below, and the theory further down blanks them in turn.
		Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", "100002|Ben Olsen|fb-token-ben|ben@example.com");
		try
		{
			Host h = Stage.Open("viewer");
			h.Do("click NoProject/Buttons/SignIn", "run 1", "click SignIn/Facebook");
			h.Until(SignedIn);
			Assert.Equal("ben@example.com", h.Label("NoProject/Email"));
			Assert.Equal("100002", PlayerPrefs.GetString("facebookId"));
		}
		finally { Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", null); }
		// The variable is cleared before this start, so the sign-in here rests on what the first
		// run saved.
		Host next = Stage.Open("viewer", keepPrefs: true);
		next.Until(SignedIn);
		Assert.Equal("ben@example.com", SignInManager.Instance.Email);
	}

	[Fact]
	public void WebBuildTakesTheBrowserSession()
	{
		Host h = Stage.Open("viewer", web: true);
		h.Until(SignedIn);
		Assert.True(h.Active("NoProject/Buttons/Projects"));
		Stage.Server.BrowserUser = null;
		try
		{
			Host signedOut = Stage.Open("viewer", web: true);
			string log = "";
			// Each log read is added up, so the state line can still be found after the completion
			// line appears.
			signedOut.Until(() => (log += signedOut.Do("log")).Contains("Sign in completed"));
			Assert.False(SignedIn());
			Assert.Contains("Setting signinstate=False", log);	// the busy state ends with the request
		}
		finally { Stage.Server.BrowserUser = Anna; }
	}

	[Fact]
	public void DestroyedMenusLetGoOfTheSessionAndPageEvents()
	{
		Host h = Stage.Open("viewer");
		// Opening the language list first wakes its panel, so it has subscribed before the menus
		// are destroyed.
		h.Do("click NoProject/Buttons/Language", "run 0.6");	// the list's panel wakes
		UnityEngine.Object.Destroy(Stage.Obj("2D Root/Menus"));
		UnityEngine.Object.Destroy(Stage.Obj("2D Root/Loading"));
		h.Do("run 0.1");
		var handlers = new Delegate[] { SignInManager.Instance.onSignInStateChange, ProjectInfoManager.onTitleChange, UrlManager.onEnvironmentChange,
			LoadLevel.onIsPlannerChanged, UnityEngine.Object.FindObjectOfType<ActivationScript>().onResolutionChange,
			UnityEngine.Object.FindObjectOfType<BundleLoader>().onNumItemsChanged };
		// A destroyed Unity object compares equal to null while the reference stays, so this finds
		// handlers still subscribed for a destroyed target.
		Assert.DoesNotContain(handlers.Where(d => d != null).SelectMany(d => d.GetInvocationList()),
			d => d.Target is UnityEngine.Object o && o == null);
	}

	[Fact]
	public void SignOutEndsTheSessionAndDropsTheList()
	{
		Host h = Stage.Open("viewer");
		h.SignIn();
		// Kept to ask the server afterwards whether logout ended it.
		string token = SignInManager.Instance.SignInToken;
		h.Do("click NoProject/Buttons/Projects");
		h.Until(() => h.Do("show Projects/Panel/Table").Contains("001_listItem"));
		h.Do("click Projects/Back", "run 0.6", "click NoProject/Buttons/SignOut");
		Assert.Equal("-", h.Label("NoProject/Email"));
		// Sign-out empties the password field and drops the saved password but keeps the e-mail.
		Assert.Contains("input \"\"", h.Do("show SignIn/Password"));
		Assert.Contains("input \"" + Anna + "\"", h.Do("show SignIn/Email"));
		Assert.False(PlayerPrefs.HasKey("UserPassword"));
		Assert.Contains("children: -", h.Do("show Projects/Panel/Table"));
		// The server ended the old token.
		using (var http = new HttpClient())
		{
			var form = new[] { new System.Collections.Generic.KeyValuePair<string, string>("token", token) };
			h.Until(() => http.PostAsync(Stage.Server.Prefix + "account/mobile/?service=list_projects", new FormUrlEncodedContent(form))
				.Result.Content.ReadAsStringAsync().Result.Contains("<CODE>17003</CODE>"));
		}
		h.SignIn("ben@example.com", "ben-pass-2");
		h.Do("click NoProject/Buttons/Projects");
		// Ben's list holds only the fourth project, so its row shows the list was loaded again for
		// the new account.
		h.Until(() => h.Do("show Projects/Panel/Table").Contains("004_listItem/Label: label \"Empty plot\""));
	}

	[Fact]
	public void ProjectListShowsTheProjectsAndOpensTheClickedOne()
	{
		Host h = Stage.Open("viewer");
		h.SignIn();
		h.Do("click NoProject/Buttons/Projects");
		// Waits for the third thumbnail, so every row has its image before the list is read.
		h.Until(() => h.Do("show Projects/Panel/Table").Contains("003_listItem/Texture: texture 64x48"));
		h.Do("log");
		string list = h.Do("show Projects/Panel/Table");
		Assert.Contains("001_listItem/Label: label \"Family house\"", list);
		// A long name is cut and ends with "..." in the label.
		Assert.Contains("002_listItem/Label: label \"Studio flat with a rather long n...\"", list);
		Assert.Contains("003_listItem/Label: label \"Private cabin\"", list);
		// The list holds the signed-in user's projects, including her private one, and not the
		// fourth, which is another user's.
		Assert.DoesNotContain("004_listItem", list);
		Assert.Contains("001_listItem/Texture: texture 64x48", list);
		h.Do("click Projects/Panel/Table/001_listItem");
		Assert.True(h.Active("Projects/Panel/Table/001_listItem/Icon"));
		Assert.False(h.Active("Projects/Panel/Table/002_listItem/Icon"));
		Assert.Equal("Family house", h.Label("Projects/MenuHeader/LabelTitle"));
		string log = h.Do("log");
		// Clicking a row passes its pid to the launch-url handler and starts playing.
		Assert.Contains("SetProjectDetailsFromLaunchUrl(pid=11)", log);
		Assert.Contains("Play()", log);
	}

	[Fact]
	public void LaunchUrlEnvironmentSignsOutAndIsRestoredAtTheNextStart()
	{
		Host h = Stage.Open("viewer");
		h.SignIn();
		// A launch url with env=test switches the environment, which signs out and saves it as
		// UserEnvironment.
		h.Do("send LoadObject SetProjectDetailsFromLaunchUrl pid=1&env=test");
		Assert.False(SignInManager.Instance.IsSignedIn);
		Assert.Equal("Environment: test", h.Label("NoProject/Env"));
		Assert.Equal("test", PlayerPrefs.GetString("UserEnvironment"));
		Assert.StartsWith("http://test.", UrlManager.GetSignInUrl());
		Host next = Stage.Open("viewer", keepPrefs: true);
		Assert.Equal("test", UrlManager.Environment);
		Assert.Equal("Environment: test", next.Label("NoProject/Env"));
	}

	// ---------------------------------------------------------------- sign-in rules

	[Fact]
	public void RefusedSignInsShowTheirMessage()
	{
		Host h = Stage.Open("viewer");
		h.Do("click NoProject/Buttons/SignIn", "run 0.6", "log");
		// An empty password is refused without a request, as no GetBaseUrl appears in the log,
		// unlike the unknown e-mail after it.
		Try(h, "ben@example.com", "");
		Assert.Equal(Text("ErrorLoginFailed"), h.Label("SignIn/Error"));
		Assert.DoesNotContain("GetBaseUrl", h.Do("log"));
		Try(h, "nobody@example.com", "wrong");
		Assert.True(h.Active("SignIn/Error"));
		Assert.Equal(Text("ErrorLoginFailed"), h.Label("SignIn/Error"));
		Assert.Contains("GetBaseUrl", h.Do("log"));
		Try(h, "locked@example.com", "locked-pass-3");
		Assert.Equal(Text("ErrorLoginCooldown"), h.Label("SignIn/Error"));
		Assert.False(SignInManager.Instance.IsSignedIn);
		Assert.True(h.Active("Menus/SignIn"));
	}

	/// <summary>
	/// Three broken cases: an HTML page, a 500 status, and a null body, for which the fake never
	/// answers, so the viewer only gives up after the 31-second run in game time.
	/// </summary>
	[Theory]
	[InlineData(200, "<!DOCTYPE html><html></html>", "serverresponse")]
	[InlineData(500, "<ERROR>", null)]
	[InlineData(0, null, "Sign-in timed out")]
	public void BrokenSignInRepliesShowTheErrorBox(int status, string body, string shown)
	{
		Host h = Stage.Open("viewer");
		h.Do("click NoProject/Buttons/SignIn", "run 0.6");
		using (new FakeServer((service, path) => body == null ? null : FakeServer.Text(status, body)))
		{
			h.Do("input SignIn/Email " + Anna, "input SignIn/Password " + AnnaPass, "click SignIn/Button");
			if (body == null) RunGameTime(31f);
			else h.Until(() => h.Active("_SignInFailureErrorBox"));
		}
		string box = h.Do("show _SignInFailureErrorBox");
		Assert.Contains(": active", box);
		// With shown null the box must hold the localized request error, and the quote after it
		// checks the message ends there.
		Assert.Contains(shown ?? Text("ErrorRequest") + "\"", box);
		Assert.False(SignInManager.Instance.IsSignedIn);
		Assert.False(h.Active("SignIn/Loading"));
		Assert.Equal("-", h.Label("NoProject/Email"));
	}

	[Theory]
	[InlineData("|Ben Olsen|fb-token-ben", "fb102")]
	[InlineData("100002||fb-token-ben", "fb103")]
	[InlineData("100002|Ben Olsen|", "fb105")]
	[InlineData("|||", "fb105")]
	[InlineData(null, "fb100X")]
	public void SocialLoginWithoutAnIdentityShowsItsCode(string account, string code)
	{
		Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", account);
		try
		{
			Host h = Stage.Open("viewer");
			// Sending SignInWithFacebook to the manager skips the menu; the second line of the box
			// text carries the code.
			h.Do("send _SignInManager SignInWithFacebook", "run 0.3");
			Assert.EndsWith(Text("ErrorCode") + code + "\"", h.Do("show _SignInFailureErrorBox/Message").Split('\n')[1]);
			Assert.False(SignInManager.Instance.IsSignedIn);
			Assert.False(PlayerPrefs.HasKey("facebookId"));
		}
		finally { Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", null); }
	}

	[Fact]
	public void SocialLoginWhileLoggedInSignsOut()
	{
		Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", "100001|Anna Berg|fb-token-anna|" + Anna);
		try
		{
			Host h = Stage.Open("viewer");
			h.Do("send _SignInManager SignInWithFacebook");
			h.Until(SignedIn);
			// A second social sign-in while signed in signs out and leaves an error box instead of
			// signing in again.
			h.Do("send _SignInManager SignInWithFacebook");
			Assert.False(SignInManager.Instance.IsSignedIn);
			Assert.False(PlayerPrefs.HasKey("facebookId"));
			Assert.StartsWith("error: ", h.Do("show _SignInFailureErrorBox"));
		}
		finally { Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", null); }
	}

	// ---------------------------------------------------------------- list rules

	/// Signed in, opens the project list while a stand-in server answers the list request (null:
	/// never) and any other with an error.
	static Host SignedInAtTheList(out FakeServer fake, int status = 200, string list = null)
	{
		// The fake starts only after the real sign-in, so it sees the requests from the list click
		// on; the caller disposes it.
		Host h = Stage.Open("viewer");
		h.SignIn();
		fake = new FakeServer((service, path) => service != "list_projects" ? FakeServer.Text(200, "<ERROR><CODE>17000</CODE></ERROR>")
			: list == null ? null : FakeServer.Text(status, list));
		h.Do("click NoProject/Buttons/Projects", "run 0.6");
		return h;
	}

	[Theory]
	[InlineData("<ERROR><CODE>17003</CODE><MESSAGE>Not signed in</MESSAGE></ERROR>", 200, "17003")]
	[InlineData("<!DOCTYPE html><html></html>", 200, "xml-serverresponse")]
	[InlineData("oops", 500, "xml-servercall")]
	public void ListErrorsShowTheErrorBoxWithTheCode(string body, int status, string code)
	{
		FakeServer fake;
		Host h = SignedInAtTheList(out fake, status, body);
		using (fake) h.Until(() => h.Active("_XmlListLoaderErrorBox"));
		Assert.EndsWith(Text("ErrorCode") + code + "\"", h.Do("show _XmlListLoaderErrorBox/Message").Split('\n')[1]);
		Assert.False(h.Active("Projects/Loading"));
		Assert.Contains("children: -", h.Do("show Projects/Panel/Table"));
	}

	[Fact]
	public void EmptyListShowsTheNoProjectsSign()
	{
		FakeServer fake;
		Host h = SignedInAtTheList(out fake, list: "<LIST_PROJECTS_RSP></LIST_PROJECTS_RSP>");
		using (fake) h.Until(() => h.Active("Projects/NoProjects"));
		Assert.False(h.Active("Projects/MenuHeader/LabelTitle"));
	}

	[Fact]
	public void CancelStopsTheListAndItLoadsOnceUntilAllowReload()
	{
		FakeServer fake;
		Host h = SignedInAtTheList(out fake);
		using (fake)
		{
			// With no list given the fake never answers, so the request stays open and the loading
			// sign stays until Cancel.
			h.Until(() => fake.Calls == 1);
			Assert.True(h.Active("Projects/Loading"));
			h.Do("click Projects/Cancel", "run 0.2");
			Assert.False(h.Active("Projects/Loading"));
			h.Do("click Projects/Back", "run 0.6", "click NoProject/Buttons/Projects", "run 0.8");
			// Still one call: reopening after a cancel does not request the list again.
			Assert.Equal(1, fake.Calls);
		}
		h.Do("send Projects AllowReload", "click Projects/Back", "run 0.6", "click NoProject/Buttons/Projects");
		h.Until(() => h.Do("show Projects/Panel/Table").Contains("001_listItem"));
		Assert.Equal(0, UnityEngine.Object.FindObjectsOfType<ErrorBox>().Count(b => b.gameObject.activeInHierarchy));
	}

	// ---------------------------------------------------------------- environment rules

	[Theory]
	[InlineData("", "https://account.", "https://system.")]
	[InlineData("stage", "https://stage.account.", "https://stage-system.")]
	[InlineData("test", "http://test.account.", "http://test.system.")]
	[InlineData("integration", "https://integration.account.", "https://integration-system.")]
	public void EnvironmentDecidesPrefixAndProtocol(string env, string account, string system)
	{
		Stage.Open("viewer");
		// Setting stage first makes the next assignment a change even for the empty environment.
		UrlManager.Environment = "stage";
		UrlManager.Environment = env;
		Assert.StartsWith(account, UrlManager.GetSignInUrl());
		Assert.StartsWith(account, UrlManager.GetListUrl(UrlManager.ListType.UserProjectList));
		Assert.StartsWith(account.Replace("account.", "gallery."), UrlManager.GetSignInBrowserUrl());
		// The system host takes a hyphen after the prefix except in test, which uses a dot and
		// http, as the account host does.
		Assert.StartsWith(system, UrlManager.GetCompatibilityUrl("en", "1.0.0"));
	}

	[Fact]
	public void SettingTheSameEnvironmentKeepsTheSession()
	{
		Host h = Stage.Open("viewer");
		h.SignIn();
		// Setting the environment already in use keeps the session, and so does a launch url
		// without env.
		UrlManager.Environment = "";
		Assert.True(SignInManager.Instance.IsSignedIn);
		h.Do("send LoadObject SetProjectDetailsFromLaunchUrl pid=11");
		Assert.True(SignInManager.Instance.IsSignedIn);
	}
}
