/*
 * Drives the app's top-level screen state from one MonoBehaviour. SwitchToMode is the path that
 * turns cameras, menu panels, walk and fly controllers, lights and device-specific overlays on or
 * off for a chosen Mode. It also records the previous mode, menu and 3D mode so that back and 3D
 * buttons can return to them. Awake wires overlay controls into the controllers and sizes the UI;
 * Start enters the no-project menu and, once the network is reachable, runs the compatibility
 * check and an automatic sign-in. Per-project viewpoints are kept as keyed StateType snapshots
 * that InitializeState creates, Adjust3dMode refreshes and LoadState restores.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class ActivationScript : MonoBehaviour
{
#region Constants and structs

	/// <summary>
	/// Every screen the app can be in. SwitchToMode groups these through the Is...Mode helpers
	/// below, so a value that no helper and no direct comparison accepts leaves every camera and
	/// controller switched off.
	/// </summary>
	public enum Mode
	{
		None,
		Menu_NotSignedIn,
		Menu_NoProject,
		Menu_ActiveProject3dView,
		Menu_ActiveProjectMediaView,
		Menu_Flash,
		Menu_BecomeVip,
		FirstPerson,
		Male,
		Female,
		Fly,
		MediaView,
		Loading_HiddenScene,
		Loading_NonInteractive,
		Menu_Flash_About,
	}

	/// <summary>
	/// Chosen once in Awake from UrlManager.IsMobile(): mobile gets the iPhone overlays and
	/// everything else gets the iPad overlays.
	/// </summary>
	private enum ScreenType
	{
		iPadScreen,
		iPhoneScreen,
	}

	/// <summary>
	/// Snapshot of one project's viewpoints, filled by GetCurrentState and written back by
	/// LoadState. The first-person fields hold transform and camera values, the male and female
	/// fields a position plus a flat move direction, and the fly fields the orbit centre and
	/// radius.
	/// </summary>
	public class StateType
	{
		public Vector3 firstPosition;
		public Vector3 firstEulerAngles;
		public float firstPitch;
		public float firstFieldOfView;
		public Vector3 malePosition;
		public Vector3 maleDirection;
		public Vector3 femalePosition;
		public Vector3 femaleDirection;
		public Vector3 flyOrigin;
		public float flyRadius;
	}

	/// <summary>
	/// Virtual width in UI units that the menus are laid out for;
	/// UpdateResolutionDependentVariables derives the UI root height from it.
	/// </summary>
	public static readonly int HardcodedMenuWidth = 640;

	public delegate void OnCompleted(bool success);

	public delegate void OnModeChanged( Mode oldMode, Mode newMode );
	/// <summary>
	/// Raised at the end of SwitchToMode, after all objects have been switched; it is not raised
	/// when a switch is skipped or deferred to the disclaimer.
	/// </summary>
	public OnModeChanged onModeChanged;

	public delegate void OnResolutionChange();
	/// <summary>
	/// Raised after NguiScreenWidth and NguiScreenHeight have been recomputed, from Awake and from
	/// LateUpdate on a resize.
	/// </summary>
	public OnResolutionChange onResolutionChange;

	/// <summary>
	/// Maps language codes to display names. SetLanguage compares these names with Localization
	/// asset names, and GetLanguageCode looks up by value in reverse.
	/// </summary>
	public static readonly Dictionary<string, string> LanguageNames =
		new Dictionary<string, string>
	{
		{ "en", "English" },
		{ "no", "Norsk"   },
		{ "sv", "Svenska" },
		{ "da", "Dansk"   },
		{ "de", "Deutsch" },
	};
#endregion

#region Unity game objects

	[SerializeField] private GameObject m_3dRoot;
	[SerializeField] private GameObject m_2dRoot;
	[SerializeField] private Camera m_loadingCamera;
	[SerializeField] private Camera m_menuCamera;
	[SerializeField] private Camera m_mediaViewCamera;
	[SerializeField] private Camera m_overlayCamera;

	/// <summary>
	/// SetMenus hides every direct child of this parent before showing the panel for the requested
	/// menu mode.
	/// </summary>
	[SerializeField] private GameObject m_menuPanelsParent;
	[SerializeField] private GameObject m_menuNoProject;
	[SerializeField] private GameObject m_menuActiveProject3dView;
	[SerializeField] private GameObject m_menuActiveProjectMediaView;
	[SerializeField] private GameObject m_menuFlash;
	[SerializeField] private GameObject m_menuFlashAbout;
	[SerializeField] private GameObject m_menuBecomeVip;
	[SerializeField] private GameObject m_menuNotSignedIn;

	/// <summary>
	/// Back button of the VIP menu; SetMenus points it from the VIP panel to whichever panel was
	/// showing before.
	/// </summary>
	[SerializeField] private ButtonTransition m_becomeVipBackTransition;

	/// <summary>
	/// Only the pair matching m_screenType is ever shown. Awake also hands that pair's nav and zoom
	/// controls to the walk and fly controllers.
	/// </summary>
	[SerializeField] private Overlay3dControls m_overlayIpad3dControls;
	[SerializeField] private Overlay3dControls m_overlayIphone3dControls;
	[SerializeField] private GameObject m_overlayIpadMediaView;
	[SerializeField] private GameObject m_overlayIphoneMediaView;
	[SerializeField] private GameObject m_overlayLoadingFurniture;
	[SerializeField] private IncompBox m_overlayIncompBox;
	[SerializeField] private GameObject m_overlaySigningInMessage;
	[SerializeField] private DisclaimerView m_overlayDisclaimer;

	/// <summary>
	/// In any 3D mode exactly one of these four controllers is active, matching the camera that
	/// SwitchToMode makes the main camera.
	/// </summary>
	[SerializeField] private GameObject m_firstPersonController;
	[SerializeField] private GameObject m_maleController;
	[SerializeField] private GameObject m_femaleController;
	[SerializeField] private GameObject m_flyController;
	/// <summary>
	/// Fetched from m_flyController in Awake; it toggles auto play and holds the fly orbit origin
	/// and radius.
	/// </summary>
	private FlyLook m_flyLook;
	[SerializeField] private Camera m_thirdPersonCamera;
	[SerializeField] private Camera m_firstPersonCamera;
	[SerializeField] private Camera m_flyCamera;

	[SerializeField] private Light m_ceilingLight;
	[SerializeField] private Light m_directionalLight;

	[SerializeField] private GameObject m_loadObject;
	/// <summary>
	/// Fetched from m_loadObject in Awake; LoadProject passes launch strings to it.
	/// </summary>
	private LoadLevel m_loadLevel;

	[SerializeField] private Localization m_localization;

	[SerializeField] private GameObject m_prefabEditorObject;

	#endregion

	private AudioListenerUpdater m_audioListenerUpdater;
	/// <summary>
	/// Key of the StateType entry that SaveState writes to. InitializeState and LoadState set it,
	/// RemoveState clears it, and LaunchHomeDesigner sends it to the page.
	/// </summary>
	private string m_currentKey;

	/// <summary>
	/// Last mode that SwitchToMode completed. It starts as None, so the first real switch is never
	/// skipped.
	/// </summary>
	private Mode m_previousMode;
	/// <summary>
	/// Last person or fly mode entered, set in Adjust3dMode. Until one is entered it stays None,
	/// which SwitchToMode ignores, so SwitchTo3dView does nothing.
	/// </summary>
	private Mode m_previousInteractive3dMode;
	/// <summary>
	/// Last of FirstPerson, Male or Female entered; UpdatePersonMode copies the viewpoint from its
	/// controller.
	/// </summary>
	private Mode m_previousPersonMode;
	/// <summary>
	/// Menu mode recorded by SetMenus and used by SwitchToPreviousMenuMode.
	/// </summary>
	private Mode m_previousMenuMode;

	private ScreenType m_screenType;
	/// <summary>
	/// Static so that other classes can read them through the properties below; both stay zero
	/// until UpdateResolutionDependentVariables runs.
	/// </summary>
	private static int m_nguiScreenHeight;
	private static int m_nguiScreenWidth;
	/// <summary>
	/// Initialised from the screen size when the class is first used; LateUpdate compares against
	/// them to detect resizes.
	/// </summary>
	private static int m_oldScreenWidth = Screen.width;
	private static int m_oldScreenHeight = Screen.height;

	/// <summary>
	/// One snapshot per state key; InitializeState refuses to add a key twice.
	/// </summary>
	private Dictionary<string, StateType> m_internalState = new Dictionary<string, StateType>();

	//used to stop multiple error boxes from showing about connectivity
	private bool m_connectivityErrorBoxShowing = false;
	//the callback for when the device has connectivity, used in case the connectivity check is inited before we have connectivity
	private Action m_callWhenConnected;

	/// <summary>
	/// Set at the end of Start so that OnApplicationPause does nothing before startup has queued
	/// its own checks.
	/// </summary>
	private bool startDone;

	/// <summary>
	/// Compared with the stored version in CleanupBundleCache and sent with the compatibility
	/// request.
	/// </summary>
	public static string Version {
		get { return Application.version; }
	}

	#region Properties and getters

	private bool IsThirdPersonMode( Mode mode )
	{
		return mode == Mode.Male || mode == Mode.Female;
	}

	private bool IsPersonMode( Mode mode )
	{
		return mode == Mode.FirstPerson || IsThirdPersonMode( mode );
	}

	/// <summary>
	/// Loading_NonInteractive counts as fly mode, so the loading fly-through uses the fly camera,
	/// controller and lighting. It is not interactive, though, so no 3D control overlay is shown.
	/// </summary>
	private bool IsFlyMode( Mode mode )
	{
		return mode == Mode.Fly || mode == Mode.Loading_NonInteractive;
	}

	private bool Is3dMode( Mode mode )
	{
		return IsPersonMode( mode ) || IsFlyMode( mode );
	}

	private bool IsInteractive3dMode( Mode mode )
	{
		return IsPersonMode( mode ) || mode == Mode.Fly;
	}

	/// <summary>
	/// These modes get the menu camera; None, MediaView and both loading modes do not.
	/// </summary>
	private bool IsMenuMode( Mode mode )
	{
		return mode == Mode.Menu_NoProject || mode == Mode.Menu_ActiveProject3dView
			|| mode == Mode.Menu_ActiveProjectMediaView || mode == Mode.Menu_Flash || mode == Mode.Menu_Flash_About
			|| mode == Mode.Menu_NotSignedIn || mode == Mode.Menu_BecomeVip;
	}

	/// <summary>
	/// Returns null for every mode that is neither a person mode nor a fly mode. SwitchToMode sets
	/// the result as the UI fall-through object, which receives input that hits no widget.
	/// </summary>
	private GameObject GetWalkController( Mode mode )
	{
		if( mode == Mode.FirstPerson )
		{
			return m_firstPersonController;
		}
		if( mode == Mode.Male )
		{
			return m_maleController;
		}
		if( mode == Mode.Female )
		{
			return m_femaleController;
		}
		if( IsFlyMode( mode ) )
		{
			return m_flyController;
		}
		return null;
	}

	/// <summary>
	/// Logs a warning and returns zero when read before Awake has computed it.
	/// </summary>
	public static int NguiScreenWidth {
		get {
			if( m_nguiScreenWidth == 0 ) {
				LogUtil.Warning( "NguiScreenWidth used before it is initialized" );
			}
			return m_nguiScreenWidth;
		}
	}

	public static int NguiScreenHeight {
		get {
			if( m_nguiScreenHeight == 0 ) {
				LogUtil.Warning( "NguiScreenHeight used before it is initialized" );
			}
			return m_nguiScreenHeight;
		}
	}

	/// <summary>
	/// Reports false when there is no directional light; turning shadows on always selects soft
	/// shadows.
	/// </summary>
	public bool ShowShadows {
		get { return (m_directionalLight != null) ? m_directionalLight.shadows != LightShadows.None : false; }
		set { m_directionalLight.shadows = value ? LightShadows.Soft : LightShadows.None; }
	}

	public void SetShowShadows( bool enabled )
	{
		ShowShadows = enabled;
	}

	/// <summary>
	/// A code such as "de" maps to "Deutsch", which is applied only if a Localization language
	/// asset has exactly that name. An unknown code logs an error. A known code with no matching
	/// asset changes nothing and logs nothing.
	/// </summary>
	public void SetLanguage( string languageCode )
	{
		if( LanguageNames.ContainsKey( languageCode ) ) {

			string newLanguage = LanguageNames[ languageCode ];

			if( m_localization.currentLanguage == newLanguage ) {
				LogUtil.Info("Language already set to " + newLanguage);
				return;
			}

			foreach( TextAsset ta in m_localization.languages )
			{
				if( newLanguage == ta.name )
				{
					LogUtil.Info("Change language to '" + newLanguage + "'");
					m_localization.currentLanguage = newLanguage;
					break;
				}
			}
		}
		else {
			LogUtil.Error("Invalid language code '" + languageCode + "'");
		}
	}

	/// <summary>
	/// Does nothing until InitializeState or LoadState has set a key; the key goes to the
	/// OpenPlanner function of the hosting page.
	/// </summary>
	public void LaunchHomeDesigner()
	{
		if( !String.IsNullOrEmpty( m_currentKey ) )
		{
			Application.ExternalCall( "OpenPlanner", m_currentKey ) ;
		}
	}

	public Mode LastUsedInteractive3dMode { get { return m_previousInteractive3dMode; } }
	/// <summary>
	/// Builds a launch string with an empty pid and the current UrlManager.Environment as env, and
	/// loads it like any other project.
	/// </summary>
	public void LoadDemoProject()
	{
		string launchUrl = "pid=&env=" + UrlManager.Environment;
		LoadProject( launchUrl );
	}

	public void showAbout()
	{
	}

	/// <summary>
	/// LoadLevel first parses the project details from the launch string and then starts loading
	/// with an empty argument. It relies on m_loadLevel having been found in Awake.
	/// </summary>
	public void LoadProject( string launchUrl )
	{
		print("LoadProject:"+launchUrl);
		m_loadLevel.SetProjectDetailsFromLaunchUrl( launchUrl );
		m_loadLevel.Play( string.Empty );
	}

	#endregion

#region Direct mode switching method calls

	/// <summary>
	/// The GameObject parameter lets UI button callbacks call these methods directly, and it is
	/// ignored. If no interactive 3D mode has been entered yet, the target is None and nothing
	/// happens.
	/// </summary>
	public void SwitchTo3dView( GameObject go = null )
	{
		SwitchToMode( m_previousInteractive3dMode );
	}

	public void SwitchToMediaView( GameObject go )
	{
		SwitchToMode( Mode.MediaView );
	}

	public void SwitchToNoProjectMenu( GameObject go )
	{
		SwitchToMode( Mode.Menu_NoProject );
	}

	public void SwitchTo3dMenu( GameObject go )
	{
		SwitchToMode( Mode.Menu_ActiveProject3dView );
	}

	public void SwitchToMediaMenu( GameObject go )
	{
		SwitchToMode( Mode.Menu_ActiveProjectMediaView );
	}

	public void SwitchToPreviousMenuMode( GameObject go = null )
	{
		SwitchToMode( m_previousMenuMode );
	}

	public void SwitchToFirstPerson( GameObject go )
	{
		SwitchToMode( Mode.FirstPerson );
	}

	public void SwitchToMale( GameObject go )
	{
		SwitchToMode( Mode.Male );
	}

	public void SwitchToFemale( GameObject go )
	{
		SwitchToMode( Mode.Female );
	}

	/// <summary>
	/// Auto play is set here as well, because a request for Fly while already in Fly returns early
	/// and never reaches Adjust3dMode.
	/// </summary>
	public void SwitchToFly( GameObject go )
	{
		m_flyLook.AutoPlay = true;
		SwitchToMode( Mode.Fly );
	}

#endregion

	public void SwitchToBecomeVip( GameObject go = null )
	{
		SwitchToMode( Mode.Menu_BecomeVip );
	}

	/// <summary>
	/// A None target, or a repeat of the current mode without force, returns at once.
	/// </summary>
	public void SwitchToMode(Mode mode, bool force = false)
	{
		LogUtil.Debug( "SwitchToMode(): mode=" + mode + ", previous=" + m_previousMode + ", force=" + force );
		if( mode == Mode.None ) {
			return;
		}
		if( mode == m_previousMode && !force ) {
			return;
		}

		// Leaving the loading fly-through for an interactive mode while disclaimer text exists
		// shows the disclaimer instead and hides the loading overlay. The requested switch is
		// retried from the disclaimer's hide event, and m_previousMode stays
		// Loading_NonInteractive until then.
		if( IsInteractive3dMode( mode ) && m_previousMode == Mode.Loading_NonInteractive && !String.IsNullOrEmpty( ProjectInfoManager.DisclaimerText ) )
		{
			m_overlayDisclaimer.onDisclaimerHide += delegate
			{
				SwitchToMode( mode );
			};
			m_overlayLoadingFurniture.SetActive( false );
			m_overlayDisclaimer.gameObject.SetActive( true );
			return;
		}

		// Main cameras go through SetMainCameraState, and at most one of these conditions, or the
		// menu condition in SetMenus, holds for a mode. That camera therefore alone gets the
		// MainCamera tag and the audio listener.
		SetMainCameraState( m_loadingCamera, mode == Mode.Loading_HiddenScene );
		SetMenus( mode );

		// The media view camera is only activated, so it never becomes the camera the audio
		// listener updater follows.
		m_mediaViewCamera.gameObject.SetActive( mode == Mode.MediaView );

		SetMainCameraState( m_thirdPersonCamera, IsThirdPersonMode( mode ) );
		SetMainCameraState( m_firstPersonCamera, mode == Mode.FirstPerson );
		SetMainCameraState( m_flyCamera, IsFlyMode( mode ) );

		m_firstPersonController.SetActive( mode == Mode.FirstPerson );
		m_maleController.SetActive( mode == Mode.Male );
		m_femaleController.SetActive( mode == Mode.Female );
		m_flyController.SetActive( IsFlyMode( mode ) );

		// Cleared to null in menu, media and hidden-loading modes.
		UICamera.fallThrough = GetWalkController( mode );

		// The ceiling light exists only in first person. The directional light stays on in every
		// 3D mode, including the loading fly-through, and Adjust3dMode then tunes it.
		m_ceilingLight.gameObject.SetActive( mode == Mode.FirstPerson );
		m_directionalLight.gameObject.SetActive( Is3dMode( mode ) );

		// Runs after the controllers are activated because it copies viewpoints between them and
		// snapshots their transforms through SaveState.
		Adjust3dMode( mode );

		m_overlayLoadingFurniture.SetActive( mode == Mode.Loading_NonInteractive );

		// Touch controls appear only in interactive 3D modes and media overlays only in MediaView,
		// each on the set for the current screen type.
		m_overlayIpad3dControls.gameObject.SetActive( m_screenType == ScreenType.iPadScreen && IsInteractive3dMode( mode ) );
		m_overlayIpadMediaView.SetActive( m_screenType == ScreenType.iPadScreen && mode == Mode.MediaView );
		m_overlayIphone3dControls.gameObject.SetActive( m_screenType == ScreenType.iPhoneScreen && IsInteractive3dMode( mode ) );
		m_overlayIphoneMediaView.SetActive( m_screenType == ScreenType.iPhoneScreen && mode == Mode.MediaView );

		// m_previousMode changes only after listeners return, so a SwitchToMode call made inside a
		// listener is still compared against the old mode.
		if( onModeChanged != null ) {
			onModeChanged( m_previousMode, mode );
		}

		m_previousMode = mode;
	}

	/// <summary>
	/// Queues the callback and, whenever the device reports any reachability, runs everything
	/// queued. While offline it shows one no-internet box, whose button re-runs the check without
	/// adding a callback.
	/// </summary>
	public void CheckConnectivity( Action callWhenConnected ){
		if( callWhenConnected != null ) {
			m_callWhenConnected += callWhenConnected;
		}
		if( Application.internetReachability == NetworkReachability.NotReachable ) {
			if( !m_connectivityErrorBoxShowing ) {
				Localization l = Localization.instance;
				ErrorBox clonedErrorBox = RefManager.DisplayClonedErrorBox( "_NoNetErrorBox",
						l.Get( "ErrorMsgNoInternet" ),
						l.Get( "ErrorTitleNoInternet" ), null );
				// The flag is set only when a box was actually created, so a failed display lets
				// the next call try again.
				if( clonedErrorBox != null ) {
					m_connectivityErrorBoxShowing = true;
					clonedErrorBox.AddOnButtonClickDelegate( delegate(GameObject go) {
						m_connectivityErrorBoxShowing = false;
						CheckConnectivity( null );
					});
				}
			}
		}
		else if( m_callWhenConnected != null ) {
			// The queue is emptied before the callbacks run, so each one fires once even if it
			// calls CheckConnectivity again.
			Action callbacks = m_callWhenConnected;
			m_callWhenConnected = null;
			callbacks();
		}
	}

#region Unity method overrides
	void Awake()
	{
		Application.stackTraceLogType = StackTraceLogType.ScriptOnly;

		LogUtil.Info( "ActivationScript.Awake()" );
		LogUtil.Info( "SystemInfo.deviceModel == '" + SystemInfo.deviceModel + "'" );
		LogUtil.Info( "SystemInfo.systemMemorySize == " + SystemInfo.systemMemorySize );
		LogUtil.Info( "SystemInfo.graphicsMemorySize == " + SystemInfo.graphicsMemorySize );

		// The default branch cannot be reached with the two screen types, but it keeps
		// overlayControls definitely assigned.
		m_screenType = UrlManager.IsMobile() ? ScreenType.iPhoneScreen : ScreenType.iPadScreen;
		Overlay3dControls overlayControls;
		switch( m_screenType ) {
			case ScreenType.iPadScreen:
				overlayControls = m_overlayIpad3dControls;
				break;

			case ScreenType.iPhoneScreen:
				overlayControls = m_overlayIphone3dControls;
				break;

			default:
				overlayControls = null;
				break;
		}
		// Each controller gets the nav controls for its NavWheel and the zoom controls for its
		// NavSlider; controllers lacking those components are skipped.
		if( overlayControls != null ) {
			foreach( GameObject controller in new GameObject[] {
				m_firstPersonController, m_maleController, m_femaleController, m_flyController } )
			{
				if( controller != null ) {
					NavWheel navWheel = controller.GetComponent<NavWheel>();
					if( navWheel != null ) {
						navWheel.SetNavControls( overlayControls.NavControls );
					}
					NavSlider zoomSlider = controller.GetComponent<NavSlider>();
					if( zoomSlider != null ) {
						zoomSlider.SetZoomControls( overlayControls.ZoomControls );
					}
				}
			}
		}

		m_flyLook = m_flyController.GetComponent<FlyLook>();
		if( m_flyLook == null ) {
			LogUtil.Error( "Could not get component 'Fly Look' from 'Fly Controller'" );
		}

		m_loadLevel = m_loadObject.GetComponent<LoadLevel>();
		if( m_loadLevel == null ) {
			LogUtil.Error( "m_loadLevel == null" );
		}

		// Reuses any AudioListener in the scene, or else creates one on a new object. An
		// AudioListenerUpdater is then added, and SetMainCameraState later sets which camera it
		// follows.
		AudioListener al = FindObjectOfType( typeof( AudioListener ) ) as AudioListener;
		if(al == null) {
			al = new GameObject( "_AudioListener" ).AddComponent<AudioListener>();
		}
		m_audioListenerUpdater = al.gameObject.AddComponent<AudioListenerUpdater>();
		if( m_audioListenerUpdater == null ) {
			LogUtil.Error( "m_audioListenerUpdater == null" );
		}

		// A panel that is inactive in the scene is logged as an error. All panels are then hidden,
		// so SetMenus starts with none showing.
		foreach( Transform t in m_menuPanelsParent.transform ) {
			if( !t.gameObject.activeInHierarchy ) {
				LogUtil.Error( "The menu panel '" + t.gameObject.name + "' was not active at start." );
			}
			t.gameObject.SetActive( false );
		}

		m_overlayCamera.gameObject.SetActive( true );

		// Runs here so that NguiScreenWidth and NguiScreenHeight are set before Start methods in
		// the scene read them.
		UpdateResolutionDependentVariables();
	}

	void Start()
	{
		LogUtil.Info( "ActivationScript.Start()" );
		// Forces entry to the no-project menu, which selects the menu camera and panel before
		// anything else runs.
		SwitchToMode( Mode.Menu_NoProject, true );

		// Temporary fix for android, camera disabled at start
		m_firstPersonCamera.enabled = true;
		// Enabling the components does not show inactive camera objects; SwitchToMode has already
		// chosen which of those are active.
		m_thirdPersonCamera.enabled = true;
		m_flyCamera.enabled = true;
		m_loadingCamera.enabled = true;
		m_menuCamera.enabled = true;
		m_overlayCamera.enabled = true;
		m_mediaViewCamera.enabled = true;

		UrlManager.Environment = UrlManager.GetSavedEnvironment();
		LogUtil.Debug("started with env:"+UrlManager.Environment);

		// When online, this callback and the one below run immediately. When offline, both are
		// queued behind the single error box.
		CheckConnectivity( delegate{
			StartCoroutine( CheckCompatibility() );
		});

		// The web player reads an existing sign-in from the browser page, while other platforms
		// use AttemptSignIn with stored credentials.
		CheckConnectivity( Application.isWebPlayer ? (Action)delegate{ StartCoroutine( AttemptSignInWebgl( null ) ); } : AttemptSignIn );
		startDone = true;

	}

	/// <summary>
	/// The aspect is capped at 1 before dividing. Portrait screens therefore get a UI width of
	/// HardcodedMenuWidth and landscape screens a UI height of it. At 1536x2048 the aspect is 0.75,
	/// giving height 853 and width 640. At 2048x1536 the aspect 1.333 is capped to 1, giving height
	/// 640 and width 853.
	/// </summary>
	private void UpdateResolutionDependentVariables()
	{
		UIRoot uiRoot = m_2dRoot.transform.root.GetComponent<UIRoot>();
		if( uiRoot == null ) {
			// Thrown from Awake and, after a resize, from LateUpdate when the root object has no
			// UIRoot component.
			throw new InvalidOperationException( "Could not find UIRoot" );
		}

		LogUtil.Info( "Screen size = " + Screen.width + " x " + Screen.height );
		float aspect = (float)Screen.width / (float)Screen.height;
		float limitedAspect = Mathf.Min( aspect, 1.0f );
		int height = Mathf.RoundToInt( HardcodedMenuWidth / limitedAspect );
		uiRoot.manualHeight = height;
		LogUtil.Debug( "screenAspect = " + aspect );
		LogUtil.Info( "uiRoot.manualHeight = " + uiRoot.manualHeight );

		m_nguiScreenHeight = uiRoot.manualHeight;
		m_nguiScreenWidth = Mathf.RoundToInt( m_nguiScreenHeight * aspect );
		LogUtil.Debug( "m_nguiScreen(w x h) = " + m_nguiScreenWidth + " x " + m_nguiScreenHeight );

		if( onResolutionChange != null ) {
			onResolutionChange();
		}
	}

	/// <summary>
	/// Runs the browser sign-in and forwards only the success flag to onCompleted. Start passes
	/// null, so the result and any error are only logged.
	/// </summary>
	private IEnumerator AttemptSignInWebgl( OnCompleted onCompleted )
	{
		yield return StartCoroutine( SignInManager.Instance.GetSignInFromBrowser(15.0f,
					delegate( bool state ) { LogUtil.Debug("Setting signinstate=" + state); }
					,
					delegate( bool success, bool hasError, string errorMessage ) {
				LogUtil.Debug( "Sign in completed, success == " + success + ", hasError = " + hasError + ", errorMessage = " + errorMessage );
					
				if( onCompleted != null ) {
					onCompleted( success );
				}
			},
			delegate( string errorMsg, string errorCode )
			{
				LogUtil.Debug( "ErrorMsg = " + errorMsg + ", errorCode = " + errorCode );
			} ) );
	}

	/// <summary>
	/// Stored email and password are tried first. Only if either is empty are the four fb values
	/// tried, and all four must be non-empty. With neither set, no sign-in is started.
	/// </summary>
	private void AttemptSignIn()
	{
		//Try to load the email address and a password token.
		string email = SaveInputOnSignIn.GetPlayerPref( SaveInputOnSignIn.PlayerPrefsEnum.UserEmail );
		string password = SaveInputOnSignIn.GetPlayerPref( SaveInputOnSignIn.PlayerPrefsEnum.UserPassword );

        string fbId = PlayerPrefs.GetString("facebookId");
        string fbToken = PlayerPrefs.GetString("facebookToken");
        string fbName = PlayerPrefs.GetString("facebookUsername");
        string fbEmail = PlayerPrefs.GetString("facebookEmail");

		LogUtil.Debug( "Function::AttemptSignIn email = " + email );
		LogUtil.Debug( "Function::AttemptSignIn password set = " + !String.IsNullOrEmpty( password ) );
        LogUtil.Debug( "Function::AttemptSignIn fbId = " + fbId );
        LogUtil.Debug( "Function::AttemptSignIn facebookUsername = " + fbName );
        LogUtil.Debug( "Function::AttemptSignIn facebookEmail = " + fbEmail );

		if( !String.IsNullOrEmpty( email ) && !String.IsNullOrEmpty( password ) )
		{
			// Looked up before the coroutine starts, so the state callback can hide the menu
			// buttons while the signing-in message shows and bring them back when it hides.
			UITable tableOfMenuButtons = m_menuNoProject.GetComponentInChildren<UITable>();
			
			StartCoroutine( SignInManager.Instance.SignIn( email, password, 15.0f,
				delegate(bool state)
				{
					m_overlaySigningInMessage.SetActive( state );
					if( tableOfMenuButtons != null ) {
						tableOfMenuButtons.gameObject.SetActive( !state );
					}
				},
				delegate( bool success, bool hasError, string errorMessage ) {
					LogUtil.Debug("Sign in completed, success == " + success + ", hasError = " + hasError + ", errorMessage = " + errorMessage);
				},
				delegate( string errorMsg, string errorCode )
				{
					LogUtil.Debug( "ErrorMsg = " + errorMsg + ", errorCode = " + errorCode );
				}
			));
		}else if(!String.IsNullOrEmpty(fbId) && !String.IsNullOrEmpty(fbName) && !String.IsNullOrEmpty(fbEmail) && !String.IsNullOrEmpty(fbToken)) {
            StartCoroutine(SignInManager.Instance.LoginFacebookVp(15.0f,fbName,fbEmail,fbId,fbToken));
        }
	}
	static private SignInManager.OnCompleted m_signInCompleted;

	static private SignInManager.OnFailure m_signInFailure;

	/// <summary>
	/// The first frame after a rotation or window resize recomputes the UI size and raises
	/// onResolutionChange; other frames do nothing.
	/// </summary>
	void LateUpdate()
	{
		bool screenResized = m_oldScreenWidth != Screen.width || m_oldScreenHeight != Screen.height;
		if( screenResized ) {
			m_oldScreenWidth = Screen.width;
			m_oldScreenHeight = Screen.height;
			UpdateResolutionDependentVariables();
		}
	}
#endregion

	/// <summary>
	/// Turning a camera on activates its object, enables the component, tags it MainCamera so that
	/// Camera.main finds it, and makes the audio listener follow it. Turning it off only
	/// deactivates the object.
	/// </summary>
	private void SetMainCameraState( Camera camera, bool state )
	{
		if( state ) {
			camera.gameObject.SetActive( true );
			camera.enabled = true;
			camera.tag = "MainCamera";
			m_audioListenerUpdater.FollowCamera = camera;
		}
		else {
			camera.gameObject.SetActive( false );
		}
	}

	/// <summary>
	/// Outside menu modes only the menu camera is switched off, and the panels are left as they
	/// are.
	/// </summary>
	private void SetMenus( Mode mode )
	{
		bool isMenuMode = IsMenuMode( mode );

		SetMainCameraState( m_menuCamera, isMenuMode );

		if( isMenuMode ) {
			// Check if one was automatically activated, this happens when going into VIP mode where that menu should be previously active
			// but may not be the same as the one specified to the function
			GameObject previousActive = null;
			// Remembers which panel was showing before all are hidden, so the VIP back transition
			// can return to it. With none showing it falls back to the no-project panel.
			foreach( Transform panel in m_menuPanelsParent.transform ) {
				if( panel.gameObject.activeSelf ) {
					if( previousActive != null ) {
						LogUtil.Warning( "More than one menu was previously active, pressing BACK from VIP might give you the wrong menu" );
					}
					previousActive = panel.gameObject;
				}
				panel.gameObject.SetActive( false );
			}
			if( previousActive == null ) {
				previousActive = m_menuNoProject;
			}

			switch( mode ) {
				case Mode.Menu_NoProject:
					m_menuNoProject.SetActive( true );
					break;

				case Mode.Menu_ActiveProject3dView:
					m_menuActiveProject3dView.SetActive( true );
					break;

				case Mode.Menu_ActiveProjectMediaView:
					m_menuActiveProjectMediaView.SetActive( true );
					break;

				case Mode.Menu_Flash:
					m_menuFlash.SetActive( true );
					break;

				case Mode.Menu_Flash_About:
					m_menuFlashAbout.SetActive( true );
					break;

				case Mode.Menu_NotSignedIn:
					m_menuNotSignedIn.SetActive( true );
					break;

				case Mode.Menu_BecomeVip:
					m_menuBecomeVip.SetActive( true );
					m_becomeVipBackTransition.enabled = true;
					m_becomeVipBackTransition.From = m_menuBecomeVip;
					m_becomeVipBackTransition.To = previousActive;
					// Opening VIP while VIP was already showing would make its back button lead to
					// itself. Instead the button targets the no-project panel, and that menu is
					// recorded.
					if( previousActive == m_menuBecomeVip ) {
						// Previous menu was VIP menu, make that previous menu
						m_becomeVipBackTransition.To = m_menuNoProject;
						mode = Mode.Menu_NoProject;
					}
					m_becomeVipBackTransition.Transition = ButtonTransition.TransitionType.SlideRight;					
					break;
			}

			// Stores the menu just shown, or Menu_NoProject when the VIP case above redirected it.
			m_previousMenuMode = mode;
		}
	}

	/// <summary>
	/// Copies the viewpoint from the last person controller into the new one. Entering first person
	/// copies position and rotation. Entering male or female copies position and turns the yaw into
	/// a flat direction; for example, a yaw of 90 degrees gives (1, 0, 0). Nothing happens for
	/// non-person modes, for a repeat, or when no person mode was used before.
	/// </summary>
	private void UpdatePersonMode( Mode personMode )
	{
		if( !IsPersonMode( personMode ) ) {
			return;
		}
		if( m_previousPersonMode == personMode ) {
			return;
		}

		GameObject previousController = GetWalkController( m_previousPersonMode );
		GameObject controller = GetWalkController( personMode );
		if( previousController != null ) {
			// Set same position
			if( personMode == Mode.FirstPerson ) {
				controller.transform.localPosition = previousController.transform.localPosition;
				controller.transform.localEulerAngles = previousController.transform.localEulerAngles;
			}
			else {
				controller.transform.localPosition = previousController.transform.localPosition;
				// Change into direction into from orientation
				float lastYaw = previousController.transform.localEulerAngles.y * Mathf.Deg2Rad;
				Vector3 dir = new Vector3( Mathf.Sin( lastYaw ), 0.0f, Mathf.Cos( lastYaw ) );
				controller.GetComponent<ThirdPersonControllerMod>().SetMoveDirection( dir );
			}
		}
	}

	/// <summary>
	/// Returns at once for non-3D modes. Person modes get a shadow distance of 20 and inherit the
	/// previous viewpoint. Every 3D mode then gets its ambient and directional light settings
	/// before the viewpoints are saved under m_currentKey.
	/// </summary>
	private void Adjust3dMode( Mode new3dMode )
	{
		if( !Is3dMode( new3dMode ) ) {
			return;
		}

		if( IsPersonMode( new3dMode ) ) {
			QualitySettings.shadowDistance = 20.0f;
			UpdatePersonMode( new3dMode );
			// Updated after UpdatePersonMode, which reads the old value to find the controller to
			// copy from.
			m_previousPersonMode = new3dMode;
		}

		// Ambient light
		float ambDim = IsFlyMode( new3dMode ) ? 0.8235294f : (200.0f/255.0f);
		RenderSettings.ambientLight = new Color( ambDim, ambDim, ambDim );

		// Local directional light
		m_directionalLight.type = LightType.Directional;
		if( new3dMode == Mode.FirstPerson ) {
			m_directionalLight.intensity = 0.15f;
			m_directionalLight.shadowStrength = 0.4f;
		}
		else if( IsFlyMode( new3dMode ) ) {
			m_directionalLight.intensity = 0.12f;
			m_directionalLight.shadowStrength = 0.5f;

			// The loading fly-through runs with auto play off and the interactive fly mode with it
			// on.
			if( new3dMode == Mode.Fly ) {
				m_flyLook.AutoPlay = true;
			}
			else if( new3dMode == Mode.Loading_NonInteractive ) {
				m_flyLook.AutoPlay = false;
			}
		}
		else if( IsThirdPersonMode( new3dMode ) ) {
			m_directionalLight.intensity = 0.14f;
			m_directionalLight.shadowStrength = 0.3f;
		}
		m_directionalLight.shadowBias = 0.01f;
		m_directionalLight.shadowSoftness = 1.5f;
		m_directionalLight.shadowSoftnessFade = 2.0f;

		if( IsInteractive3dMode( new3dMode ) ) {
			// SwitchTo3dView and LastUsedInteractive3dMode return this value.
			m_previousInteractive3dMode = new3dMode;
		}

		SaveState();
	}

	public StateType GetCurrentState( bool updatePersonModes )
	{
		// m_previousPersonMode is not changed by these calls, so each one copies from the same
		// controller. With Male current, first person and female receive the male viewpoint, and
		// the Male call returns as a repeat.
		if( updatePersonModes )
		{
			UpdatePersonMode( Mode.FirstPerson );
			UpdatePersonMode( Mode.Female );
			UpdatePersonMode( Mode.Male );
		}

		// Requires each person controller to carry its FPSInputControllerMod or
		// ThirdPersonControllerMod component.
		StateType state = new StateType();
		state.firstPosition = m_firstPersonController.transform.localPosition;
		state.firstEulerAngles = m_firstPersonController.transform.localEulerAngles;
		state.firstPitch = m_firstPersonController.GetComponent<FPSInputControllerMod>().Pitch;
		state.firstFieldOfView = m_firstPersonController.GetComponent<FPSInputControllerMod>().FieldOfView;
		state.malePosition = m_maleController.transform.localPosition;
		state.maleDirection = m_maleController.GetComponent<ThirdPersonControllerMod>().GetMoveDirection();
		state.femalePosition = m_femaleController.transform.localPosition;
		state.femaleDirection = m_femaleController.GetComponent<ThirdPersonControllerMod>().GetMoveDirection();
		state.flyOrigin = m_flyLook.Origin;
		state.flyRadius = m_flyLook.ObjectRadius;

		return state;
	}

	/// <summary>
	/// Works only once per key. It points FlyLook at the bounding-box centre and radius, and it
	/// places all three person controllers at personPos facing personRot degrees about Y. For 180
	/// the yaw is pi and the move direction is about (0, 0, -1). The key then becomes current and
	/// the setup is saved into it.
	/// </summary>
	public bool InitializeState( string stateKey, Vector3 bbCenter, float flyRadius, Vector3 personPos, short personRot )
	{
		if( m_internalState.ContainsKey( stateKey ) ) {
			return false; // cannot init same state several times
		}
 
		m_internalState.Add( stateKey, new StateType() );
		m_flyLook.Origin = bbCenter;
		m_flyLook.ObjectRadius = flyRadius;
		m_flyLook.TurnOnLightsAndCamera();
		m_flyLook.SetInitialValues();

		Vector3 euler = new Vector3( 0.0f, personRot, 0.0f );
		float yaw = personRot * Mathf.Deg2Rad;
		// SetStart receives the yaw in radians, while the transform gets degrees.
		Vector3 rot = new Vector3( 0.0f, yaw, 0.0f );
		Vector3 dir = new Vector3( Mathf.Sin( yaw ), 0.0f, Mathf.Cos( yaw ) );

		m_firstPersonController.transform.localPosition = personPos;
		m_firstPersonController.transform.localEulerAngles = euler;
		m_firstPersonController.GetComponent<FPSInputControllerMod>().SetStart( personPos, rot, Vector3.one );

		m_femaleController.transform.localPosition = personPos;
		m_femaleController.GetComponent<ThirdPersonControllerMod>().SetMoveDirection( dir );
		m_femaleController.GetComponent<ThirdPersonControllerMod>().SetStart( personPos, rot, Vector3.one );

		m_maleController.transform.localPosition = personPos;
		m_maleController.GetComponent<ThirdPersonControllerMod>().SetMoveDirection( dir );
		m_maleController.GetComponent<ThirdPersonControllerMod>().SetStart( personPos, rot, Vector3.one );

		m_currentKey = stateKey;
		SaveState();

		return true;
	}

	public bool SaveState()
	{
		if( m_currentKey == null || !m_internalState.ContainsKey( m_currentKey ) ) {
			return false;
		}

		// Replaces the whole entry with a snapshot taken without syncing the person controllers,
		// then forces a garbage collection.
		m_internalState[ m_currentKey ] = GetCurrentState( false );

		GC.Collect();
		return true;
	}

	/// <summary>
	/// Restores every viewpoint stored under the key and makes that key current, without switching
	/// mode.
	/// </summary>
	public bool LoadState( string stateKey )
	{
		if( m_internalState.ContainsKey( stateKey ) ) {
			m_firstPersonController.transform.localPosition = m_internalState[ stateKey ].firstPosition;
			m_firstPersonController.transform.localEulerAngles = m_internalState[ stateKey ].firstEulerAngles;
			m_firstPersonController.GetComponent<FPSInputControllerMod>().Pitch = m_internalState[ stateKey ].firstPitch;
			m_firstPersonController.GetComponent<FPSInputControllerMod>().FieldOfView = m_internalState[ stateKey ].firstFieldOfView;
			m_maleController.transform.localPosition = m_internalState[ stateKey ].malePosition;
			m_maleController.GetComponent<ThirdPersonControllerMod>().SetMoveDirection( m_internalState[ stateKey ].maleDirection );
			m_femaleController.transform.localPosition = m_internalState[ stateKey ].femalePosition;
			m_femaleController.GetComponent<ThirdPersonControllerMod>().SetMoveDirection( m_internalState[ stateKey ].femaleDirection );
			m_flyLook.Origin = m_internalState[ stateKey ].flyOrigin;
			m_flyLook.ObjectRadius = m_internalState[ stateKey ].flyRadius;
			m_currentKey = stateKey;
			return true;
		}
		return false; // very primitive error system, but we only care about it during development
	}

	public void RemoveState( string stateKey )
	{
		if( m_internalState.Remove( stateKey ) ) {
			// Clearing the current key stops LaunchHomeDesigner from sending a removed key and
			// makes SaveState return false.
			if( stateKey == m_currentKey ) {
				m_currentKey = null;
			}
		}
	}

	/// <summary>
	/// An unlisted current language logs an error and yields an empty string, which
	/// CheckCompatibility passes on in the request.
	/// </summary>
	public string GetLanguageCode()
	{
		foreach( KeyValuePair<string, string> kvp in LanguageNames ) {
			if( kvp.Value == Localization.instance.currentLanguage ) {
				return kvp.Key;
			}
		}
		LogUtil.Error( "Could not find language code for '" + Localization.instance.currentLanguage + "'" );
		return string.Empty;
	}
	/// <summary>
	/// Empties the bundle cache and stores Application.version when no version is stored or the
	/// stored one differs. A first run therefore clears and stores the version, and a later run
	/// with the same version clears nothing.
	/// </summary>
	private void CleanupBundleCache()
	{
		string storedVersion = PlayerPrefs.GetString( "storedVersion" );

		if( !String.IsNullOrEmpty( storedVersion ) ) {
			LogUtil.Debug( "Found a stored version on this device - " + storedVersion );
		}

		if( !String.IsNullOrEmpty( storedVersion ) && !Version.Equals( storedVersion ) ) {
			LogUtil.Debug( "Current version: " + Version + " New Version: " + storedVersion  );
			LogUtil.Debug( " Clear bundle cache " );
			Caching.CleanCache();
			PlayerPrefs.SetString( "storedVersion", Version );
			PlayerPrefs.Save();
			LogUtil.Debug( "Stored new version to playerPrefs" );
		}
		else if( !String.IsNullOrEmpty( storedVersion ) ) {
			LogUtil.Debug( "Version " + Version + " and storedVersion " + storedVersion + " are the same, do nothing" );
		}

		if( String.IsNullOrEmpty( storedVersion ) ) {
			LogUtil.Debug( "No stored version found, store it" );

			LogUtil.Debug( " Clear bundle cache " );
			Caching.CleanCache();
			PlayerPrefs.SetString( "storedVersion", Version );
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// Shows the text in the incompatibility box with false as the second argument, as for statuses
	/// other than "limited".
	/// </summary>
	public void showMessage(string message)
	{
		m_overlayIncompBox.DisplayBox(message, false);
	}

	/// <summary>
	/// Runs after connectivity is confirmed, at start and on each resume. Any status other than
	/// "full" shows the server message, with true as the second argument only for "limited". A
	/// cancelled load or a missing response node shows nothing.
	/// </summary>
	private IEnumerator CheckCompatibility ()
	{
		CleanupBundleCache();

		string url = UrlManager.GetCompatibilityUrl( GetLanguageCode(), Version );
		LogUtil.Info( "CheckCompatibility(" + url + ")" );

		XMLMiniReader.XMLNode rspNode = null;
		// The loader is disposed when the block ends, including when the coroutine stops at the
		// cancelled check.
		using( LoadCompressedResponse compLoader = new LoadCompressedResponse() ) {
			yield return StartCoroutine( compLoader.Load( url, null ) );
			if( compLoader.PreviousLoadCancelled ) {
				yield break;
			}
			rspNode = compLoader.GetRspNode( "GET_COMPATIBILITY_RSP" );
		}
		if( rspNode != null ) {
			string compStatus = rspNode.GetValue( "COMPATIBILITY>0>_text" );
			if( compStatus != "full" ) {
				m_overlayIncompBox.DisplayBox(
					rspNode.GetValue( "MESSAGE>0>_text" ),
					compStatus == "limited" );
			}
			rspNode = null;
			GC.Collect();
		}
	}

	/// <summary>
	/// Only resuming triggers work, and only after Start has finished; connectivity and
	/// compatibility are checked again, but sign-in is not.
	/// </summary>
	private void OnApplicationPause(bool pause) {
		if(!startDone){
			return;
		}
		if(!pause) {
			LogUtil.Info("Application is waking up, checking connectivity and compatibility");
			
			CheckConnectivity( delegate{
				StartCoroutine( CheckCompatibility() );
			});
		}
	}
} // class
