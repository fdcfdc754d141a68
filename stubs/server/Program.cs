// Stands in for the viewer's servers: the account host (service=login, loginFacebook, logout,
// list_projects, get_project_meta), the system host (service=get_compatibility), the gallery host
// (path user/live3d/: the browser session's USER reply), the item host (service=get_item_info,
// get_standard_materials_list), the project host (service=get_profile; project and profile XML by
// path), the bundle and image hosts (files by path) and the log-upload host (path levelviewer.php).
// Requests arrive as http://127.0.0.1:PORT/<originalHost><originalPath>?<query> (the engine
// stand-in's redirect), GET or POST (urlencoded or multipart form). Only 127.0.0.1 is bound.
//
// Data folder (stubs/server/data, or --data DIR):
//   users.xml           users: e-mail, password, name, licence, social id and token, COOLDOWN,
//                       BROWSER_SESSION (signed in at the gallery host). Every user is unpaid.
//   projects.xml        projects: id, owner, name, INCLUDE_WALK, PRIVATE, FILE, PROFILE, images; the
//                       DEMO attribute names the project a meta request without pid gets; the other
//                       attributes give the base urls put in the meta reply.
//   compatibility.txt   "VERSION STATUS MESSAGE" lines; versions not listed are full.
//   items/KEY.xml       item infos, for service=get_item_info&key=KEY
//   standard-materials.xml   for service=get_standard_materials_list
//   bundles/KEY.unity3d asset bundles in the engine stand-in's text format, for any path ending so
//   public/...          files by the path after the host: projects/*.xml (sent gzipped),
//                       profiles/ID.xml (also service=get_profile&id=ID), images/*.png
//   received/           what the log-upload service receives (or the folder VIEWER_RECEIVED names)
// Rules: a sign-in issues a token (logout ends it). The 3rd wrong password in a row for an e-mail
// starts a cooldown: every sign-in of that e-mail gets 17017 for CooldownSeconds (60); a user
// marked COOLDOWN always gets 17017. Errors: 17001 wrong e-mail or password,
// 17003 no valid token, 17005 social login refused, 17009 private project of another user,
// 17010 unknown project, item or profile, 17000 unknown service. VIEWER_COMPAT (full|limited|none)
// answers every version with that status.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Security;
using System.Text;
using System.Web;
using System.Xml.Linq;

public sealed class StandInServer : IDisposable
{
	public const int MaxWrongPasswords = 3;
	public static int CooldownSeconds = 60;

	readonly HttpListener m_listener = new HttpListener();
	readonly ConcurrentDictionary<string, string> m_tokens = new ConcurrentDictionary<string, string>();	// token -> e-mail
	readonly Dictionary<string, int> m_wrongTries = new Dictionary<string, int>();
	readonly Dictionary<string, DateTime> m_cooldownUntil = new Dictionary<string, DateTime>();
	string m_browserToken;

	public string Prefix { get; private set; }
	public string DataDir { get; private set; }
	public string ReceivedDir { get; set; }
	/// <summary>E-mail of the user signed in at the gallery host (the browser session), or null.</summary>
	public string BrowserUser { get; set; }
	/// <summary>When set (full, limited or none), the compatibility answer for every version.</summary>
	public string Compatibility { get; set; }
	public bool Quiet { get; set; }

	public static StandInServer Start(string prefix, string dataDir)
	{
		var s = new StandInServer();
		if (!prefix.EndsWith("/")) prefix += "/";
		var host = new Uri(prefix).Host;
		if (host != "127.0.0.1" && host != "localhost") throw new ArgumentException("The stand-in server binds 127.0.0.1 only: " + prefix);
		s.Prefix = prefix;
		s.DataDir = Path.GetFullPath(dataDir);
		s.ReceivedDir = Environment.GetEnvironmentVariable("VIEWER_RECEIVED") ?? Path.Combine(s.DataDir, "received");
		s.Compatibility = Environment.GetEnvironmentVariable("VIEWER_COMPAT");
		foreach (var u in s.Users().Elements("USER"))
			if (Val(u, "BROWSER_SESSION") == "true") s.BrowserUser = Val(u, "EMAIL");
		s.m_listener.Prefixes.Add(prefix);
		s.m_listener.Start();
		Task.Run(s.Loop);
		return s;
	}

