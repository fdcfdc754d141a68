using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// Starts the stand-in server once for the whole run and opens a host scene on a clean engine, as
// `dotnet run --project example -- SCENE` does with the README's settings.
public static class Stage
{
	static StandInServer s_server;

	public static StandInServer Server
	{
		get
		{
			if (s_server == null)
			{
				int port = FreePort();
				s_server = StandInServer.Start("http://127.0.0.1:" + port + "/", StandInServer.FindDataDir());
				s_server.Quiet = true;
				s_server.ReceivedDir = Path.Combine(Path.GetTempPath(), "viewer-received-" + port);
				Environment.SetEnvironmentVariable("VIEWER_SERVER", "http://127.0.0.1:" + port);
			}
			return s_server;
		}
	}

	/// A port on 127.0.0.1 that nothing listens on.
	public static int FreePort()
	{
		var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	/// Opens a scene on a clean engine (Host.Build resets it); fresh saved prefs unless keepPrefs (the next start of the app),
	/// with the server's compatibility answer (null: by version), the network state and a desktop or
	/// phone-sized screen.
	public static Host Open(string scene, bool keepPrefs = false, bool web = false, string compat = null, bool offline = false, bool phone = false)
	{
		StandInServer server = Server;
		server.Compatibility = compat;
		Facebook.Unity.FB.LogOut();	// the SDK's session outlives an engine reset
		Application.SetWebPlayer(web);
		Screen.SetResolution(phone ? 300 : 1024, phone ? 450 : 768);
		Application.SetInternetReachability(offline ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork);
		if (!keepPrefs)
			Environment.SetEnvironmentVariable("VIEWER_PREFS", Path.Combine(Path.GetTempPath(), "viewer-prefs-" + Guid.NewGuid().ToString("N") + ".txt"));
		return Host.Build(scene);
	}

	/// Runs the command lines in order and returns everything they printed.
	public static string Do(this Host host, params string[] lines)
	{
		var all = new System.Text.StringBuilder();
		foreach (string line in lines)
			all.Append(host.Execute(line));
		return all.ToString();
	}

	/// Runs the loop in real-time steps of `step` seconds (0: single frames) until the condition
	/// holds, as replies come late on a busy machine; fails after `seconds`.
	public static void Until(this Host host, Func<bool> done, float seconds = 8f, float step = 0.1f)
	{
		string run = "run " + step.ToString(CultureInfo.InvariantCulture);
		bool ok = done();
		for (float t = 0f; t < seconds && !ok; t += Math.Max(step, 1f / 30f))
		{
			host.Do(run);
			ok = done();
		}
		Assert.True(ok, "timed out");
	}

	/// Whether `show PATH` finds the object active.
	public static bool Active(this Host host, string path)
	{
		return host.Do("show " + path).Split('\n')[0].Contains(": active");
	}

	/// Whether a 3D view's overlay shows (the phone one on small screens).
	public static bool In3d(this Host host)
	{
		return host.Active("Overlay3d") || host.Active("Overlay3dMobile");
	}

	/// The text of the label `show PATH` lists.
	public static string Label(this Host host, string path)
	{
		string line = host.Do("show " + path).Split('\n').First(l => l.StartsWith("  label "));
		return line.Substring(9, line.Length - 10);
	}

	/// Signs in with the sign-in form, waits for the answer and for the form to close.
	public static void SignIn(this Host host, string email = "anna@example.com", string password = "anna-pass-1")
	{
		host.Do("click NoProject/Buttons/SignIn", "run 0.6", "input SignIn/Email " + email, "input SignIn/Password " + password, "click SignIn/Button");
		host.Until(() => !host.Active("SignIn/Loading"));
		host.Do("run 0.6");
	}

	/// An object by its full path from a root, active or not.
	public static GameObject Obj(string path)
	{
		int slash = path.IndexOf('/');
		GameObject root = GameObject.Find("/" + (slash < 0 ? path : path.Substring(0, slash)));
		return slash < 0 ? root : root.transform.Find(path.Substring(slash + 1)).gameObject;
	}
}

/// A loopback server giving each request the reply of the function, by its service and path (null:
/// no answer until the server is disposed); while it lives the viewer's requests go to it.
public sealed class FakeServer : IDisposable
{
	readonly HttpListener m_listener = new HttpListener();
	readonly TaskCompletionSource m_disposed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
	readonly Func<string, string, (int status, byte[] body)?> m_reply;
	public int Calls;

	public FakeServer(Func<string, string, (int status, byte[] body)?> reply)
	{
		m_reply = reply;
		int port = Stage.FreePort();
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
			_ = Answer(ctx);
		}
	}

	async Task Answer(HttpListenerContext ctx)
	{
		System.Threading.Interlocked.Increment(ref Calls);
		var r = m_reply(ctx.Request.QueryString["service"], ctx.Request.Url.AbsolutePath);
		try
		{
			if (r == null)
			{
				await m_disposed.Task;
				ctx.Response.Abort();
				return;
			}
			ctx.Response.StatusCode = r.Value.status;
			await ctx.Response.OutputStream.WriteAsync(r.Value.body);
			ctx.Response.Close();
		}
		catch (Exception) { }	// the listener was closed under it
	}

	/// A reply of UTF-8 text.
	public static (int status, byte[] body)? Text(int status, string body)
	{
		return (status, System.Text.Encoding.UTF8.GetBytes(body));
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("VIEWER_SERVER", Stage.Server.Prefix.TrimEnd('/'));
		m_disposed.TrySetResult();
		m_listener.Stop();
		m_listener.Close();
	}
}
