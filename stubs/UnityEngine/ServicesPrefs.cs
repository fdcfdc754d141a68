// Stand-in for the game engine's PlayerPrefs: kept in the file named by the setting VIEWER_PREFS (default
// playerprefs.txt in the current folder), one "KIND<TAB>KEY<TAB>VALUE" line a key (KIND i, f or s; tab,
// line breaks and backslash escaped), read at first use and again whenever the setting names another file,
// written on each Set, Delete and Save.
using System.Globalization;
using System.Text;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static readonly object s_lock = new object();
		static readonly Dictionary<string, KeyValuePair<char, string>> s_values = new Dictionary<string, KeyValuePair<char, string>>();
		static string s_loadedPath;

		static string FilePath
		{
			get
			{
				string p = Environment.GetEnvironmentVariable("VIEWER_PREFS");
				return Path.GetFullPath(string.IsNullOrEmpty(p) ? "playerprefs.txt" : p);
			}
		}

		static void Ensure()
		{
			string path = FilePath;
			if (path == s_loadedPath) return;
			s_loadedPath = path;
			s_values.Clear();
			if (!File.Exists(path)) return;
			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				string[] parts = line.Split('\t');
				if (parts.Length != 3 || parts[0].Length != 1) continue;
				s_values[Unescape(parts[1])] = new KeyValuePair<char, string>(parts[0][0], Unescape(parts[2]));
			}
		}

		static void Write()
		{
			var sb = new StringBuilder();
			foreach (var kv in s_values)
			{
				sb.Append(kv.Value.Key).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(kv.Value.Value)).Append('\n');
			}
			string dir = Path.GetDirectoryName(s_loadedPath);
			if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			File.WriteAllText(s_loadedPath, sb.ToString(), new UTF8Encoding(false));
		}

		static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

		static string Unescape(string s)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
				char c = s[++i];
				sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
			}
			return sb.ToString();
		}

		static void Set(string key, char kind, string value)
		{
			// Each set rewrites the whole file right away, unlike Unity, which keeps changes in
			// memory and writes them to disk only on Save or when the application quits.
			lock (s_lock) { Ensure(); s_values[key] = new KeyValuePair<char, string>(kind, value); Write(); }
		}

		static string Get(string key, char kind)
		{
			lock (s_lock)
			{
				Ensure();
				return s_values.TryGetValue(key, out var v) && v.Key == kind ? v.Value : null;
			}
		}

		public static void SetString(string key, string value) => Set(key, 's', value ?? "");

		public static int GetInt(string key, int defaultValue = 0)
		{
			string v = Get(key, 'i');
			return v != null && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : defaultValue;
		}

		public static string GetString(string key, string defaultValue = "") => Get(key, 's') ?? defaultValue;

		public static bool HasKey(string key)
		{
			lock (s_lock) { Ensure(); return s_values.ContainsKey(key); }
		}

		public static void DeleteKey(string key)
		{
			lock (s_lock) { Ensure(); s_values.Remove(key); Write(); }
		}

		public static void Save()
		{
			lock (s_lock) { Ensure(); Write(); }
		}
	}
}