	public void Stop()
	{
		if (m_listener.IsListening) m_listener.Stop();
		m_listener.Close();
	}

	public void Dispose() { Stop(); }

	async Task Loop()
	{
		while (m_listener.IsListening)
		{
			HttpListenerContext ctx;
			try { ctx = await m_listener.GetContextAsync(); }
			catch (Exception) { return; }
			_ = Task.Run(() => Handle(ctx));
		}
	}

	void Handle(HttpListenerContext ctx)
	{
		int status = 200;
		try
		{
			var req = ctx.Request;
			string path = Uri.UnescapeDataString(req.Url.AbsolutePath).TrimStart('/');
			int slash = path.IndexOf('/');
			string rest = slash < 0 ? string.Empty : path.Substring(slash + 1);	// path after the original host
			var f = HttpUtility.ParseQueryString(req.Url.Query);
			byte[] body = ReadAll(req.InputStream);
			var files = new List<(string name, string file, byte[] data)>();
			ReadForm(req.ContentType, body, f, files);
			string service = f["service"];
			byte[] reply; string type = "text/xml; charset=utf-8";
			if (!string.IsNullOrEmpty(service)) reply = Utf8(Service(service, f));
			else if (rest.TrimEnd('/').EndsWith("user/live3d")) reply = Utf8(BrowserSession());
			else if (rest.EndsWith("levelviewer.php")) { reply = Utf8(Received(path, f, files)); type = "text/plain"; }
			else
			{
				string file = rest.EndsWith(".unity3d") ? SafePath(Path.Combine(DataDir, "bundles"), Path.GetFileName(rest)) : SafePath(Path.Combine(DataDir, "public"), rest);
				if (file != null && File.Exists(file))
				{
					reply = File.ReadAllBytes(file); type = TypeOf(file);
					if (rest.StartsWith("projects/")) { reply = Gzip(reply); type = "application/octet-stream"; }
				}
				else { status = 404; reply = Utf8("<!DOCTYPE html><html><body>404 Not Found</body></html>"); type = "text/html"; }
			}
			Log(req.HttpMethod + " /" + path + req.Url.Query + (service != null && req.HttpMethod == "POST" ? " [" + service + "]" : "") + " -> " + status);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = type;
			ctx.Response.ContentLength64 = reply.Length;
			ctx.Response.OutputStream.Write(reply, 0, reply.Length);
		}
		catch (Exception e)
		{
			Log("server error: " + e.Message);
			try { ctx.Response.StatusCode = 500; } catch (Exception) { }
		}
		finally { try { ctx.Response.Close(); } catch (Exception) { } }
	}

	string Service(string service, NameValueCollection f)
	{
		switch (service)
		{
			case "login": return Login(f);
			case "loginFacebook": return LoginFacebook(f);
			case "logout":
				return f["token"] != null && m_tokens.TryRemove(f["token"], out _) ? "<LOGOUT_RSP><STATUS>ok</STATUS></LOGOUT_RSP>" : Error("17003", "Not signed in");
			case "list_projects": return ListProjects(f["token"]);
			case "get_project_meta": return ProjectMeta(f["pid"], f["token"]);
			case "get_compatibility": return Compat(f["v"]);
			case "get_item_info": return DataFile(Path.Combine("items", f["key"] + ".xml"), "17010", "Unknown item " + f["key"]);
			case "get_standard_materials_list": return DataFile("standard-materials.xml", "17010", "No list");
			case "get_profile": return DataFile(Path.Combine("public", "profiles", f["id"] + ".xml"), "17010", "Unknown profile " + f["id"]);
			default: return Error("17000", "Unknown service " + service);
		}
	}

