using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// Issue 6: signing in and out, the project list and the environment, through the viewer scene.
public class AccountTests
{
	const string Anna = "anna@example.com", AnnaPass = "anna-pass-1";

	static Host Viewer(bool keepPrefs = false, bool web = false)
	{
		Facebook.Unity.FB.LogOut();	// the SDK's session outlives an engine reset
		return Stage.Open("viewer", keepPrefs, web);
	}

	/// Runs the loop in short real-time steps until the condition holds (at most 8 s), as replies
	/// may come late on a busy machine.
	static void Until(Host h, Func<bool> done)
	{
		for (int i = 0; i < 80 && !done(); ++i) h.Do("run 0.1");
		Assert.True(done(), "timed out");
	}

	static void SignIn(Host h, string email, string password)
	{
		h.Do("click NoProject/Buttons/SignIn", "run 0.6");
		Try(h, email, password);
	}

	/// Fills in and sends the open sign-in form, and waits for the answer.
	static void Try(Host h, string email, string password)
	{
		h.Do("input SignIn/Email " + email, "input SignIn/Password " + password, "click SignIn/Button");
		Until(h, () => !Active(h, "SignIn/Loading"));
	}

	static bool SignedIn() { return SignInManager.Instance.IsSignedIn; }

	static bool Active(Host h, string path)
	{
		return h.Do("show " + path).Split('\n')[0].Contains(": active");
	}

	static string Label(Host h, string path)
	{
		string line = h.Do("show " + path).Split('\n').First(l => l.StartsWith("  label "));
		return line.Substring(9, line.Length - 10);
	}

	static string Text(string key) { return Localization.instance.Get(key); }

	static void RunGameTime(float seconds)
	{
		bool was = EngineLoop.realTime;
		EngineLoop.realTime = false;
		try { EngineLoop.Run(seconds); }
		finally { EngineLoop.realTime = was; }
	}

	/// A loopback server answering every request by its service (null: never answers); while it
	/// lives the viewer's requests go to it.
	sealed class Fake : IDisposable
	{
		readonly HttpListener m_listener = new HttpListener();
		readonly ManualResetEventSlim m_release = new ManualResetEventSlim();
		readonly Func<string, (int status, string body)?> m_reply;
		public int Calls;

		public Fake(Func<string, (int status, string body)?> reply)
		{
			m_reply = reply;
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			m_listener.Start();
			Task.Run(Loop);
			Environment.SetEnvironmentVariable("VIEWER_SERVER", "http://127.0.0.1:" + port);
		}

