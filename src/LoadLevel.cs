/*
 * Loads a project's levels into a 3D scene and shows them. Host-page calls such as
 * SetProjectDetailsFromLaunchUrl, SetLevelDetails and the URL setters fill in state first. Play
 * then checks connectivity and runs LoadUrlsAndStartProject, which fetches project meta when a
 * launch URL is set, checks that the needed URLs exist and runs LoadLevelDetails. That method
 * fills m_levelDetails and m_levelKeys and sets the popup selection, which fires OnLevelChange;
 * that starts ShowLevel to build a DbLevel in stages and ShowScene to activate it.
 * m_projectHasStarted and m_levelHasStarted block re-entry until ResetProgLocks clears them, and
 * cancel clicks or memory warnings set flags that the coroutines check between stages.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[RequireComponent(typeof(DbProductLoader))]
[RequireComponent(typeof(ItemInfoLoader))]
public class LoadLevel : MonoBehaviour
{
	public delegate void OnIsPlannerChanged(bool state);
	/// <summary>
	/// Raised by the IsPlanner setter with the new value, and only when the value actually changes.
	/// </summary>
	public static OnIsPlannerChanged onIsPlannerChanged;
	
	static bool m_isPlanner = false;
	/// <summary>
	/// Static, so every LoadLevel shares one planner flag. Assigning the value it already holds
	/// does nothing, so listeners hear each real change exactly once.
	/// </summary>
	public static bool IsPlanner
	{
		get
		{
			return m_isPlanner;
		}
		set
		{
			if (m_isPlanner != value)
			{
				m_isPlanner = value;
				if (onIsPlannerChanged != null)
				{
					onIsPlannerChanged(m_isPlanner);
				}
			}
		}
	}
	
	/// <summary>
	/// Tested between loading stages in LoadLevelDetails and ShowLevel. Both flags are reset only
	/// at the start of LoadUrlsAndStartProject, and only when m_showLoadingScreenContent is true;
	/// otherwise a cancel or memory warning keeps stopping later loads.
	/// </summary>
	bool ShouldStopLoading
	{
		get { return m_cancelledLoad || m_hasReceivedMemoryWarning; }
	}
	
	/// <summary>
	/// Appends to the loader's list rather than replacing it. LoadUrlsAndStartProject calls
	/// ClearUnityBaseUrls first, and refuses to load if the count is still zero.
	/// </summary>
	void SetUnityBaseUrl(string url)
	{
		m_dbProductLoader.AddUnityBaseUrl(url);
		LogUtil.Info("Added UnityBaseUrl = '" + url + "'");		
		
	}
	
	/// <summary>
	/// Writes the static UrlManager.ItemInfoBaseUrl, which is global state. LoadUrlsAndStartProject
	/// stops before LoadLevelDetails while it is empty.
	/// </summary>
	void SetItemBaseUrl(string url)
	{
		UrlManager.ItemInfoBaseUrl = url;
		LogUtil.Info("SetItemBaseUrl(" + UrlManager.ItemInfoBaseUrl + ")");		
	}
	
	string m_browser;
	/// <summary>
	/// A null or empty argument keeps the earlier value and only logs. StopAndClean compares the
	/// stored value with "IE".
	/// </summary>
	void SetBrowser(string browser)
	{
		if (!string.IsNullOrEmpty(browser))
		{
			m_browser = browser;
		}
		else
		{
			LogUtil.Info("Unable to set browser");
		}
	}
	
	string m_browserVersion;
	/// <summary>
	/// Same rule as SetBrowser; the stored version only appears in StopAndClean's log line.
	/// </summary>
	void SetBrowserVersion(string browserVersion)
	{
		if (!string.IsNullOrEmpty(browserVersion))
		{
			m_browserVersion = browserVersion;
		}
		else
		{
			LogUtil.Info("Unable to set browserVersion");
		}
	}
	
	/// <summary>
	/// Convert.ToBoolean accepts "true" or "false" in any letter case. Any other text throws
	/// FormatException, which is logged and leaves LogUtil.DebugMode unchanged; null is ignored.
	/// </summary>
	void SetDebugMode(string debugMode)
	{
		if (debugMode != null)
		{
			try 
			{
				LogUtil.DebugMode = System.Convert.ToBoolean(debugMode);
			} 
			catch (System.FormatException)
			{
				LogUtil.Info("Unable to convert debugMode to a Boolean.");
			}
		}
		return;
	}
	
	string m_projectUrl = null;
	/// <summary>
	/// LoadUrlsAndStartProject passes an empty string here when level XML was supplied directly, so
	/// no project URL from an earlier run stays set.
	/// </summary>
	void SetProjectUrl(string url)
	{
		m_projectUrl = url;
		LogUtil.Info("SetProjectUrl(" + m_projectUrl + ")");
	}
	//see also LoadProfileNode()
	string m_profileUrl = null;
	/// <summary>
	/// Starts the profile download at once. ShowLevel later waits on m_profileNodeFinishedLoading,
	/// so the profile must be set before a level can be built.
	/// </summary>
	void SetProfileUrl(string url)
	{
		m_profileUrl = url;
		LogUtil.Info("SetProfileUrl(" + m_profileUrl + ")");
		
		StartCoroutine(LoadProfileNode(m_profileUrl));
		
	}

	/// <summary>
	/// Only starts the download; ApplyLoadImage assigns the texture when it arrives, which may be
	/// after loading has moved on.
	/// </summary>
	void SetLoadImageUrl(string url)
	{
		StartCoroutine(ApplyLoadImage(url));
		LogUtil.Info("SetLoadImageUrl(" + url + ")");	
	}
	
	/// <summary>
	/// Maps the label shown in the popup to its LEVEL_KEY. Labels are made unique in
	/// LoadLevelDetails, while several labels may still point at different keys.
	/// </summary>
	System.Collections.Generic.Dictionary<string, string> m_levelKeys = new System.Collections.Generic.Dictionary<string, string>();
	public System.Collections.Generic.Dictionary<string, string> LevelKeys
	{
		get { return m_levelKeys; }
	}
	
	[SerializeField]
	UIPopupList m_levelList = null;
	
	/// <summary>
	/// Taken from the popup's GameObject in Awake. It stays null when there is no popup or no
	/// PopuplistManager on it, and every use checks for that.
	/// </summary>
	PopuplistManager m_levelListManager = null;
	public PopuplistManager LevelListManager
	{
		get { return m_levelListManager; }
	}
	
	[SerializeField]
	UISlider m_progressBar = null;
	
	[SerializeField]
	UITexture m_loadingImage = null;
	
	[SerializeField]
	GameObject m_cancelLoadLevelButton = null;
	
	[SerializeField]
	GameObject m_cancelLoadFurnitureButton = null;
	
	static Vector2 m_scrollPosition;
	
	// 3D view settings
	
	public void SetMode(string mode)
	{
		LogUtil.Info("SetMode(" + mode + ")");
		
		if (mode == "first")
		{
			m_start3dMode = ActivationScript.Mode.FirstPerson;	
		}
		else if (mode == "male")
		{
			m_start3dMode = ActivationScript.Mode.Male;	
		}
		else if (mode == "female")
		{
			m_start3dMode = ActivationScript.Mode.Female;	
		}
		else if (mode == "fly")
		{
			m_start3dMode = ActivationScript.Mode.Fly;	
		}
	}
	
	public void SetLevel(string level)
	{
		LogUtil.Info("SetLevel() not implemented yet");
	}
	public void SetFontColor(string color)
	{
		LogUtil.Info("SetFontColor() not implemented yet");
	}
	/// <summary>
	/// Forwards the code unchanged to ActivationScript.
	/// </summary>
	public void SetLanguage(string languageCode)
	{
		LogUtil.Info("SetLanguage(" + languageCode + ")");
		m_activationScript.SetLanguage(languageCode);
	}
	
	
	/// <summary>
	/// Sent as the "ctxt" form field when fetching project meta. A launch URL can overwrite it, and
	/// LoadUrlsAndStartProject restores this default if it ends up empty.
	/// </summary>
	string m_ctxt = "rs_com";
	/// <summary>
	/// Null until SetWallHeight succeeds, and passed as-is to the DbLevel constructor.
	/// </summary>
	float? m_wallHeight;
	/// <summary>
	/// Only whole numbers parse. "250" stores 250 * ScaleFactor, while "2.5" or "" logs an error
	/// and keeps the previous height.
	/// </summary>
	public void SetWallHeight(string wallHeight)
	{
		int height = 0;
		if (int.TryParse(wallHeight, out height))
		{
			m_wallHeight = height * DbScene.DbBase.ScaleFactor;
		}
		else
		{
			LogUtil.Error("Invalid input for SetWallHeight(): '" + wallHeight + "'");
		}
	}


	/// <summary>
	/// Set by StopAndClean so that the next SetLevelDetails call forces the full loading screen
	/// again.
	/// </summary>
	bool m_clearLevelDataCalled = false;
	/// <summary>
	/// Decides whether the next load resets progress and caches and animates the bar. Right after
	/// StopAndClean it always does, and the marker is used up. Otherwise it does only if no XML was
	/// held before, so replacing XML in the same session keeps the current screen state.
	/// </summary>
	public void SetLevelDetails(string levelDetailsXml)
	{
		if (m_clearLevelDataCalled)
		{
			m_showLoadingScreenContent = true;
			m_clearLevelDataCalled = false;
		}
		else
		{
			m_showLoadingScreenContent = string.IsNullOrEmpty(m_levelDetailsXml);
		}
		m_levelDetailsXml = levelDetailsXml;
	}
	
	/// <summary>
	/// With a browser reported as "IE" nothing is cleared. Otherwise all level data and cached
	/// assets are dropped, and SetLevelDetails is told to show the loading screen again.
	/// </summary>
	public void StopAndClean()
	{
		LogUtil.Debug("StopAndClean called");
		if (!string.IsNullOrEmpty(m_browser) && m_browser == "IE")
		{
			LogUtil.Debug("IE browser, do nothing - m_browser = " + m_browser + " m_browserVersion" + m_browserVersion);
		}
		else
		{
			ClearLevelData(true);
			m_clearLevelDataCalled = true;
		}
	}

	/// <summary>
	/// Reports the first-person camera to the host page in the same units SetWallHeight accepts,
	/// dividing by ScaleFactor.
	/// </summary>
	public void GetCamera()
	{
		ActivationScript.StateType state = m_activationScript.GetCurrentState(true);
		// The yaw is turned into a clockwise heading from 0 to 359. A Unity yaw of 90 gives 270,
		// and a yaw of 0 gives 360 % 360 = 0. With a scale factor of 0.01, an x of 2.5 is reported
		// as 250.
		Application.ExternalCall("GetCameraCallback", Mathf.RoundToInt(state.firstPosition.x / DbScene.DbBase.ScaleFactor), Mathf.RoundToInt(state.firstPosition.z / DbScene.DbBase.ScaleFactor), Mathf.RoundToInt(360.0f - state.firstEulerAngles.y) % 360);
	}
	
	
	public void SetPlaying()
	{
		LogUtil.Debug("SetPlaying is called");
	}
	
	
	/// <summary>
	/// Re-entry lock for LoadUrlsAndStartProject; only ResetProgLocks clears it.
	/// </summary>
	bool m_projectHasStarted = false;
	/// <summary>
	/// Re-entry lock for ShowLevel; only ResetProgLocks clears it.
	/// </summary>
	bool m_levelHasStarted = false;
	/// <summary>
	/// Gives the progress bar its 35% share in Update once a project or level XML has been parsed.
	/// </summary>
	bool m_parsedXmlDone = false;
	/// <summary>
	/// True only when LoadLevelDetails ran to its end. LoadUrlsAndStartProject treats false as a
	/// cancel, and OnLevelChange uses true to clear the previous level first.
	/// </summary>
	bool m_completedLoadLevelDetails = false;
	string m_launchUrl = null;
	string m_pid;
	
	
	/// <summary>
	/// Ignored while a project is loading. Keys other than pid, env and ctxt are skipped. For
	/// "pid=7&amp;env=test", m_pid becomes "7", Environment becomes "test", and m_ctxt keeps its
	/// earlier value.
	/// </summary>
	public void SetProjectDetailsFromLaunchUrl(string launchUrl)
	{
		LogUtil.Info("SetProjectDetailsFromLaunchUrl(" + launchUrl + ")");

		if (m_projectHasStarted)
		{
			LogUtil.Warning("SetProjectDetailsFromLaunchUrl(): Project has already started loading");
			return;
		}
		m_launchUrl = launchUrl;
		
		// talvonia://pid=firstProject&env=production&ctxt=rs_com
		
		if (!string.IsNullOrEmpty(m_launchUrl))
		{
			// Reset so that a launch URL without a pid does not reuse the pid of an earlier
			// project.
			m_pid = string.Empty;
			
			// Replace removes the scheme prefix wherever it occurs, not just at the start, and
			// Trim drops surrounding whitespace.
			string launchUrlQueryStr = m_launchUrl.Replace("talvonia://", string.Empty).Trim();
			if (!string.IsNullOrEmpty(launchUrlQueryStr))
			{
				string env = string.Empty;
				// RemoveEmptyEntries skips the empty piece that "a=1&&b=2" or a trailing '&' would
				// produce.
				string[] queryVariables = launchUrlQueryStr.Split(new char[] {'&'}, System.StringSplitOptions.RemoveEmptyEntries);
				foreach (var queryVariable in queryVariables)
				{
					// A name without '=' is skipped. A value that itself contains '=' is cut at
					// the second '='.
					string[] nameValue = queryVariable.Split(new char[] {'='});
					if (nameValue.Length < 2) continue;
					if (nameValue[0] == "ctxt")
					{
						m_ctxt = nameValue[1];
					}
					if (nameValue[0] == "pid")
					{
						m_pid = nameValue[1];
					}
					if (nameValue[0] == "env")
					{
						env = nameValue[1];
					}
				}
				
				// Set even when no env key was present, which leaves the environment as an empty
				// string. This happens only when the query part was non-empty.
				UrlManager.Environment = env;
			}
		}
	}
	
	bool m_cancelledLoad = false;
	bool m_hasReceivedMemoryWarning = false;
	/// <summary>
	/// Gets level data from one of three sources: XML already given through SetLevelDetails,
	/// project meta fetched for a launch URL, or values the host set beforehand. It then checks the
	/// required URLs and runs LoadLevelDetails. The early exits below call ResetProgLocks so a
	/// later Play can start again.
	/// </summary>
	IEnumerator LoadUrlsAndStartProject()
	{
		LogUtil.Info("LoadUrlsAndStartProject [" + MemoryManager.GetMemoryUsage() + "]");
		
		if (m_projectHasStarted)
		{
			LogUtil.Warning("LoadUrlsAndStartProject(): Project has already started!");
			yield break;
		}
		m_projectHasStarted = true;
		
		// A fresh loading screen clears the progress bar, the cancel and memory flags, both loader
		// caches and the loading image. A repeat load skips all of this.
		if(m_showLoadingScreenContent)
		{
			m_progressBar.sliderValue = 0;
			m_cancelledLoad = false;
			m_hasReceivedMemoryWarning = false;
			m_dbProductLoader.ClearCache();
			m_itemInfoLoader.ClearCache();
			m_loadingImage.mainTexture = null;
		}
		
		// Resetting m_parsedXmlDone drops the bar's 35% share. The scene root and its barriers are
		// rebuilt for every project.
		m_parsedXmlDone = false;
		CreateWholesceneObject();
		
		if (!string.IsNullOrEmpty(m_levelDetailsXml))
		{
			SetProjectUrl(string.Empty);
		}
		else if (!string.IsNullOrEmpty(m_launchUrl))
		{
			// Hides the scene while the meta request runs.
			m_activationScript.SwitchToMode(ActivationScript.Mode.Loading_HiddenScene);
			
			if (string.IsNullOrEmpty(m_ctxt))
			{
				m_ctxt = "rs_com";
			}
			
			string url = UrlManager.GetProjectMetaUrl();
			
			WWWForm form = new WWWForm();
			string token = SignInManager.Instance.SignInToken;
			// The token is sent only when one exists, and the pid only when the launch URL gave
			// one. ctxt, viewport size, app code, version and device are always sent.
			if (!string.IsNullOrEmpty(token))
			{
				form.AddField("token", token);
			}
			if (!string.IsNullOrEmpty(m_pid))
			{
				form.AddField("pid", m_pid);
			}
			form.AddField("ctxt", m_ctxt);
			form.AddField("viewport_width", ActivationScript.NguiScreenWidth);
			form.AddField("viewport_height", ActivationScript.NguiScreenHeight);
			form.AddField("ac", UrlManager.appCode());
			form.AddField("v", ActivationScript.Version);
			form.AddField("device", UrlManager.deviceType());
			
			string loaderText;
			string loaderError;
			// Text and Error are read before the using block disposes the loader.
			using (LoadCompressedResponse metaLoader = new LoadCompressedResponse())
			{
				metaLoader.AddCancelLoadButton(m_cancelLoadLevelButton);
				yield return StartCoroutine(metaLoader.Load(url, form));
				// The loader reports a cancel here, so the locks are released and the coroutine
				// ends without touching the error handling below.
				if (metaLoader.PreviousLoadCancelled)
				{
					ResetProgLocks("Cancelled project meta");
					yield break;
				}
				
				loaderText = metaLoader.Text;
				loaderError = metaLoader.Error;
			}
			
			// Filled in by the catch block. Waiting for the box to close happens after the try,
			// because C# does not allow yield return inside a try that has a catch.
			ErrorBox errorBox = null;
			try
			{
				// A transport error and a body starting with "<!" (an HTML page instead of XML)
				// both become RsException without a code, so they end up in the generic error box.
				if (loaderError != null)
				{
					throw new RsException("rsp.error == '" + loaderError + "'");
				}
				if (loaderText.StartsWith("<!"))
				{
					throw new RsException("rsp.text = '" + loaderText + "'");
				}
				
				//Make an XMLNode tree
				XMLMiniReader.XMLNode resultNode = XMLMiniReader.XMLParser.Parse(loaderText);
				// Releases the raw response string before the rest of the tree is walked.
				loaderText = null;
				
				// The server's ERROR code is passed into RsException so the catch can pick a
				// message based on it.
				XMLMiniReader.XMLNode errorNode = resultNode.GetNode("ERROR>0");
				if (errorNode != null)
				{
					string errorCode = errorNode.GetValue("CODE>0>_text");
					string errorMessage = errorNode.GetValue("MESSAGE>0>_text");
					throw new RsException("Project pre-loader returned error " + errorCode + ": " + errorMessage, errorCode);
				}

				// This throws InvalidOperationException, which the RsException catch below does
				// not handle, so it leaves the coroutine.
				XMLMiniReader.XMLNode projectMetaRsp = resultNode.GetNode("GET_PROJECT_META_RSP>0");
				if (projectMetaRsp == null)
				{
					throw new System.InvalidOperationException("Could not get GET_PROJECT_META_RSP-node");
				}
				
				bool projectIncludesWalk = DbScene.Utils.ToBool(projectMetaRsp.GetValue("INCLUDE_WALK>0>_text"));
				LogUtil.Info("Sjekker tilganger = projectIncludesWalk" + projectIncludesWalk);

				// A visitor who is not signed in can continue only if the project includes the
				// walk. Otherwise the menu passes through Menu_NoProject and ends on
				// Menu_NotSignedIn.
				if (!SignInManager.Instance.IsSignedIn && !projectIncludesWalk) 
				{
					m_activationScript.SwitchToMode(ActivationScript.Mode.Menu_NoProject);
					ResetProgLocks("Not SignedIn, not allowed to view 3D walk");
					m_activationScript.SwitchToMode(ActivationScript.Mode.Menu_NotSignedIn);
					yield break;
				}
				
				LogUtil.Debug("Always3dView == "+ SignInManager.Instance.Always3dView);
				// Unless the account always gets the 3D view, a project without the walk shows the
				// VIP offer over the no-project menu.
				if (!SignInManager.Instance.Always3dView)
				{
					bool includeWalk = DbScene.Utils.ToBool(projectMetaRsp.GetValue("INCLUDE_WALK>0>_text"));
					LogUtil.Debug("INCLUDE_WALK for pid " + m_pid + " = " + includeWalk);
	                if (!includeWalk)
					{
	                    m_activationScript.SwitchToMode(ActivationScript.Mode.Menu_NoProject);
						m_activationScript.SwitchToBecomeVip();
						ResetProgLocks("Not VIP, not allowed to view 3D walk");
						yield break;  
	                }
				}
				
				// From here the meta response supplies everything the check after the try needs:
				// the project URL, the item base URL, a single Unity base URL and the profile URL.
				// Setting the profile URL also starts the profile download alongside the rest.
				SetProjectUrl(projectMetaRsp.GetValue("PROJECT_URL>0>_text"));
				SetBackgroundColor("FFFFFF");
				SetLevel(string.Empty);
				SetFontColor("000000");
				SetLoadImageUrl(projectMetaRsp.GetValue("URL_IMAGE>0>_text"));
				// Cleared first so that only this project's Unity base URL remains in the list.
				m_dbProductLoader.ClearUnityBaseUrls();
				SetUnityBaseUrl(projectMetaRsp.GetValue("UNITY_BASE_URL>0>_text"));
				SetItemBaseUrl(projectMetaRsp.GetValue("ITEM_BASE_URL>0>_text"));
				SetProfileUrl(projectMetaRsp.GetValue("PROFILE_URL>0>_text"));

			}
			catch (RsException err)
			{
				LogUtil.Error("LoadLevel::LoadUrlsAndStartProject(): " + err.Message);
				// Code "17009" shows an access-denied box for signed-in users, and sends everyone
				// else to the not-signed-in menu with no box. Code "17010" shows the not-found
				// box. Any other code, including none, shows the generic box carrying err.Code.
				if(err.Code == "17009")
				{
					if(SignInManager.Instance.IsSignedIn)
					{
						errorBox = RefManager.DisplayClonedErrorBox("_AccessDeniedErrorBox", Localization.instance.Get("ErrorAccessDeniedProject"));	
					}
					else
					{
						ResetProgLocks("Not SignedIn, not allowed to view 3D walk");
						m_activationScript.SwitchToMode(ActivationScript.Mode.Menu_NotSignedIn);
						yield break;
					}
				}
				else if(err.Code == "17010")
				{
					errorBox = RefManager.DisplayClonedErrorBox("_AccessDeniedErrorBox", Localization.instance.Get("ErrorAccessNotFoundProject"));						
				}
				else
				{
					errorBox = RefManager.DisplayClonedErrorBox("_LoadUrlsAndStartProjectErrorBox", null, null, err.Code);						
				}
			}
			System.GC.Collect();
			if (errorBox != null)
			{
				// Polls once per frame until the box is destroyed or hidden, then returns to the
				// no-project menu.
				while (errorBox != null && errorBox.gameObject.activeSelf)
				{
					yield return null;
				}
				m_activationScript.SwitchToMode(ActivationScript.Mode.Menu_NoProject);
				ResetProgLocks("Error loading project meta");
				yield break;
			}
			
		}
		else
		{
			// Nothing is fetched here. The check below stops the load if the host did not call the
			// setters.
			LogUtil.Info("Both launchUrl == null AND levelDetailsXml == null, assuming wrapper has called the right functions before Play()");
			//3. else: xml input from external, eg. wap-wrapper via SetLevelDetails(string levelDetailsXml);
			//Do nothing.
		}
		// Cleared so that Play's launch-URL gate does not block the next call.
		m_launchUrl = null;
		

		// Either a project URL or level XML must be present, plus a profile URL, an item base URL
		// and at least one Unity base URL. On the XML path these come only from host calls.
		try
		{
			//check that right names/functions are called
			if (string.IsNullOrEmpty(m_projectUrl) && string.IsNullOrEmpty(m_levelDetailsXml))
			{
				throw new RsException("Neither ProjectUrl nor LevelDetailsXml are set.");
			}
			if (string.IsNullOrEmpty(m_profileUrl))
			{
				throw new RsException("ProfileUrl not set");
			}	
			if (string.IsNullOrEmpty(UrlManager.ItemInfoBaseUrl))
			{
				throw new RsException("ItemInfoBaseUrl not set");
			}
			if (m_dbProductLoader.NumUnityBaseUrls == 0)
			{
				throw new RsException("No UnityBaseUrls set");
			}
		}
		catch (RsException err)
		{
			LogUtil.Error(err.Message);
			ResetProgLocks("State not set correctly, cannot run LoadLevelDetails()");
			yield break;
		}
		
		yield return StartCoroutine(LoadLevelDetails());
		
		// LoadLevelDetails stopped early, either because loading was cancelled or because no
		// project node arrived. The locks are released and the previous menu is restored.
		if (!m_completedLoadLevelDetails) // canceled
		{
			ResetProgLocks("LoadLevelDetails did NOT finish successfully");
			m_activationScript.SwitchToPreviousMenuMode();
		}
	}
	
	//			talvonia://pid=2&env=integration&ctxt=rs_com
	public void Play(string message = "")
	{
		LogUtil.Info("Play()");
		if (!string.IsNullOrEmpty(m_launchUrl) && !m_launchUrl.Contains("pid=")) return;
		
		m_activationScript.CheckConnectivity(() => 
		{
			StartCoroutine(LoadUrlsAndStartProject());
		});
	}

	public void ShowBlankScreen()
	{
		LogUtil.Info("ShowBlankScreen() has not been implemented yet");
	}


	/// <summary>
	/// Expects exactly six hex digits in RRGGBB order and tints only the loading camera. "FF8000"
	/// becomes (255, 128, 0) / 255, about (1, 0.50, 0). Non-hex text or null throws inside the try
	/// and is logged.
	/// </summary>
	public void SetBackgroundColor(string colorStr)
	{
		try
		{
			if (colorStr.Length != 6)
			{
				LogUtil.Error("Color input string (" + colorStr + ") must be exactly 6 characters long.");
				return;
			}
			byte r = System.Convert.ToByte(colorStr.Substring(0, 2), 16);
			byte g = System.Convert.ToByte(colorStr.Substring(2, 2), 16);
			byte b = System.Convert.ToByte(colorStr.Substring(4, 2), 16);
			
			if (m_loadingCamera != null)
			{
				m_loadingCamera.clearFlags = CameraClearFlags.SolidColor;
				m_loadingCamera.backgroundColor = new Color(r / 255.0f, g / 255.0f, b / 255.0f);
			}
			else
			{
				LogUtil.Error("Loading camera not found");
			}
		}
		catch (System.Exception err)
		{
			LogUtil.Error("Could not convert '" + colorStr + "' to a background color. Error: " + err.Message);
		}
	}
	
	[SerializeField]
	ActivationScript.Mode m_default3dMode = ActivationScript.Mode.Fly;
	ActivationScript.Mode m_start3dMode;
	
	[SerializeField]
	ActivationScript m_activationScript = null;
	
	DbProductLoader m_dbProductLoader;
	ItemInfoLoader m_itemInfoLoader;
	
	/// <summary>
	/// When non-empty, LoadLevelDetails parses this XML instead of fetching the project, and
	/// ShowLevel skips ClearItemInfos and MoveCameraIfNecessary.
	/// </summary>
	string m_levelDetailsXml;
	
	// Use this for initialization
	protected void Awake()
	{
		// Hands the two required loaders to DbScene through static fields, builds the scene root
		// and hooks up the cancel buttons and the level popup. It then signals the host page with
		// UnityIsReady.
		LogUtil.Info("LoadLevel.Awake()");
		m_progressBar.sliderValue = 0;
		if (m_loadingCamera == null) LogUtil.Error("Loading camera not set");
		m_loadingCamera.enabled = true;
		
		m_dbProductLoader = GetComponent<DbProductLoader>();
		if (m_dbProductLoader == null) throw new System.ArgumentNullException("Could not find DbProductLoader in the same Game Object!");
		// These statics are how the DbScene classes reach the loaders. A second LoadLevel waking
		// up would overwrite them.
		DbScene.DbItemBase.DbProductLoaderInstance = m_dbProductLoader;
		DbScene.DbMaterialUsage.DbProductLoaderInstance = m_dbProductLoader;
		
		m_itemInfoLoader = GetComponent<ItemInfoLoader>();
		if (m_itemInfoLoader == null) throw new System.ArgumentNullException("Could not find ItemInfoLoader in the same Game Object!");
		DbScene.DbItemBase.ItemInfoLoaderInstance = m_itemInfoLoader;
		
		m_uploadData = GetComponent<UploadData>();
		
		m_parsedXmlDone = false;
		CreateWholesceneObject();
		
		// Setup callbacks
		if (m_cancelLoadLevelButton != null)
		{
			// The level cancel stops every download, sets the cancel flag, releases both locks and
			// returns to the no-project menu straight away.
			UIEventListener listener = UIEventListener.Get(m_cancelLoadLevelButton);
			listener.onClick += delegate(GameObject go)
			{
				m_dbProductLoader.CancelAllLoads();
				m_itemInfoLoader.CancelAllLoads();
				m_cancelledLoad = true;
				ResetProgLocks("Clicked Cancel during LoadingScreen");
				m_activationScript.SwitchToNoProjectMenu(go);
			};
		}
		if (m_cancelLoadFurnitureButton != null)
		{
			UIEventListener listener = UIEventListener.Get(m_cancelLoadFurnitureButton);
			// The furniture cancel only stops downloads and sets the flag. The locks are released
			// later, when a coroutine checks ShouldStopLoading.
			listener.onClick += delegate(GameObject go)
			{
				m_dbProductLoader.CancelAllLoads();
				m_itemInfoLoader.CancelAllLoads();
				m_cancelledLoad = true;
			};
		}
		
		if (m_levelList != null)
		{
			// only use onSelectionChange to avoid double calculations
			m_levelList.onSelectionChange += OnLevelChange;
			
			m_levelListManager = m_levelList.GetComponent<PopuplistManager>();
			if (m_levelListManager == null)
			{
				LogUtil.Error("m_popuplistManager == null");
			}
		}
	
		// Both branches make the same external call; only the log text differs.
		if (Application.isWebPlayer)
		{
			LogUtil.Info("Awake(): Application.isWebPlayer == true");
			LogUtil.Info("Awake(): Calling UnityIsReady (from webplayer)");
			Application.ExternalCall("UnityIsReady");
		}
		else
		{
			LogUtil.Info("Awake(): Calling UnityIsReady (from NON-webplayer)");
			Application.ExternalCall("UnityIsReady");
		}
	}
	
	void Start()
	{
		LogUtil.Info("LoadLevel.Start()");
	}
	
	/// <summary>
	/// During the first load m_completedLoadLevelDetails is still false, so nothing is cleared. On
	/// later popup changes all built levels and cached assets are dropped, and the chosen level is
	/// rebuilt from its stored XML node. A label missing from m_levelKeys is ignored, although
	/// clearing may already have happened.
	/// </summary>
	void OnLevelChange(string levelLabel)
	{
		LogUtil.Debug("OnLevelChange(" + levelLabel + ")");
		if (m_completedLoadLevelDetails)
		{
			LogUtil.Debug("ClearPrevious Level");
			ClearPreviousLoadedLevel(true);
		}
		
		if (!string.IsNullOrEmpty(levelLabel) && m_levelKeys.ContainsKey(levelLabel))
		{
			m_activationScript.CheckConnectivity(() => 
			{
				StartCoroutine(ShowLevel(m_levelKeys[levelLabel]));			
			});
		}
	}
	
	UploadData m_uploadData;

	/// <summary>
	/// Handles debug keys, advances the loading bar and, outside the web player, runs a test load
	/// on Ctrl+P.
	/// </summary>
	void Update()
	{
		
		if (Input.GetKeyDown(KeyCode.C))
		{
			GetCamera();
		}
		if (Input.GetKeyDown(KeyCode.B))
		{
			StopAndClean();
		}
		if (Input.GetKeyDown(KeyCode.L) && Input.GetKey(KeyCode.LeftShift))
		{
			bool useUnityCameraPositon = Input.GetKey(KeyCode.RightShift);
			StartCoroutine(m_uploadData.SendInfo(true, useUnityCameraPositon));
		}
		
		// The bar target is 0.1 + 0.35 once the XML is parsed + 0.55 × the fraction of fixtures
		// and materials finished. For 30 of 40 done after parsing, that gives 0.1 + 0.35 + 0.4125
		// = 0.8625. The bar only moves upward, by at most 0.3 per second, so a full sweep takes at
		// least about 3.3 s.
		if (m_loadingCamera.enabled && m_showLoadingScreenContent)
		{
			float loadProductProgress = (m_parsedXmlDone) ? 1.0f : 0.0f;
			float loadItemProgress = 0.0f;
			
			int numFixturesAndMaterials = m_dbProductLoader.NumFixturesStartedLoading + m_dbProductLoader.NumMaterialsStartedLoading;
			if (numFixturesAndMaterials > 0)
			{
				int numFixturesAndMaterialsDone = m_dbProductLoader.NumFixturesFinishedLoading + m_dbProductLoader.NumMaterialsFinishedLoading;
				loadItemProgress = (float)numFixturesAndMaterialsDone / numFixturesAndMaterials;
			}
			
			float totalTargetProgress = 0.1f + 0.35f * loadProductProgress + 0.55f * loadItemProgress;
			if (m_progressBar.sliderValue < totalTargetProgress)
			{
				m_progressBar.sliderValue = Mathf.MoveTowards(m_progressBar.sliderValue, totalTargetProgress, 0.3f * Time.deltaTime);
			}
		}
		// Sets fixed development URLs, reads level XML from a file one folder above
		// Application.dataPath and calls Play. A missing file throws from StreamReader.
		if (!Application.isWebPlayer && Input.GetKeyDown(KeyCode.P) && Input.GetKey(KeyCode.LeftControl))
		{
			SetProfileUrl("http://dev.project.example/?service=get_profile&id=1&ts=20130613100442");	
			SetItemBaseUrl("http://dev.item.example/");
			SetUnityBaseUrl("http://dev.unity.example/");
			
			string relUrl = "Downloaded/LevelDetailsTestItemColorsAndMaterials.xml";
			using (System.IO.StreamReader sr = new System.IO.StreamReader(Application.dataPath + "/../" + relUrl))
			{
				SetLevelDetails(sr.ReadToEnd());
			}
			Play();
		}
	}
	
	/// <summary>
	/// On a cancel m_projectNode keeps its earlier value. LoadLevelDetails checks it for null right
	/// after this call and sets it to null once it is used.
	/// </summary>
	IEnumerator LoadProjectNode(string url)
	{
		LogUtil.Info("LoadProjectNode(" + url + ")");
		
		using (LoadCompressedResponse projectLoader = new LoadCompressedResponse())
		{
			projectLoader.AddCancelLoadButton(m_cancelLoadLevelButton);
			yield return StartCoroutine(projectLoader.Load(url));
			if (projectLoader.PreviousLoadCancelled)
			{
				yield break;
			}
			m_projectNode = projectLoader.GetRspNode("GET_PROJECT_INFO_RSP");
		}
		
		System.GC.Collect();
	}
	
	XMLMiniReader.XMLNode m_projectNode;
	XMLMiniReader.XMLNode m_profileNode;
	bool m_profileNodeFinishedLoading;
	/// <summary>
	/// Filled in only by LoadCeilingNode; it stays null otherwise and is passed to DbLevel either
	/// way.
	/// </summary>
	XMLMiniReader.XMLNode m_ceilingNode;
	/// <summary>
	/// Marks the profile as finished even when the load is cancelled, so ShowLevel's wait loop
	/// always ends. m_profileNode then keeps its previous value.
	/// </summary>
	IEnumerator LoadProfileNode(string url)
	{
		LogUtil.Info("LoadProfileNode(" + url + ")");
		
		m_profileNodeFinishedLoading = false;
		using (LoadCompressedResponse profileLoader = new LoadCompressedResponse())
		{
			profileLoader.AddCancelLoadButton(m_cancelLoadLevelButton);
			yield return StartCoroutine(profileLoader.Load(url));
			m_profileNodeFinishedLoading = true;
			if(profileLoader.PreviousLoadCancelled)
			{
				yield break;
			}
			m_profileNode = profileLoader.GetRspNode("GET_PROFILE_RSP");
		}
		
		System.GC.Collect();
	}

	/// <summary>
	/// The ceiling XML arrives as text inside get_ceiling_rsp and is parsed twice, the second time
	/// after unescaping. Only its CEILING node is kept. An HTML-like reply is logged, and the
	/// previous node stays.
	/// </summary>
	IEnumerator LoadCeilingNode(string url)
	{
		WWW www = new WWW(url);
		yield return www;
		
		if (!www.text.StartsWith("<!"))
		{
			LogUtil.Info(www.text);
			XMLMiniReader.XMLNode getCeilingRspNode = XMLMiniReader.XMLParser.Parse(www.text);
			string escapedXmlData = getCeilingRspNode.GetValue("get_ceiling_rsp>0>data>0>_text");
			if (!string.IsNullOrEmpty(escapedXmlData))
			{
				// The ceiling data arrives escaped inside a text node, and only &lt; and &gt; are
				// unescaped before parsing it again.
				escapedXmlData = escapedXmlData.Replace("&lt;", "<").Replace("&gt;", ">");		
				LogUtil.Info(escapedXmlData);
				m_ceilingNode = XMLMiniReader.XMLParser.Parse(escapedXmlData).GetNode("CEILING>0");
			}
		}
		else
		{
			LogUtil.Error("Error loading ceilingNode-xml from '" + url + "'. Output = '" + www.text + "'");
		}
		
		www = null;
		System.GC.Collect();
	}
	
	/// <summary>
	/// The warning flag stays set until a later LoadUrlsAndStartProject with a fresh loading screen
	/// clears it. Until then every ShouldStopLoading check ends the load.
	/// </summary>
	public void ReceivedMemoryWarning(string message = "")
	{
		LogUtil.Info("LoadLevel.ReceivedMemoryWarning()");
		m_hasReceivedMemoryWarning = true;
		RefManager.DisplayClonedErrorBox("_iosReceivedMemoryWarning", "The system is running low on memory, the project might fail to load, or have missing materials or items.", null, "low-system-memory");
		m_dbProductLoader.CancelAllLoads();
		m_itemInfoLoader.CancelAllLoads();
	}

	/// <summary>
	/// Unlike ClearLevelData, this keeps m_levelDetails, m_levelKeys, the popup entries and
	/// ActivationScript's saved states, so the list stays usable and the level can be rebuilt. The
	/// current level is deactivated before every created level is destroyed.
	/// </summary>
	void ClearPreviousLoadedLevel(bool unloadAssets)
	{
		if (unloadAssets)
		{
			m_dbProductLoader.ClearCache();
			m_itemInfoLoader.ClearCache();
			
			m_dbProductLoader.UnloadAssetBundles();
			DbScene.Utils.unloadColorMaterials();
		}
		
		if (m_currentLevel != null)
		{
			m_createdLevels[m_currentLevel].SetActive(false);
			m_currentLevel = null;
		}
		
		foreach (var level in m_createdLevels)
		{
			level.Value.Destroy();
		}
		m_createdLevels.Clear();
		System.GC.Collect();
		if (unloadAssets)
		{
			// Runs after GC.Collect so that objects released just above can be unloaded.
			Resources.UnloadUnusedAssets();
		}
		
		LogUtil.Debug("Cleared previous loaded level data (unloadAssets=" + unloadAssets + ")");
		printObjects();
	}


	/// <summary>
	/// Drops everything about the loaded project, including the camera state saved per level. The
	/// XML path passes false, which keeps the loader caches and asset bundles.
	/// </summary>
	void ClearLevelData(bool unloadAssets)
	{
		m_levelDetails.Clear();
		
		m_levelKeys.Clear();
		if (m_levelListManager != null)
		{
			m_levelListManager.ClearEntries();	
		}
		
		if (unloadAssets)
		{
			m_dbProductLoader.ClearCache();
			m_itemInfoLoader.ClearCache();
			
			m_dbProductLoader.UnloadAssetBundles();
			DbScene.Utils.unloadColorMaterials();
		}

		foreach (var level in m_createdLevels)
		{
			m_activationScript.RemoveState(level.Key);
			level.Value.Destroy();
		}
		m_createdLevels.Clear();
		m_currentLevel = null;
		System.GC.Collect();
		if (unloadAssets)
		{
			Resources.UnloadUnusedAssets();
		}
		
		LogUtil.Debug("Cleared level data (unloadAssets=" + unloadAssets + ")");
		printObjects();
	}
	
	/// <summary>
	/// Logs counts of loaded objects by type, after each clear and at the end of ShowLevel, to
	/// track memory use.
	/// </summary>
	void printObjects()
	{
		print("All " + Resources.FindObjectsOfTypeAll(typeof(Object)).Length);
		print("Textures " + Resources.FindObjectsOfTypeAll(typeof(Texture)).Length);
		print("AudioClips " + Resources.FindObjectsOfTypeAll(typeof(AudioClip)).Length);
		print("Meshes " + Resources.FindObjectsOfTypeAll(typeof(Mesh)).Length);
		print("Materials " + Resources.FindObjectsOfTypeAll(typeof(Material)).Length);
		print("GameObjects " + Resources.FindObjectsOfTypeAll(typeof(GameObject)).Length);
		print("Components " + Resources.FindObjectsOfTypeAll(typeof(Component)).Length);
	}
	
	/// <summary>
	/// Maps LEVEL_KEY to its LEVEL_DETAILS node. Dictionary.Add throws ArgumentException if two
	/// levels share a key.
	/// </summary>
	System.Collections.Generic.Dictionary<string, XMLMiniReader.XMLNode> m_levelDetails = new System.Collections.Generic.Dictionary<string, XMLMiniReader.XMLNode>();
	
	/// <summary>
	/// m_completedLoadLevelDetails becomes true only at the very end, so any early exit reads as a
	/// cancel to LoadUrlsAndStartProject.
	/// </summary>
	IEnumerator LoadLevelDetails()
	{
		LogUtil.Info("LoadLevelDetails() START [" + MemoryManager.GetMemoryUsage() + "]");
		
		m_completedLoadLevelDetails = false;
		
		if (ShouldStopLoading) yield break;

		if (!string.IsNullOrEmpty(m_levelDetailsXml))
		{
			XMLMiniReader.XMLNode rootNode = XMLMiniReader.XMLParser.Parse(m_levelDetailsXml);
			LogUtil.Debug("LoadLevelDetails(): LEVEL_DETAILS xml parsed (root node name = '" + rootNode?.GetValue("LEVEL_DETAILS>0>_name") + "')");
			if (rootNode != null)
			{
				m_parsedXmlDone = true;
				
				m_activationScript.SwitchToMode(ActivationScript.Mode.Loading_HiddenScene);
				
				// The XML path clears level data but keeps the loader caches.
				ClearLevelData(false);
				
				XMLMiniReader.XMLNode levelDetailsNode = rootNode.GetNode("LEVEL_DETAILS>0");
				
				if (levelDetailsNode == null) throw new System.InvalidOperationException("Could not extract LEVEL_DETAILS-node");

				string levelKey = levelDetailsNode.GetValue("LEVEL_KEY>0>_text");
				// An XML without LEVEL_KEY is stored under a fixed placeholder key, so the maps
				// still get an entry.
				if (string.IsNullOrEmpty(levelKey))
				{
					levelKey = "DUMMY_LEVEL_KEY";
				}
				m_levelDetails.Add(levelKey, levelDetailsNode);
				
				string levelLabel = levelDetailsNode.GetValue("NAME>0>_text");
				m_levelKeys.Add(levelLabel, levelKey);
				if (m_levelListManager != null)
				{
					m_levelListManager.AddEntry(levelLabel);
				}
				
				// Assigning the selection fires OnLevelChange, which starts ShowLevel for this
				// level.
				m_levelList.selection = levelLabel;
			}
		}
		else
		{
			LogUtil.Info("LoadLevelDetails(): Loading project XML");
			// Load project xml
			yield return StartCoroutine(LoadProjectNode(m_projectUrl));
			
			// Stops when the project request was cancelled or returned no GET_PROJECT_INFO_RSP
			// node.
			if (m_projectNode == null) yield break;
			
			m_parsedXmlDone = true;
			
			// Get project title
			ProjectInfoManager.ProjectTitle = m_projectNode.GetValue("NAME>0>_text");
	
			///////////////////////////////////
			//Disclaimer
			///////////////////////////////////
			if (m_projectNode.GetValue("SHOW_DISCLAIMER>0>_text") == "true")
			{
				XMLMiniReader.XMLNode disclaimerInfo = m_projectNode.GetNode("DISCLAIMER_INFO>0");
				if (disclaimerInfo != null)
				{
					ProjectInfoManager.DisclaimerText = disclaimerInfo.GetValue("TEXT>0>_text");
					if (disclaimerInfo.GetValue("REQUIRE_ACCEPT>0>_text") == "false")
					{
						ProjectInfoManager.DisclaimerDisplayTime = System.Convert.ToInt32(disclaimerInfo.GetValue("DISPLAY_TIME>0>_text") ?? "0");
					}
					else
					{
						ProjectInfoManager.DisclaimerDisplayTime = 0;
					}
				}
				else
				{
					ProjectInfoManager.DisclaimerText = string.Empty;
					LogUtil.Error("Missing disclaimer info");
				}
			}
			else
			{
				ProjectInfoManager.DisclaimerText = string.Empty;
			}
			
			// Registers item info with DbItemBase so DbLevel.Init can use it. ShowLevel clears it
			// again after Init on this path.
			XMLMiniReader.XMLNodeList itemInfoList = m_projectNode.GetNodeList("ITEM_LIST>0>ITEM");
			if (itemInfoList != null)
			{
				foreach (var itemNode in itemInfoList)
				{
					DbScene.DbItemBase.AddItemInfoNode(itemNode);
				}
			}
			LogUtil.Info("ITEM_LIST-xml parsed.");
			
			///////////////////////////////////
			//LEVEL_KEY
			///////////////////////////////////
			string newestLevel = m_projectNode.GetValue("NEWEST_LEVEL_KEY>0>_text");
			
			XMLMiniReader.XMLNodeList levelInfoList = m_projectNode.GetNodeList("LEVEL_INFO");
			// Clears the previous project's data and unloads its assets, after the LEVEL_INFO list
			// has been read from the new node.
			ClearLevelData(true);
			string currentLabel = null;
			foreach (var levelNode in levelInfoList ?? new XMLMiniReader.XMLNodeList())
			{
				string levelKey = levelNode.GetValue("LEVEL_DETAILS>0>LEVEL_KEY>0>_text");
				XMLMiniReader.XMLNode levelDetailsNode = levelNode.GetNode("LEVEL_DETAILS>0");
				
				string levelLabel = levelDetailsNode.GetValue("NAME>0>_text");
				// Makes repeated names unique. A second "Floor" becomes "Floor (2)" and a third
				// becomes "Floor (3)", because the counter climbs until a free label is found.
				int iteration = 1;
				while (m_levelKeys.ContainsKey(levelLabel))
				{
					levelLabel = levelDetailsNode.GetValue("NAME>0>_text") + " (" + (++iteration) + ")";
				}
				
				if (m_levelListManager != null)
				{
					m_levelListManager.AddEntry(levelLabel);
				}
				m_levelDetails.Add(levelKey, levelDetailsNode);
				m_levelKeys.Add(levelLabel, levelKey);
				
				// The first level is chosen first, and the one whose key matches NEWEST_LEVEL_KEY
				// replaces it. For keys A, B, C with newest B, the label goes A, then B, and C
				// leaves it at B.
				if (levelKey == newestLevel || currentLabel == null)
				{
					currentLabel = levelLabel;
				}
			}

			// The level of NEWEST_LEVEL_KEY, else the first one. Setting it fires OnLevelChange,
			// which starts ShowLevel; with no level at all nothing is shown and the locks go.
			m_levelList.selection = currentLabel;
			// When there are no levels, the selection is null and nothing is shown, so the locks
			// are released here.
			if (currentLabel == null)
			{
				ResetProgLocks("Project has no level");
				m_activationScript.SwitchToPreviousMenuMode();
			}
			// Drops the project tree once its data has been copied into the maps and DbItemBase.
			m_projectNode = null;
			System.GC.Collect();
			LogUtil.Info("Project node set to null [" + MemoryManager.GetMemoryUsage() + "]");
		}
	
		m_completedLoadLevelDetails = true;
	}
	

	
	/// <summary>
	/// Chooses whether a load starts with a reset loading screen and whether Update animates the
	/// bar. SetLevelDetails sets it.
	/// </summary>
	bool m_showLoadingScreenContent = true;
	/// <summary>
	/// Reuses a level that was already built, builds one from m_levelDetails in stages, or logs an
	/// unknown key. The build stages are: material list, profile wait, Init, item infos, materials,
	/// Prepare, fixtures, activation, then the other items. Each cancel check releases the locks
	/// before leaving.
	/// </summary>
	IEnumerator ShowLevel(string levelKey)
	{
		LogUtil.Info("ShowLevel(" + levelKey + ") [" + MemoryManager.GetMemoryUsage() + "]");
		if (m_levelHasStarted)
		{
			LogUtil.Warning("ShowLevel(): Level has already started loading!");
			yield break;
		}
		m_levelHasStarted = true;
		
		if (m_createdLevels.ContainsKey(levelKey) && m_createdLevels[levelKey] != null)
		{
			ShowScene(levelKey);
			m_activationScript.SwitchTo3dView();
		}
		else if (m_levelDetails.ContainsKey(levelKey) && m_levelDetails[levelKey] != null)
		{
			// Clear progress bar
			if (!m_projectHasStarted)
			{
				m_progressBar.sliderValue = 0.0f;
				m_activationScript.SwitchToMode(ActivationScript.Mode.Loading_HiddenScene);
			}
			
			yield return StartCoroutine(m_dbProductLoader.LoadStockAndItempartsMaterialList());
			
			// With these settings, item infos and materials start downloading as soon as Init
			// requests them. Fixtures and other items wait for the explicit start calls further
			// down.
			m_itemInfoLoader.LoadImmediately = true;
			m_dbProductLoader.LoadItemsImmediately = false;
			m_dbProductLoader.LoadFixturesImmediately = false;
			m_dbProductLoader.LoadMaterialsImmediately = true;
			
			// Waits one frame at a time for LoadProfileNode, which also finishes on a cancel.
			while (!m_profileNodeFinishedLoading) 
			{
				yield return null;
			}
			if (ShouldStopLoading)
			{
				ResetProgLocks("Cancelled load before creating DbLevel");
				yield break;
			}
			
			bool levelIsEmpty = false;
			LogUtil.Info("Before creating DbLevel [" + MemoryManager.GetMemoryUsage() + "]");
			// The using block disposes theLevel even when a yield break inside it ends the
			// coroutine.
			using (DbScene.DbLevel theLevel = new DbScene.DbLevel(m_wholeScene.transform, m_wallHeight, m_profileNode, m_ceilingNode))
			{
				theLevel.Init(m_levelDetails[levelKey]);
				// On the project path the item infos registered by LoadLevelDetails are released
				// once Init has read them. Directly supplied XML never registered any.
				if (string.IsNullOrEmpty(m_levelDetailsXml))
				{
					DbScene.DbItemBase.ClearItemInfos();
				}
				System.GC.Collect();
				
				LogUtil.Info("Finished parsing level details (DbLevel.Init())");
				
				if (ShouldStopLoading)
				{
					ResetProgLocks("Cancelled load before loading missing item infos");
					yield break;
				}
				if (!m_itemInfoLoader.LoadImmediately)
				{
					m_itemInfoLoader.StartLoadingPostponedItems();
				}
				yield return StartCoroutine(m_itemInfoLoader.WaitUntilAllLoaded());
				LogUtil.Info("Finished loading ItemInfos.");
				
				if (ShouldStopLoading)
				{
					ResetProgLocks("Cancelled load before loading materials");
					yield break;
				}
				if (!m_dbProductLoader.LoadMaterialsImmediately)
				{
					m_dbProductLoader.StartLoadingPostponedMaterials();
				}
				yield return StartCoroutine(m_dbProductLoader.WaitUntilMaterialsLoaded());
				LogUtil.Info("Finished loading all standard MATERIAL asset bundles (floor, wall, ceiling).");
				
				if (ShouldStopLoading)
				{
					ResetProgLocks("Cancelled load before DbLevel.Prepare");
					yield break;
				}
				
				LogUtil.Info("Starting to PREPARE level (DbLevel.Prepare())");
				theLevel.Prepare();
				LogUtil.Info("Finished PREPARE-ing level (DbLevel.Prepare())");
				
				// Fixture downloads start here only when neither fixtures nor items were set to
				// load immediately.
				if (!m_dbProductLoader.LoadFixturesImmediately && !m_dbProductLoader.LoadItemsImmediately)
				{
					LogUtil.Info("Starting to load item FIXTURE asset bundles.");
					m_dbProductLoader.StartLoadingPostponedFixtures();
				}
				
				yield return StartCoroutine(m_dbProductLoader.WaitUntilFixturesLoaded());
				LogUtil.Info("Finished loading all item FIXTURE asset bundles.");
				
				if (ShouldStopLoading)
				{
					ResetProgLocks("Cancelled load before finalizing DbLevel");
					yield break;
				}
				
				// Only levels loaded from a project may move the camera; directly supplied XML
				// leaves it in place.
				if (string.IsNullOrEmpty(m_levelDetailsXml))
				{
					theLevel.MoveCameraIfNecessary();
				}
				
				m_createdLevels.Add(levelKey, theLevel.GetCreatedLevel());
				// A level counts as empty when it has no points and no items. The warning is shown
				// only after the items have loaded.
				levelIsEmpty = theLevel.NumPoints == 0 && theLevel.NumItems == 0;
			}
			
			LogUtil.Info("After 'using DbLevel' [" + MemoryManager.GetMemoryUsage() + "]");
			
			System.GC.Collect();
			// Lets finalizers run before the memory reading, so the log shows what the disposal
			// actually freed.
			System.GC.WaitForPendingFinalizers();
			
			LogUtil.Info("GC finished [" + MemoryManager.GetMemoryUsage() + "]");
			
			if (ShouldStopLoading)
			{
				ResetProgLocks("Cancelling load before ShowScene");
				yield break;
			}
			
			// The level becomes visible but stays non-interactive while the remaining item bundles
			// download.
			ShowScene(levelKey);
			m_activationScript.SwitchToMode(ActivationScript.Mode.Loading_NonInteractive);
			
			if (!m_dbProductLoader.LoadItemsImmediately) 
			{
				LogUtil.Info("Starting to load non-fixture ITEM asset bundles.");
				m_dbProductLoader.StartLoadingPostponedItems();
			}
			
			yield return StartCoroutine(m_dbProductLoader.WaitUntilItemsLoaded());
			LogUtil.Info("Finished loading all ITEM asset bundles, including STOCK/ITEMPART MATERIAL asset bundles. [" + MemoryManager.GetMemoryUsage() + "]");
			
			
			
			LogUtil.Info(m_dbProductLoader.GetLoadedBundlesReport());
			LogUtil.Info(m_itemInfoLoader.GetLoadedInfosReport());
			
			if (levelIsEmpty)
			{
				var errorBox = RefManager.DisplayClonedErrorBox("_ShowLevelErrorBox", Localization.instance.Get("ErrorNoGeometryNorItems"));
				while (errorBox != null && errorBox.gameObject.activeSelf)
				{
					yield return null;
				}
			}
			
			// The mode set through SetMode wins, then ActivationScript's last interactive mode,
			// then m_default3dMode. Resetting it to None afterwards means the next level falls
			// back to the last mode used.
			if (m_start3dMode == ActivationScript.Mode.None)
			{
				m_start3dMode = m_activationScript.LastUsedInteractive3dMode;
			}
			if (m_start3dMode == ActivationScript.Mode.None)
			{
				m_start3dMode = m_default3dMode;
			}
		 	
			m_activationScript.SwitchToMode(m_start3dMode);
			LogUtil.Info("ShowLevel - mode(" + m_start3dMode + "), " + m_activationScript.LastUsedInteractive3dMode + ", " + m_default3dMode);
			m_start3dMode = ActivationScript.Mode.None;
		}
		else
		{
			LogUtil.Info("Did not find level with LEVEL_KEY == " + levelKey);
		}
		
		// Reached after a successful build, after reusing a level, and when the key is unknown, so
		// the locks are released in every case that gets this far.
		ResetProgLocks("Completed ShowLevel successfully");
		SetPlaying();

		printObjects();
	}
	
	/// <summary>
	/// Only this method clears both re-entry flags, so every path that gives up a load must call
	/// it.
	/// </summary>
	void ResetProgLocks(string reason)
	{
		LogUtil.Debug("Reset progress locks (Reason: " + reason + ")");
		m_projectHasStarted = false;
		m_levelHasStarted = false;
	}

	string TransStr(Transform t)
	{
		// Formats a transform as name[S:scale,P:position,EA:euler angles] in local space.
		return t.name + "[S:" + t.localScale + ",P:" + t.localPosition + ",EA:" + t.localEulerAngles + "]";
	}
	
	/// <summary>
	/// Scales the image to fit the screen without enlarging it. A 2048×1024 texture on a 1024×768
	/// screen gets the factors 0.5 and 0.75, takes the smaller, and ends up 1024×512. A texture
	/// smaller than the screen clamps both factors to 1 and keeps its size.
	/// </summary>
	IEnumerator ApplyLoadImage(string url)
	{
		WWW www = new WWW(url);
		yield return www;
		if (www.error == null)
		{
			int screenHeight = Screen.height;
			int screenWidth = Screen.width;
			
			if (screenWidth > 0 && screenHeight > 0)
			{
				Vector2 screenSize = new Vector2(screenWidth, screenHeight);
				float texWidthScale = Mathf.Clamp01(screenSize.x / www.texture.width);
				float texHeightScale = Mathf.Clamp01(screenSize.y / www.texture.height);
			
				m_loadingImage.cachedTransform.localScale = new Vector3(www.texture.width, www.texture.height) * Mathf.Min(texWidthScale, texHeightScale);
				
				LogUtil.Info("ApplyLoadImage(): texture size = (" + www.texture.width + ", " + www.texture.height + "), new image size = " + m_loadingImage.cachedTransform.localScale.ToString());
				
				m_loadingImage.mainTexture = www.texture;
			}
		}
		else
		{
			LogUtil.Error("ApplyLoadImage(): www.error == '" + www.error + "' , url == " + url);
		}
	}
	
	GameObject m_wholeScene;
	/// <summary>
	/// Replaces the scene root, which Destroy removes at the end of the frame, with a new one. It
	/// adds five square planes 1000 meters on a side: one rotated 270° about X and four rotated 0,
	/// 90, 180 and 270° about Y. AdjustInvisibleBarriers positions them around each level that is
	/// shown.
	/// </summary>
	void CreateWholesceneObject()
	{
		if (m_wholeScene != null) Destroy(m_wholeScene); 
		m_wholeScene = new GameObject("_WholeScene");

		float size = DbScene.DbBase.OneMeter * 1000;
		float halfSize = size / 2.0f;
		
		List<Vector2> squarePoints = new List<Vector2> 
		{
			new Vector2(-halfSize, -halfSize),	// 0123 is ccw
			new Vector2(halfSize, -halfSize),
			new Vector2(halfSize, halfSize),
			new Vector2(-halfSize, halfSize) // top
		};
		
		m_negYBarrier = new DbScene.TessPlane(squarePoints, "barrier", "invisibleFloor", new Vector3(270, 0.0f, 0.0f), Vector3.zero, null, Vector2.zero, null, true, false).CreateMeshAndAdd(m_wholeScene.transform, true);
		m_negXBarrier = new DbScene.TessPlane(squarePoints, "barrier", "invisibleWest", new Vector3(0, 90.0f, 0.0f), Vector3.zero, null, Vector2.zero, null, true, false).CreateMeshAndAdd(m_wholeScene.transform, true);
		m_posXBarrier = new DbScene.TessPlane(squarePoints, "barrier", "invisibleEast", new Vector3(0, 270.0f, 0.0f), Vector3.zero, null, Vector2.zero, null, true, false).CreateMeshAndAdd(m_wholeScene.transform, true);
		m_negZBarrier = new DbScene.TessPlane(squarePoints, "barrier", "invisibleSouth", new Vector3(0, 0.0f, 0.0f), Vector3.zero, null, Vector2.zero, null, true, false).CreateMeshAndAdd(m_wholeScene.transform, true);
		m_posZBarrier = new DbScene.TessPlane(squarePoints, "barrier", "invisibleNorth", new Vector3(0, 180.0f, 0.0f), Vector3.zero, null, Vector2.zero, null, true, false).CreateMeshAndAdd(m_wholeScene.transform, true);
	}
 	
	[SerializeField]
	UnityEngine.Camera m_loadingCamera = null;
	Transform m_negYBarrier;
	Transform m_negXBarrier;
	Transform m_posXBarrier;
	Transform m_negZBarrier;
	Transform m_posZBarrier;
	
	/// <summary>
	/// Moves the four upright planes out to 10000 × ScaleFactor beyond the level bounds on X and Z,
	/// and puts the lower plane at the bounds' min.y with no margin. For bounds from (0,0,0) to
	/// (10,3,8) with margin m, the planes sit at x = −m and 10+m, at z = −m and 8+m, and at y = 0.
	/// </summary>
	void AdjustInvisibleBarriers(Bounds b)
	{
		float maxDist = 10000 * DbScene.DbBase.ScaleFactor;
		Vector3 min = b.min - new Vector3(maxDist, 0, maxDist);
		Vector3 max = b.max + new Vector3(maxDist, 0, maxDist);
		
		
		if (m_negYBarrier != null)
		{
			m_negYBarrier.localPosition = new Vector3(0, min.y, 0);
		}
		else
		{
			LogUtil.Error("m_negYBarrier == null");
		}
		
		if (m_negXBarrier != null)
		{
			m_negXBarrier.localPosition = new Vector3(min.x, 0, 0);
		}
		else
		{
			LogUtil.Error("m_negXBarrier == null");
		}
		
		if (m_posXBarrier != null)
		{
			m_posXBarrier.localPosition = new Vector3(max.x, 0, 0);
		}
		else
		{
			LogUtil.Error("m_posXBarrier == null");
		}
		
		if (m_negZBarrier != null)
		{
			m_negZBarrier.localPosition = new Vector3(0, 0, min.z);
		}
		else
		{
			LogUtil.Error("m_negZBarrier == null");
		}
		
		if (m_posZBarrier != null)
		{
			m_posZBarrier.localPosition = new Vector3(0, 0, max.z);
		}
		else
		{
			LogUtil.Error("m_posZBarrier == null");
		}
	}
	
	/// <summary>
	/// Built levels keyed by LEVEL_KEY. At most one is active, the one named by m_currentLevel.
	/// </summary>
	System.Collections.Generic.Dictionary<string, DbScene.CreatedLevel> m_createdLevels = new System.Collections.Generic.Dictionary<string, DbScene.CreatedLevel>();
	string m_currentLevel = null;
	/// <summary>
	/// Does nothing if the level is already current or has not been built. Otherwise it saves
	/// ActivationScript's state, deactivates the old level and restores or creates the camera state
	/// for the new key. It then moves the barriers and activates the level.
	/// </summary>
	void ShowScene(string levelKey)
	{
		LogUtil.Info("ShowScene(levelKey = " + levelKey + ")");
		if (levelKey != m_currentLevel && m_createdLevels.ContainsKey(levelKey) && m_createdLevels[levelKey] != null)
		{
			DbScene.CreatedLevel createdLevel = m_createdLevels[levelKey];
			
			Bounds bb = createdLevel.TheBounds;
			if (bb.size.sqrMagnitude == 0)
			{
				LogUtil.Error("Bounding box for level '" + levelKey + "' has zero size");
				// A zero-size box is replaced by a unit cube so that the camera distance below is
				// not zero.
				bb = new Bounds(Vector3.zero, Vector3.one);
			}
			
			m_activationScript.SaveState();
			
			if (m_currentLevel != null)
			{
				m_createdLevels[m_currentLevel].SetActive(false);
			}
			
			// LoadState fails on a first visit, so the camera is started at the bounds center at
			// the half-diagonal distance. Extents of (3, 4, 0) give 5, and the unit-cube fallback
			// gives about 0.866.
			if (!m_activationScript.LoadState(levelKey))
			{
				Vector3 extents = bb.extents;
				float distance = Mathf.Sqrt(extents.x * extents.x + extents.y * extents.y + extents.z * extents.z); //is never 0
				m_activationScript.InitializeState(levelKey, bb.center, distance, createdLevel.PersonPosition, createdLevel.CameraRotation);
			}
			
			AdjustInvisibleBarriers(bb);
			
			createdLevel.SetActive(true);
			
			m_currentLevel = levelKey;
		}
	}
}
