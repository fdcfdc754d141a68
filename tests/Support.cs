using System;
using System.IO;
using UnityEngine;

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
				var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
				probe.Start();
				int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				s_server = StandInServer.Start("http://127.0.0.1:" + port + "/", StandInServer.FindDataDir());
				s_server.Quiet = true;
				s_server.ReceivedDir = Path.Combine(Path.GetTempPath(), "viewer-received-" + port);
				Environment.SetEnvironmentVariable("VIEWER_SERVER", "http://127.0.0.1:" + port);
			}
			return s_server;
		}
	}

	/// Opens a scene on a clean engine; fresh saved prefs unless keepPrefs (the next start of the app).
	public static Host Open(string scene, bool keepPrefs = false, bool web = false)
	{
		StandInServer server = Server;
		server.Compatibility = null;
		EngineLoop.Reset();
		Application.SetWebPlayer(web);
		Application.SetInternetReachability(NetworkReachability.ReachableViaLocalAreaNetwork);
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
}