	string Login(NameValueCollection f)
	{
		string email = (f["email"] ?? string.Empty).Trim().ToLowerInvariant();
		XElement user = FindUser("EMAIL", email);
		lock (m_wrongTries)
		{
			if (user != null && Val(user, "COOLDOWN") == "true") return Error("17017", "Too many sign-in attempts");
			if (m_cooldownUntil.TryGetValue(email, out var until) && DateTime.UtcNow < until) return Error("17017", "Too many sign-in attempts");
			if (user == null || Val(user, "PASSWORD") != f["password"])
			{
				m_wrongTries.TryGetValue(email, out int n);
				m_wrongTries[email] = ++n;
				if (n >= MaxWrongPasswords)
				{
					m_wrongTries[email] = 0;
					m_cooldownUntil[email] = DateTime.UtcNow.AddSeconds(CooldownSeconds);
				}
				return Error("17001", "Wrong e-mail or password");
			}
			m_wrongTries.Remove(email);
		}
		if (f["token"] != null) m_tokens.TryRemove(f["token"], out _);
		return UserReply("LOGIN_RSP", user);
	}

	string LoginFacebook(NameValueCollection f)
	{
		XElement user = FindUser("FACEBOOK_ID", f["facebook_id"] ?? string.Empty);
		if (user == null || string.IsNullOrEmpty(f["facebook_token"]) || Val(user, "FACEBOOK_TOKEN") != f["facebook_token"])
			return Error("17005", "Social login refused");
		if (f["token"] != null) m_tokens.TryRemove(f["token"], out _);
		return UserReply("LOGIN_FACEBOOK_RSP", user);
	}

	string UserReply(string root, XElement user)
	{
		string token = NewToken(Val(user, "EMAIL"));
		return "<" + root + "><TOKEN>" + token + "</TOKEN><EMAIL>" + X(Val(user, "EMAIL")) + "</EMAIL><USERNAME>" + X(Val(user, "USERNAME")) +
			"</USERNAME><LICENSE_CODE>" + X(Val(user, "LICENSE_CODE")) + "</LICENSE_CODE><LICENSE_NAME>" + X(Val(user, "LICENSE_NAME")) +
			"</LICENSE_NAME><ALWAYS_3D_VIEW>false</ALWAYS_3D_VIEW></" + root + ">";
	}

	string NewToken(string email)
	{
		string token = Guid.NewGuid().ToString("N");
		m_tokens[token] = email;
		return token;
	}

	string BrowserSession()
	{
		string email = BrowserUser;
		if (string.IsNullOrEmpty(email) || FindUser("EMAIL", email.ToLowerInvariant()) == null)
			return "<USER><SIGNED_IN>false</SIGNED_IN><ALWAYS_3D_VIEW>false</ALWAYS_3D_VIEW></USER>";
		lock (m_tokens)
		{
			if (m_browserToken == null || !m_tokens.ContainsKey(m_browserToken) || m_tokens[m_browserToken] != email)
				m_browserToken = NewToken(email);
		}
		return "<USER><SIGNED_IN>true</SIGNED_IN><TOKEN>" + m_browserToken + "</TOKEN><EMAIL>" + X(email) + "</EMAIL><ALWAYS_3D_VIEW>false</ALWAYS_3D_VIEW></USER>";
	}

	string ListProjects(string token)
	{
		if (token == null || !m_tokens.TryGetValue(token, out string email)) return Error("17003", "Not signed in");
		var sb = new StringBuilder("<LIST_PROJECTS_RSP>");
		foreach (var p in Projects().Elements("PROJECT"))
			if (string.Equals(Val(p, "OWNER"), email, StringComparison.OrdinalIgnoreCase))
				sb.Append("<PROJECT><ID>" + X(Val(p, "ID")) + "</ID><NAME>" + X(Val(p, "NAME")) + "</NAME><URL_IMAGE>" + X(Val(p, "THUMBNAIL")) + "</URL_IMAGE></PROJECT>");
		return sb.Append("</LIST_PROJECTS_RSP>").ToString();
	}

