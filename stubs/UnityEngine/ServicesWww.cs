// Stand-in for the game engine's web requests (UnityEngine.WWW, WWWForm) over System.Net.Http. The request
// starts at construction on a background task; isDone turns true when it has ended. With the setting
// VIEWER_SERVER (e.g. http://127.0.0.1:5151) every request goes to VIEWER_SERVER + "/" + host + path and query
// of the original URL (same method and body); without it only loopback hosts are asked.
using System.Net;
using System.Text;

namespace UnityEngine
{
	public class WWWForm
	{
		readonly List<string> m_names = new List<string>();
		readonly List<byte[]> m_values = new List<byte[]>();
		readonly List<string> m_fileNames = new List<string>();
		readonly List<string> m_types = new List<string>();
		readonly string m_boundary = "----standin" + Guid.NewGuid().ToString("N");
		bool m_multipart;

		public void AddField(string fieldName, string value) => Add(fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, null);

		public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

		public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
		{
			m_multipart = true;
			Add(fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream");
		}

		void Add(string name, byte[] value, string fileName, string type)
		{
			m_names.Add(name); m_values.Add(value); m_fileNames.Add(fileName); m_types.Add(type);
		}

		public Dictionary<string, string> headers => new Dictionary<string, string>
		{
			{ "Content-Type", m_multipart ? "multipart/form-data; boundary=\"" + m_boundary + "\"" : "application/x-www-form-urlencoded" }
		};

		/// <summary>The body: url-encoded fields, or multipart/form-data once binary data was added.</summary>
		public byte[] data
		{
			get
			{
				var ms = new MemoryStream();
				void Put(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
				for (int i = 0; i < m_names.Count; i++)
				{
					if (!m_multipart)
					{
						Put((i > 0 ? "&" : "") + WebUtility.UrlEncode(m_names[i]) + "=" + WebUtility.UrlEncode(Encoding.UTF8.GetString(m_values[i])));
						continue;
					}
					Put("--" + m_boundary + "\r\nContent-Disposition: form-data; name=\"" + m_names[i] + "\"");
					Put(m_fileNames[i] != null ? "; filename=\"" + m_fileNames[i] + "\"\r\nContent-Type: " + m_types[i] + "\r\n\r\n"
						: "\r\nContent-Type: text/plain; charset=\"utf-8\"\r\n\r\n");
					ms.Write(m_values[i], 0, m_values[i].Length);
					Put("\r\n");
				}
				if (m_multipart) Put("--" + m_boundary + "--\r\n");
				return ms.ToArray();
			}
		}
	}

	public class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient s_client = new HttpClient(new HttpClientHandler { UseProxy = false, UseCookies = false });

		readonly string m_url;
		readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
		volatile bool m_done;
		byte[] m_bytes;
		string m_error, m_text;
		Texture2D m_texture;
		AssetBundle m_bundle;
		bool m_bundleRead;

		public WWW(string url) : this(url, (byte[])null, (Dictionary<string, string>)null) { }

		public WWW(string url, WWWForm form) : this(url, form?.data, form?.headers) { }

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			m_url = url;
			Task.Run(() => Request(url, postData, headers, null));
		}

		WWW(string url, byte[] cached, string cacheKey, bool fromCache)
		{
			m_url = url;
			if (cached != null) { m_bytes = cached; m_done = true; }
			else Task.Run(() => Request(url, null, null, cacheKey));
		}

		/// <summary>A bundle download kept in Caching under url and version; a cached one answers without a request.</summary>
		public static WWW LoadFromCacheOrDownload(string url, int version)
		{
			string key = url + "#" + version;
			return new WWW(url, Caching.Get(key), key, true);
		}

		/// <summary>Where a request for url goes: through VIEWER_SERVER when set.</summary>
		static string RedirectedUrl(string url)
		{
			string server = Environment.GetEnvironmentVariable("VIEWER_SERVER");
			if (string.IsNullOrEmpty(server)) return url;
			var uri = new Uri(url);
			return server.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
		}

		async Task Request(string url, byte[] postData, Dictionary<string, string> headers, string cacheKey)
		{
			try
			{
				var uri = new Uri(RedirectedUrl(url));
				if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VIEWER_SERVER")) && !uri.IsLoopback)
				{
					throw new HttpRequestException("Cannot resolve destination host");
				}
				var req = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, uri);
				if (postData != null) req.Content = new ByteArrayContent(postData);
				if (headers != null)
				{
					foreach (var h in headers)
					{
						if (req.Content != null && h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)) req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
						else req.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
				}
				using (var rsp = await s_client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, m_cancel.Token))
				{
					var ms = new MemoryStream();
					using (var s = await rsp.Content.ReadAsStreamAsync(m_cancel.Token)) await s.CopyToAsync(ms, m_cancel.Token);
					m_bytes = ms.ToArray();
					if (!rsp.IsSuccessStatusCode) m_error = (int)rsp.StatusCode + " " + (rsp.ReasonPhrase ?? rsp.StatusCode.ToString());
					else if (cacheKey != null) Caching.Put(cacheKey, m_bytes);
				}
			}
			catch (Exception e)
			{
				m_error = m_cancel.IsCancellationRequested ? "Request aborted" : e.Message;
				m_bytes = m_bytes ?? new byte[0];
			}
			finally
			{
				m_done = true;
			}
		}

		public override bool keepWaiting => !m_done;

		public bool isDone => m_done;

		/// <summary>Null on success; "404 Not Found" for an HTTP error status; the failure's message otherwise.</summary>
		public string error => m_done ? m_error : null;

		public byte[] bytes => m_done ? m_bytes : new byte[0];

		/// <summary>The reply as UTF-8 text (a leading byte order mark dropped).</summary>
		public string text
		{
			get
			{
				if (!m_done) return "";
				if (m_text == null)
				{
					byte[] b = m_bytes;
					int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
					m_text = Encoding.UTF8.GetString(b, skip, b.Length - skip);
				}
				return m_text;
			}
		}

		/// <summary>A texture sized from the PNG header of the reply (8x8 when the reply is no PNG).</summary>
		public Texture2D texture
		{
			get
			{
				if (m_texture == null)
				{
					if (!m_done) return new Texture2D(8, 8);
					byte[] b = bytes;
					int w = 8, h = 8;
					if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' && b[12] == 'I' && b[13] == 'H' && b[14] == 'D' && b[15] == 'R')
					{
						w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
						h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
					}
					m_texture = new Texture2D(w, h);
				}
				return m_texture;
			}
		}

		/// <summary>The reply read as an asset bundle (see AssetBundle); null on an error or an unreadable reply.</summary>
		public AssetBundle assetBundle
		{
			get
			{
				if (!m_bundleRead && m_done)
				{
					m_bundleRead = true;
					if (m_error == null) m_bundle = AssetBundle.Parse(text, m_url);
					if (m_bundle == null) Debug.LogError("The asset bundle '" + m_url + "' can't be loaded");
				}
				return m_bundle;
			}
		}

		public void Dispose()
		{
			m_cancel.Cancel();
		}
	}
}
