// Stand-in for the game engine's application services (UnityEngine.Application, Screen, SystemInfo and
// their enums), with only the members the viewer's code calls plus setters for the host.
using System.Globalization;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork }

	public enum DeviceType { Desktop }

	public enum StackTraceLogType { ScriptOnly }

	public enum SystemLanguage { English }

	public static class Application
	{
		static bool? s_webPlayer;
		static NetworkReachability s_reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		static string s_version = "1.0.0";

		/// <summary>Host hook for ExternalCall(name, args); when null the call is printed on stdout.</summary>
		public static Action<string, object[]> onExternalCall;
		/// <summary>Host hook for OpenURL(url); when null the call is printed on stdout.</summary>
		public static Action<string> onOpenURL;

		public static bool isWebPlayer => s_webPlayer ?? Environment.GetEnvironmentVariable("VIEWER_WEB") == "1";

		/// <summary>Stand-in only: overrides the VIEWER_WEB setting.</summary>
		public static void SetWebPlayer(bool web) { s_webPlayer = web; }

		public static NetworkReachability internetReachability => s_reachability;

		/// <summary>Stand-in only: what internetReachability answers.</summary>
		public static void SetInternetReachability(NetworkReachability r) { s_reachability = r; }

		public static string version => s_version;

		/// <summary>Stand-in only: the application version (default "1.0.0").</summary>
		public static void SetVersion(string v) { s_version = v; }

		public static string unityVersion => "stand-in";
		public static int streamedBytes => 0;
		public static string srcValue => "";
		public static string absoluteURL => "";
		public static SystemLanguage systemLanguage => SystemLanguage.English;
		public static StackTraceLogType stackTraceLogType { get; set; } = StackTraceLogType.ScriptOnly;

		public static void ExternalCall(string functionName, params object[] args)
		{
			args = args ?? new object[0];
			if (onExternalCall != null) { onExternalCall(functionName, args); return; }
			Console.WriteLine(args.Length == 0 ? "ExternalCall " + functionName : "ExternalCall " + functionName + " " + string.Join(" ", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))));
		}

		public static void OpenURL(string url)
		{
			if (onOpenURL != null) { onOpenURL(url); return; }
			Console.WriteLine("OpenURL " + url);
		}

		/// <summary>VIEWER_DATA_PATH, else &lt;repo&gt;/src found above the current or the program's folder.</summary>
		public static string dataPath
		{
			get
			{
				string set = Environment.GetEnvironmentVariable("VIEWER_DATA_PATH");
				if (!string.IsNullOrEmpty(set)) return set;
				foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
				{
					for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
					{
						if (File.Exists(Path.Combine(d.FullName, "Viewer.csproj"))) return Path.Combine(d.FullName, "src");
					}
				}
				// The build's own repository (tests run from an output folder outside it).
				foreach (var m in typeof(Application).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false).Cast<System.Reflection.AssemblyMetadataAttribute>())
					if (m.Key == "DataPath" && Directory.Exists(m.Value)) return Path.GetFullPath(m.Value);
				return Directory.GetCurrentDirectory();
			}
		}

		public static string streamingAssetsPath => dataPath + "/StreamingAssets";
		public static string persistentDataPath => TempFolder("persistent");
		public static string temporaryCachePath => TempFolder("cache");

		static string TempFolder(string name)
		{
			string p = Path.Combine(Path.GetTempPath(), "viewer-standin", name);
			Directory.CreateDirectory(p);
			return p;
		}
	}

	public static class Screen
	{
		static int s_width = 1024, s_height = 768;

		public static int width => s_width;
		public static int height => s_height;
		public static float dpi => 96f;

		/// <summary>Sets width and height (the host's window size).</summary>
		public static void SetResolution(int w, int h) { s_width = w; s_height = h; }
	}

	/// <summary>This machine's values where .NET knows them; fixed plain values for the graphics device.</summary>
	public static class SystemInfo
	{
		public static string operatingSystem => RuntimeInformation.OSDescription;
		public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
		public static int processorCount => Environment.ProcessorCount;
		public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
		public static int graphicsMemorySize => 0;
		public static string graphicsDeviceName => "none";
		public static string graphicsDeviceVendor => "none";
		public static int graphicsDeviceID => 0;
		public static int graphicsDeviceVendorID => 0;
		public static string graphicsDeviceVersion => "none";
		public static int graphicsShaderLevel => 0;
		public static int graphicsPixelFillrate => -1;
		public static string deviceUniqueIdentifier => "n/a";
		public static string deviceName => Environment.MachineName;
		public static string deviceModel => "PC";
		public static DeviceType deviceType => DeviceType.Desktop;
		public static int supportedRenderTargetCount => 1;
		public static bool supportsShadows => false;
		public static bool supportsRenderTextures => false;
		public static bool supportsImageEffects => false;
		public static bool supportsAccelerometer => false;
		public static bool supportsGyroscope => false;
		public static bool supportsLocationService => false;
		public static bool supportsVibration => false;
		public static bool supportsVertexPrograms => false;
	}
}