	string ProjectMeta(string pid, string token)
	{
		XElement all = Projects();
		if (string.IsNullOrEmpty(pid)) pid = (string)all.Attribute("DEMO");
		XElement p = all.Elements("PROJECT").FirstOrDefault(e => Val(e, "ID") == pid);
		if (p == null) return Error("17010", "Unknown project " + pid);
		string email = null;
		if (token != null) m_tokens.TryGetValue(token, out email);
		if (Val(p, "PRIVATE") == "true" && !string.Equals(email, Val(p, "OWNER"), StringComparison.OrdinalIgnoreCase))
			return Error("17009", "Private project");
		string files = (string)all.Attribute("FILE_BASE");
		return "<GET_PROJECT_META_RSP><PID>" + X(pid) + "</PID><NAME>" + X(Val(p, "NAME")) + "</NAME><INCLUDE_WALK>" + X(Val(p, "INCLUDE_WALK")) +
			"</INCLUDE_WALK><PROJECT_URL>" + X(files + "projects/" + Val(p, "FILE")) + "</PROJECT_URL><URL_IMAGE>" + X(Val(p, "LOADING_IMAGE")) +
			"</URL_IMAGE><UNITY_BASE_URL>" + X((string)all.Attribute("UNITY_BASE_URL")) + "</UNITY_BASE_URL><ITEM_BASE_URL>" + X((string)all.Attribute("ITEM_BASE_URL")) +
			"</ITEM_BASE_URL><PROFILE_URL>" + X(files + "profiles/" + Val(p, "PROFILE") + ".xml") + "</PROFILE_URL></GET_PROJECT_META_RSP>";
	}

