using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Loads one server reply over WWW at a time. A reply that arrives gzip or zlib compressed (found by
/// its first bytes) is inflated; anything else is read as text. A load can be cancelled by a
/// button, by a timeout or by the caller, which PreviousLoadCancelled then tells.
/// </summary>
public class LoadCompressedResponse : IDisposable
{
	private WWW m_www;
	private GameObject m_cancelButton;

	public string Text { get; private set; }
	public string Error { get; private set; }
	public bool PreviousLoadCancelled { get; private set; }

	public IEnumerator Load(string url)
	{
		return Load(url, null);
	}

	/// <summary>
	/// Ends when the reply is in or the load is cancelled; Text is null unless a reply arrived
	/// without error.
	/// </summary>
	public IEnumerator Load(string url, WWWForm form)
	{
		Text = null;
		Error = null;
		PreviousLoadCancelled = false;
		WWW www = form != null ? new WWW(url, form) : new WWW(url);
		m_www = www;
		while (!PreviousLoadCancelled && !www.isDone)
		{
			yield return null;
		}
		if (m_www == www)
		{
			m_www = null;
		}
		if (PreviousLoadCancelled)
		{
			LogUtil.Info("LoadCompressedResponse: load of " + url + " cancelled");
			yield break;
		}
		Error = www.error;
		if (Error == null)
		{
			Text = Inflate(www.bytes) ?? www.text;
		}
		else
		{
			LogUtil.Warning("LoadCompressedResponse: " + url + " failed: " + Error);
		}
		www.Dispose();
	}

	/// <summary>
	/// Returns the text of a gzip or zlib body, or null when the bytes are not compressed.
	/// </summary>
	private static string Inflate(byte[] bytes)
	{
		if (bytes == null || bytes.Length < 2)
		{
			return null;
		}
		bool gzip = bytes[0] == 0x1F && bytes[1] == 0x8B;
		bool zlib = bytes[0] == 0x78 && ((bytes[0] << 8) | bytes[1]) % 31 == 0;
		if (!gzip && !zlib)
		{
			return null;
		}
		try
		{
			using (MemoryStream input = new MemoryStream(bytes))
			using (Stream inflater = gzip ? (Stream)new GZipStream(input, CompressionMode.Decompress) : new ZLibStream(input, CompressionMode.Decompress))
			using (StreamReader reader = new StreamReader(inflater, Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}
		catch (InvalidDataException ex)
		{
			LogUtil.Error("LoadCompressedResponse: could not inflate reply: " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// The reply's TAG>0 node, or null (logged) after an error, an HTML page, bad XML, an ERROR
	/// reply or a reply without that tag.
	/// </summary>
	public XMLMiniReader.XMLNode GetRspNode(string tag)
	{
		if (PreviousLoadCancelled)
		{
			LogUtil.Warning("GetRspNode(" + tag + "): the load was cancelled");
			return null;
		}
		if (Error != null)
		{
			LogUtil.Error("GetRspNode(" + tag + "): rsp.error = '" + Error + "'");
			return null;
		}
		if (string.IsNullOrEmpty(Text) || Text.StartsWith("<!"))
		{
			LogUtil.Error("GetRspNode(" + tag + "): not an XML reply: '" + Text + "'");
			return null;
		}
		XMLMiniReader.XMLNode root = null;
		try
		{
			root = XMLMiniReader.XMLParser.Parse(Text);
		}
		catch (Exception ex)
		{
			LogUtil.Error("GetRspNode(" + tag + "): bad XML: " + ex.Message);
		}
		if (root == null)
		{
			LogUtil.Error("GetRspNode(" + tag + "): could not parse '" + Text + "'");
			return null;
		}
		XMLMiniReader.XMLNode errorNode = root.GetNode("ERROR>0");
		if (errorNode != null)
		{
			LogUtil.Error("GetRspNode(" + tag + "): returned error " + errorNode.GetValue("CODE>0>_text") + ": " + errorNode.GetValue("MESSAGE>0>_text"));
			return null;
		}
		XMLMiniReader.XMLNode node = root.GetNode(tag + ">0");
		if (node == null)
		{
			LogUtil.Error("GetRspNode(" + tag + "): no such node in '" + Text + "'");
		}
		return node;
	}

	/// <summary>
	/// A click on the button cancels the running load; Dispose lets go of the button.
	/// </summary>
	public void AddCancelLoadButton(GameObject go)
	{
		RemoveCancelLoadButton();
		if (go != null)
		{
			m_cancelButton = go;
			UIEventListener.Get(go).onClick += CancelLoad;
		}
	}

	private void RemoveCancelLoadButton()
	{
		if (m_cancelButton != null)
		{
			UIEventListener.Get(m_cancelButton).onClick -= CancelLoad;
			m_cancelButton = null;
		}
	}

	/// <summary>
	/// Cancels the running load, if any; also a click handler.
	/// </summary>
	public void CancelLoad(GameObject go)
	{
		if (m_www == null)
		{
			return;
		}
		PreviousLoadCancelled = true;
		m_www.Dispose();
		m_www = null;
	}

	/// <summary>
	/// Cancels the load if it is still running after the given seconds.
	/// </summary>
	public IEnumerator StartTimeout(float seconds)
	{
		yield return new WaitForSeconds(seconds);
		if (m_www != null)
		{
			LogUtil.Warning("LoadCompressedResponse: load timed out after " + seconds + " s");
			CancelLoad(null);
		}
	}

	public void Dispose()
	{
		RemoveCancelLoadButton();
		CancelLoad(null);
	}
}
