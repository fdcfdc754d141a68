// Stand-in for the social-login SDK (`Facebook.Unity`). No network: the signed-in account comes
// from the setting VIEWER_FB_ACCOUNT as `id|name|token[|email]`; unset means the user cancels the login.
// Callbacks run at once.
using System.Collections.Generic;
using System.Text.Json;

namespace Facebook.Unity
{
	public delegate void InitDelegate();
	public delegate void HideUnityDelegate(bool isUnityShown);
	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public enum HttpMethod { GET }

	public interface IResult
	{
		string Error { get; }
		IDictionary<string, object> ResultDictionary { get; }
	}

	public interface ILoginResult : IResult
	{
	}

	public interface IGraphResult : IResult
	{
	}

	public static class FB
	{
		static bool sLoggedIn;

		public static bool IsInitialized { get; private set; }
		public static bool IsLoggedIn { get { return sLoggedIn; } }

		public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
		{
			IsInitialized = true;
			if (onInitComplete != null) onInitComplete();
		}

		public static void ActivateApp() { }

		public static void LogOut()
		{
			sLoggedIn = false;
		}

		/// Signs in the account of the setting (with its token as access token, none when that part is
		/// empty); without the setting the login is cancelled.
		public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
		{
			string[] account = Account();
			var result = new Result();
			if (account == null)
			{
				LogOut();
				result.Cancelled = true;
			}
			else
			{
				sLoggedIn = true;
				result.Set("access_token", account[2]);
			}
			if (callback != null) callback(result);
		}

		/// Answers "me" (any fields) with the signed-in account's id, name, token_for_business (its
		/// token) and email; an empty part of the setting leaves that field out. Other queries get an error.
		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
		{
			var result = new Result();
			string[] account = sLoggedIn ? Account() : null;
			string path = query.Split('?')[0].Trim('/');
			if (account == null) result.Error = "not logged in";
			else if (path != "me") result.Error = "unknown query " + query;
			else
			{
				result.Set("id", account[0]);
				result.Set("name", account[1]);
				result.Set("token_for_business", account[2]);
				result.Set("email", account[3]);
			}
			if (callback != null) callback(result);
		}

		static string[] Account()
		{
			string s = System.Environment.GetEnvironmentVariable("VIEWER_FB_ACCOUNT");
			if (s == null) return null;
			string[] parts = s.Split('|');
			string[] account = new string[4];
			for (int i = 0; i < 4; ++i) account[i] = i < parts.Length ? parts[i] : "";
			return account;
		}

		/// Stand-in: a field left out reads as null through IDictionary (ContainsKey stays false).
		class ResultDictionary : Dictionary<string, object>, IDictionary<string, object>
		{
			object IDictionary<string, object>.this[string key]
			{
				get { object v; return TryGetValue(key, out v) ? v : null; }
				set { this[key] = value; }
			}
		}

		class Result : ILoginResult, IGraphResult
		{
			readonly ResultDictionary mDict = new ResultDictionary();

			public string Error { get; set; }
			public bool Cancelled { get; set; }
			public IDictionary<string, object> ResultDictionary { get { return mDict; } }
			public string RawResult { get { return JsonSerializer.Serialize(mDict); } }

			public void Set(string key, string value) { if (!string.IsNullOrEmpty(value)) mDict[key] = value; }

			public override string ToString() { return "{Error: " + Error + ", Cancelled: " + Cancelled + ", RawResult: " + RawResult + "}"; }
		}
	}
}
