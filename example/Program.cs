// `dotnet run --project example -- SCENE [--web] [--offline] [--screen=WxH]`: builds the scene
// (--web: as a web build; --offline: no network at start; --screen: the screen size at start),
// then runs the commands read from standard input, one a line, printing `> COMMAND` before each
// answer. Empty lines and lines starting with # are skipped.
using System;
using UnityEngine;

static class Program
{
	static int Main(string[] args)
	{
		string scene = null;
		foreach (string a in args)
		{
			if (a == "--web") Application.SetWebPlayer(true);
			else if (a == "--offline") Application.SetInternetReachability(NetworkReachability.NotReachable);
			else if (a.StartsWith("--screen="))
			{
				string[] wh = a.Substring(9).Split('x');
				Screen.SetResolution(int.Parse(wh[0]), int.Parse(wh[1]));
			}
			else scene = a;
		}
		if (scene == null)
		{
			Console.Error.WriteLine("usage: Example viewer|product|bundle|popup [--web] [--offline] [--screen=WxH] < commands");
			return 2;
		}
		Host host = Host.Build(scene);
		Console.Write(host.StartText);
		string line;
		while (!host.Quit && (line = Console.ReadLine()) != null)
		{
			if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
			Console.WriteLine("> " + line.Trim());
			Console.Write(host.Execute(line));
			Console.Out.Flush();
		}
		return 0;
	}
}