	string Compat(string version)
	{
		string status = Compatibility, message = string.Empty;
		if (string.IsNullOrEmpty(status))
		{
			status = "full";
			foreach (var line in File.ReadAllLines(Path.Combine(DataDir, "compatibility.txt")))
			{
				var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length >= 2 && !parts[0].StartsWith("#") && parts[0] == version)
				{
					status = parts[1];
					message = parts.Length > 2 ? parts[2] : string.Empty;
				}
			}
		}
		else if (status != "full") message = "This version of the app is " + (status == "limited" ? "partly supported." : "no longer supported.");
		return "<GET_COMPATIBILITY_RSP><COMPATIBILITY>" + X(status) + "</COMPATIBILITY><MESSAGE>" + X(message) + "</MESSAGE></GET_COMPATIBILITY_RSP>";
	}

	string Received(string path, NameValueCollection f, List<(string name, string file, byte[] data)> files)
	{
		Directory.CreateDirectory(ReceivedDir);
		string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
		var sb = new StringBuilder("=== " + stamp + " /" + path + "\n");
		foreach (string k in f.AllKeys) sb.Append(k + ": " + f[k] + "\n");
		foreach (var file in files)
		{
			string name = stamp + "-" + Path.GetFileName(file.file ?? file.name);
			File.WriteAllBytes(Path.Combine(ReceivedDir, name), file.data);
			sb.Append(file.name + ": " + file.data.Length + " bytes saved as " + name + "\n");
		}
		lock (m_tokens) File.AppendAllText(Path.Combine(ReceivedDir, "uploads.txt"), sb.ToString());
		Console.WriteLine("log upload received: " + f.Count + " fields, " + files.Count + " files, logText " + (f["logText"] ?? string.Empty).Length + " chars -> " + ReceivedDir);
		return "OK";
	}

	string DataFile(string rel, string code, string message)
	{
		string file = SafePath(DataDir, rel);
		return file != null && File.Exists(file) ? File.ReadAllText(file) : Error(code, message);
	}

	XElement Users() { return XElement.Load(Path.Combine(DataDir, "users.xml")); }
	XElement Projects() { return XElement.Load(Path.Combine(DataDir, "projects.xml")); }

	XElement FindUser(string tag, string value)
	{
		return Users().Elements("USER").FirstOrDefault(u => string.Equals(Val(u, tag), value, StringComparison.OrdinalIgnoreCase) && value.Length > 0);
	}

	static string Val(XElement e, string tag) { return ((string)e.Element(tag) ?? string.Empty).Trim(); }
	static string X(string s) { return SecurityElement.Escape(s ?? string.Empty); }
	static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }
	static string Error(string code, string message) { return "<ERROR><CODE>" + code + "</CODE><MESSAGE>" + X(message) + "</MESSAGE></ERROR>"; }

	static string SafePath(string root, string rel)
	{
		string full = Path.GetFullPath(Path.Combine(root, rel));
		return full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar) ? full : null;
	}

	static string TypeOf(string file)
	{
		switch (Path.GetExtension(file).ToLowerInvariant())
		{
			case ".png": return "image/png";
			case ".xml": return "text/xml; charset=utf-8";
			case ".txt": return "text/plain; charset=utf-8";
			default: return "application/octet-stream";
		}
	}

	/// <summary>Project XML goes out gzipped, without a Content-Encoding header, as the viewer inflates it itself.</summary>
	static byte[] Gzip(byte[] data)
	{
		using (var ms = new MemoryStream())
		{
			using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal)) gz.Write(data, 0, data.Length);
			return ms.ToArray();
		}
	}

	static byte[] ReadAll(Stream s)
	{
		using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
	}

	/// <summary>Adds the fields of an urlencoded or multipart body to f; multipart files go to files.</summary>
	static void ReadForm(string contentType, byte[] body, NameValueCollection f, List<(string, string, byte[])> files)
	{
		if (body.Length == 0 || contentType == null) return;
		if (contentType.StartsWith("application/x-www-form-urlencoded"))
		{
			f.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
			return;
		}
		int b = contentType.IndexOf("boundary=");
		if (!contentType.StartsWith("multipart/form-data") || b < 0) return;
		string boundary = "--" + contentType.Substring(b + 9).Trim('"', ' ');
		string text = Encoding.Latin1.GetString(body);	// one char per byte, so parts map back to bytes
		foreach (string part in text.Split(boundary))
		{
			int h = part.IndexOf("\r\n\r\n");
			if (h < 0) continue;
			string head = part.Substring(0, h), data = part.Substring(h + 4);
			if (data.EndsWith("\r\n")) data = data.Substring(0, data.Length - 2);
			string name = Attr(head, "name"), file = Attr(head, "filename");
			byte[] bytes = Encoding.Latin1.GetBytes(data);
			if (name == null) continue;
			if (file != null) files.Add((name, file, bytes));
			else f.Add(name, Encoding.UTF8.GetString(bytes));
		}
	}

	static string Attr(string head, string attr)
	{
		int i = head.IndexOf(" " + attr + "=\"");
		if (i < 0) i = head.IndexOf(";" + attr + "=\"");
		if (i < 0) return null;
		i += attr.Length + 3;
		return head.Substring(i, head.IndexOf('"', i) - i);
	}

	void Log(string line)
	{
		if (!Quiet) Console.WriteLine(line);
	}

	/// <summary>The data folder beside Server.csproj, looked for upwards from the program and the current folder.</summary>
	public static string FindDataDir()
	{
		foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
		{
			for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
			{
				foreach (string rel in new[] { "data", Path.Combine("server", "data"), Path.Combine("stubs", "server", "data") })
				{
					string dir = Path.Combine(d.FullName, rel);
					if (File.Exists(Path.Combine(dir, "users.xml")) && File.Exists(Path.Combine(dir, "projects.xml"))) return dir;
				}
			}
		}
		// The build's own data folder (tests run from an output folder outside the repository).
		foreach (var m in typeof(StandInServer).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false).Cast<System.Reflection.AssemblyMetadataAttribute>())
			if (m.Key == "DataDir" && File.Exists(Path.Combine(m.Value, "users.xml"))) return Path.GetFullPath(m.Value);
		return null;
	}

	public static int Main(string[] args)
	{
		string data = null;
		for (int i = 0; i + 1 < args.Length; ++i)
			if (args[i] == "--data") data = args[i + 1];
		data = data ?? FindDataDir();
		if (data == null) { Console.Error.WriteLine("No data folder found; pass --data DIR"); return 1; }
		string prefix = Environment.GetEnvironmentVariable("VIEWER_SERVER");
		if (string.IsNullOrEmpty(prefix)) prefix = "http://127.0.0.1:5151";
		var done = new ManualResetEventSlim();
		using (var server = Start(prefix, data))
		{
			Console.WriteLine("Stand-in server on " + server.Prefix + " with data " + server.DataDir + " (Ctrl+C stops)");
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => done.Set();
			done.Wait();
		}
		return 0;
	}
}