		async Task Loop()
		{
			while (m_listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = await m_listener.GetContextAsync(); }
				catch (Exception) { return; }
				_ = Task.Run(() =>
				{
					Interlocked.Increment(ref Calls);
					var r = m_reply(ctx.Request.QueryString["service"]);
					if (r == null)
					{
						m_release.Wait();
						ctx.Response.Abort();
						return;
					}
					byte[] b = Encoding.UTF8.GetBytes(r.Value.body);
					ctx.Response.StatusCode = r.Value.status;
					ctx.Response.OutputStream.Write(b, 0, b.Length);
					ctx.Response.Close();
				});
			}
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("VIEWER_SERVER", Stage.Server.Prefix.TrimEnd('/'));
			m_release.Set();
			m_listener.Stop();
			m_listener.Close();
		}
	}

	// ---------------------------------------------------------------- jobs

	[Fact]
	public void SignInFormKeepsTheAccountSavesTheInputsAndCloses()
	{
		Host h = Viewer();
		h.Do("click NoProject/Buttons/SignIn", "run 0.6", "input SignIn/Email " + Anna, "input SignIn/Password " + AnnaPass, "click SignIn/Button");
		Assert.True(Active(h, "SignIn/Loading"));
		Until(h, SignedIn);
		SignInManager s = SignInManager.Instance;
		Assert.False(string.IsNullOrEmpty(s.SignInToken));
		Assert.Equal((Anna, "Anna Berg", "Free"), (s.Email, s.Username, s.LicenseName));
		Assert.Equal(Anna, PlayerPrefs.GetString("UserEmail"));
		Assert.Equal(AnnaPass, PlayerPrefs.GetString("UserPassword"));
		Assert.Equal(Anna, Label(h, "NoProject/Email"));
		Assert.True(Active(h, "NoProject/Buttons/SignOut") && Active(h, "NoProject/Buttons/Projects"));
		Assert.False(Active(h, "NoProject/Buttons/SignIn") || Active(h, "SignIn/Loading"));
		h.Do("run 0.6");
		Assert.False(Active(h, "Menus/SignIn"));
	}

	[Fact]
	public void NextStartSignsInWithTheSavedInputs()
	{
		SignIn(Viewer(), Anna, AnnaPass);
		Host h = Viewer(keepPrefs: true);
		Assert.True(Active(h, "2D Root/SigningIn"));
		Assert.False(Active(h, "NoProject/Buttons"));
		Until(h, () => !Active(h, "2D Root/SigningIn"));
		Assert.True(Active(h, "NoProject/Buttons"));
		Assert.Equal(Anna, Label(h, "NoProject/Email"));
	}

	[Fact]
	public void SocialLoginSignsInAndIsUsedAtTheNextStart()
	{
		Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", "100002|Ben Olsen|fb-token-ben|ben@example.com");
		try
		{
			Host h = Viewer();
			h.Do("send _SignInManager SignInWithFacebook");
			Until(h, SignedIn);
			Assert.Equal("ben@example.com", Label(h, "NoProject/Email"));
			Assert.Equal("100002", PlayerPrefs.GetString("facebookId"));
		}
		finally { Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", null); }
		Host next = Viewer(keepPrefs: true);
		Until(next, SignedIn);
		Assert.Equal("ben@example.com", SignInManager.Instance.Email);
	}

	[Fact]
	public void WebBuildTakesTheBrowserSession()
	{
		Host h = Viewer(web: true);
		Until(h, SignedIn);
		Assert.True(Active(h, "NoProject/Buttons/Projects"));
		Stage.Server.BrowserUser = null;
		try
		{
			Host signedOut = Viewer(web: true);
			string log = "";
			Until(signedOut, () => (log += signedOut.Do("log")).Contains("Sign in completed"));
			Assert.False(SignedIn());
		}
		finally { Stage.Server.BrowserUser = Anna; }
	}

	[Fact]
	public async Task SignOutEndsTheSessionAndDropsTheList()
	{
		Host h = Viewer();
		SignIn(h, Anna, AnnaPass);
		string token = SignInManager.Instance.SignInToken;
		h.Do("run 0.6", "click NoProject/Buttons/Projects");
		Until(h, () => h.Do("show Projects/Panel/Table").Contains("001_listItem"));
		h.Do("click Projects/Back", "run 0.6", "click NoProject/Buttons/SignOut");
		Assert.Equal("-", Label(h, "NoProject/Email"));
		Assert.Contains("input \"\"", h.Do("show SignIn/Password"));
		Assert.Contains("input \"" + Anna + "\"", h.Do("show SignIn/Email"));
		Assert.False(PlayerPrefs.HasKey("UserPassword"));
		Assert.Contains("children: -", h.Do("show Projects/Panel/Table"));
		using (var http = new HttpClient())
		{
			string reply = "";
			for (int i = 0; i < 80 && !reply.Contains("<CODE>17003</CODE>"); ++i)
			{
				h.Do("run 0.1");
				var form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("token", token) });
				var rsp = await http.PostAsync(Stage.Server.Prefix + "account/mobile/?service=list_projects", form);
				reply = await rsp.Content.ReadAsStringAsync();
			}
			Assert.Contains("<CODE>17003</CODE>", reply);
		}
		SignIn(h, "ben@example.com", "ben-pass-2");
		h.Do("run 0.6", "click NoProject/Buttons/Projects");
		Until(h, () => h.Do("show Projects/Panel/Table").Contains("004_listItem/Label: label \"Empty plot\""));
	}

	[Fact]
	public void ProjectListShowsTheProjectsAndOpensTheClickedOne()
	{
		Host h = Viewer();
		SignIn(h, Anna, AnnaPass);
		h.Do("run 0.6", "click NoProject/Buttons/Projects");
		Until(h, () => h.Do("show Projects/Panel/Table").Contains("003_listItem/Texture: texture 64x48"));
		h.Do("log");
		string list = h.Do("show Projects/Panel/Table");
		Assert.Contains("001_listItem/Label: label \"Family house\"", list);
		Assert.Contains("002_listItem/Label: label \"Studio flat with a rather long n...\"", list);
		Assert.Contains("003_listItem/Label: label \"Private cabin\"", list);
		Assert.DoesNotContain("004_listItem", list);
		Assert.Contains("001_listItem/Texture: texture 64x48", list);
		h.Do("click Projects/Panel/Table/001_listItem");
		Assert.True(Active(h, "Projects/Panel/Table/001_listItem/Icon"));
		Assert.False(Active(h, "Projects/Panel/Table/002_listItem/Icon"));
		Assert.Equal("Family house", Label(h, "Projects/MenuHeader/LabelTitle"));
		string log = h.Do("log");
		Assert.Contains("SetProjectDetailsFromLaunchUrl(pid=11)", log);
		Assert.Contains("Play()", log);
	}

	[Fact]
	public void LaunchUrlEnvironmentSignsOutAndIsRestoredAtTheNextStart()
	{
		Host h = Viewer();
		SignIn(h, Anna, AnnaPass);
		h.Do("send LoadObject SetProjectDetailsFromLaunchUrl pid=1&env=test");
		Assert.False(SignInManager.Instance.IsSignedIn);
		Assert.Equal("Environment: test", Label(h, "NoProject/Env"));
		Assert.Equal("test", PlayerPrefs.GetString("UserEnvironment"));
		Assert.StartsWith("http://test.", UrlManager.GetSignInUrl());
		Host next = Viewer(keepPrefs: true);
		Assert.Equal("test", UrlManager.Environment);
		Assert.Equal("Environment: test", Label(next, "NoProject/Env"));
	}

	// ---------------------------------------------------------------- sign-in rules

	[Fact]
	public void OfflineSignInWaitsForTheNetwork()
	{
		Host h = Viewer();
		h.Do("net off");
		SignIn(h, Anna, AnnaPass);
		Assert.True(Active(h, "_NoNetErrorBox"));
		Assert.False(SignInManager.Instance.IsSignedIn);
		h.Do("net on", "click _NoNetErrorBox/Button");
		Until(h, SignedIn);
		Assert.Equal(Anna, SignInManager.Instance.Email);
	}

	[Fact]
	public void RefusedSignInsShowTheirMessage()
	{
		Host h = Viewer();
		h.Do("click NoProject/Buttons/SignIn", "run 0.6", "log");
		Try(h, "ben@example.com", "");
		Assert.Equal(Text("ErrorLoginFailed"), Label(h, "SignIn/Error"));
		Assert.DoesNotContain("GetBaseUrl", h.Do("log"));
		Try(h, "nobody@example.com", "wrong");
		Assert.True(Active(h, "SignIn/Error"));
		Assert.Equal(Text("ErrorLoginFailed"), Label(h, "SignIn/Error"));
		Assert.Contains("GetBaseUrl", h.Do("log"));
		Try(h, "locked@example.com", "locked-pass-3");
		Assert.Equal(Text("ErrorLoginCooldown"), Label(h, "SignIn/Error"));
		Assert.False(SignInManager.Instance.IsSignedIn);
		Assert.True(Active(h, "Menus/SignIn"));
	}

	[Theory]
	[InlineData(200, "<!DOCTYPE html><html></html>", "serverresponse")]
	[InlineData(500, "<ERROR>", null)]
	[InlineData(0, null, "Sign-in timed out")]
	public void BrokenSignInRepliesShowTheErrorBox(int status, string body, string shown)
	{
		Host h = Viewer();
		h.Do("click NoProject/Buttons/SignIn", "run 0.6");
		using (new Fake(s => body == null ? null : (status, body)))
		{
			h.Do("input SignIn/Email " + Anna, "input SignIn/Password " + AnnaPass, "click SignIn/Button");
			if (body == null) RunGameTime(31f);
			else Until(h, () => Active(h, "_SignInFailureErrorBox"));
		}
		string box = h.Do("show _SignInFailureErrorBox");
		Assert.Contains(": active", box);
		Assert.Contains(shown ?? Text("ErrorRequest") + "\"", box);
		Assert.False(SignInManager.Instance.IsSignedIn);
		Assert.False(Active(h, "SignIn/Loading"));
		Assert.Equal("-", Label(h, "NoProject/Email"));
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
			Host h = Viewer();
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
			Host h = Viewer();
			h.Do("send _SignInManager SignInWithFacebook");
			Until(h, SignedIn);
			h.Do("send _SignInManager SignInWithFacebook");
			Assert.False(SignInManager.Instance.IsSignedIn);
			Assert.False(PlayerPrefs.HasKey("facebookId"));
			Assert.StartsWith("error: ", h.Do("show _SignInFailureErrorBox"));
		}
		finally { Environment.SetEnvironmentVariable("VIEWER_FB_ACCOUNT", null); }
	}

	// ---------------------------------------------------------------- list rules

	static Host SignedInAtTheList(out Fake fake, Func<string, (int, string)?> listReply)
	{
		Host h = Viewer();
		SignIn(h, Anna, AnnaPass);
		h.Do("run 0.6");
		fake = new Fake(s => s == "list_projects" ? listReply(s) : (200, "<ERROR><CODE>17000</CODE></ERROR>"));
		h.Do("click NoProject/Buttons/Projects", "run 0.6");
		return h;
	}

	[Theory]
	[InlineData("<ERROR><CODE>17003</CODE><MESSAGE>Not signed in</MESSAGE></ERROR>", 200, "17003")]
	[InlineData("<!DOCTYPE html><html></html>", 200, "xml-serverresponse")]
	[InlineData("oops", 500, "xml-servercall")]
	public void ListErrorsShowTheErrorBoxWithTheCode(string body, int status, string code)
	{
		Fake fake;
		Host h = SignedInAtTheList(out fake, s => (status, body));
		using (fake) Until(h, () => Active(h, "_XmlListLoaderErrorBox"));
		Assert.EndsWith(Text("ErrorCode") + code + "\"", h.Do("show _XmlListLoaderErrorBox/Message").Split('\n')[1]);
		Assert.False(Active(h, "Projects/Loading"));
		Assert.Contains("children: -", h.Do("show Projects/Panel/Table"));
	}

	[Fact]
	public void EmptyListShowsTheNoProjectsSign()
	{
		Fake fake;
		Host h = SignedInAtTheList(out fake, s => (200, "<LIST_PROJECTS_RSP></LIST_PROJECTS_RSP>"));
		using (fake) Until(h, () => Active(h, "Projects/NoProjects"));
		Assert.False(Active(h, "Projects/MenuHeader/LabelTitle"));
	}

	[Fact]
	public void CancelStopsTheListAndItLoadsOnceUntilAllowReload()
	{
		Fake fake;
		Host h = SignedInAtTheList(out fake, s => null);
		using (fake)
		{
			Until(h, () => Active(h, "Projects/Loading"));
			h.Do("click Projects/Cancel", "run 0.2");
			Assert.False(Active(h, "Projects/Loading"));
			h.Do("click Projects/Back", "run 0.6", "click NoProject/Buttons/Projects", "run 0.8");
			Assert.Equal(1, fake.Calls);
		}
		h.Do("send Projects AllowReload", "click Projects/Back", "run 0.6", "click NoProject/Buttons/Projects");
		Until(h, () => h.Do("show Projects/Panel/Table").Contains("001_listItem"));
		Assert.Equal(0, UnityEngine.Object.FindObjectsOfType<ErrorBox>().Count(b => b.gameObject.activeInHierarchy));
	}

	// ---------------------------------------------------------------- environment rules

	[Theory]
	[InlineData("", "https://account.", "https://system.")]
	[InlineData("stage", "https://stage.account.", "https://stage-system.")]
	[InlineData("prod", "https://prod.account.", "https://prod-system.")]
	[InlineData("test", "http://test.account.", "http://test.system.")]
	[InlineData("devuser2", "http://devuser2.account.", "http://devuser2.system.")]
	[InlineData("integration", "https://integration.account.", "https://integration-system.")]
	public void EnvironmentDecidesPrefixAndProtocol(string env, string account, string system)
	{
		Viewer();
		UrlManager.Environment = "stage";
		UrlManager.Environment = env;
		Assert.StartsWith(account, UrlManager.GetSignInUrl());
		Assert.StartsWith(account, UrlManager.GetListUrl(UrlManager.ListType.UserProjectList));
		Assert.StartsWith(account.Replace("account.", "gallery."), UrlManager.GetSignInBrowserUrl());
		Assert.StartsWith(system, UrlManager.GetCompatibilityUrl("en", "1.0.0"));
	}

	[Fact]
	public void SettingTheSameEnvironmentKeepsTheSession()
	{
		Host h = Viewer();
		SignIn(h, Anna, AnnaPass);
		UrlManager.Environment = "";
		Assert.True(SignInManager.Instance.IsSignedIn);
		h.Do("send LoadObject SetProjectDetailsFromLaunchUrl pid=11");
		Assert.True(SignInManager.Instance.IsSignedIn);
	}
}
