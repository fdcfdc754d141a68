// `dotnet run --project example -- SCENE [--web] [--offline]`: builds the scene (--web: as a web
// build; --offline: no network at start), then runs the commands read from standard input, one a
// line, printing `> COMMAND` before each answer. Empty lines and lines starting with # are skipped.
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
			else scene = a;
		}
		if (scene == null)
		{
			Console.Error.WriteLine("usage: Example viewer|product|bundle|popup [--web] [--offline] < commands");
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
