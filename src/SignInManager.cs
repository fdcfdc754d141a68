/*
 * Keeps the current user's sign-in state in one MonoBehaviour that callers reach through Instance,
 * which finds an existing one in the scene or creates a persistent one. Three coroutines sign in:
 * by email and password, by a browser session query, and with Facebook profile data. Each sends a
 * request, parses the XML reply, copies token, email, username, license and 3D-view flag into
 * fields, and resets them on failure. Facebook login is a callback chain: SignInWithFacebook asks
 * for permissions, FacebookAuthCallback requests profile fields from the Graph API, and
 * FacebookGraphCompleteHandler checks them and starts LoginFacebookVp. Results reach callers
 * through per-call delegates and the shared onSignInStateChange event, which receives IsSignedIn
 * after each sign-in coroutine and each FacebookSignout.
 */
using System;
using System.Collections;

using DbScene;
using UnityEngine;

using Facebook.Unity;
using System.Collections.Generic;

using XMLMiniReader;

/// <summary>
/// Sealed MonoBehaviour; a copy created by Instance survives scene loads through DontDestroyOnLoad,
/// while one found in the scene is used as it is.
/// </summary>
public sealed class SignInManager : MonoBehaviour
{
	[SerializeField] private Localization m_localization;

	/// <summary>
	/// Filled in by the first read of Instance and read by HasInstance; Awake does not set it.
	/// </summary>
	private static SignInManager m_instance = null;

	/// <summary>
	/// Server token from the last successful sign-in; IsSignedIn needs it non-empty, and SignIn and
	/// LoginFacebookVp send it back as the token field when present.
	/// </summary>
	private string m_signInToken = null;

	private string m_email = null;
	private string m_username = null;
	private string m_licenseCode = null;
	private string m_licenseName = null;
	private bool m_always3dView = false;

	/// <summary>
	/// Set by SignInWithFacebook and cleared in the auth callbacks; FacebookAuthCallback makes the
	/// Graph call only while it is true, so a login result not started here goes no further.
	/// </summary>
	private bool m_isSigningInWithFacebook = false;
	private bool m_facebookInit = false;

	/// <summary>
	/// Set only from SIGNED_IN in GetSignInFromBrowser; it makes IsSignedIn true even when no token
	/// came back.
	/// </summary>
	private bool m_signedInWebGL = false;

	/// <summary>
	/// success is true only when every check passed; hasError and errorMessage are set only for a
	/// server ERROR node, and errorMessage is then a localization key.
	/// </summary>
	public delegate void OnCompleted(bool success, bool hasError, string errorMessage);
	/// <summary>
	/// Called in SignIn just before the failure exception for timeout, transport and parse
	/// problems; either argument may be null.
	/// </summary>
	public delegate void OnFailure(string errorMsg, string errorCode);
	public delegate void OnSignInStateChange(bool isSignedIn);
	public OnSignInStateChange onSignInStateChange;

    /// <summary>
    /// Lets any failed check jump to the catch block that logs, after which the reset and callbacks
    /// still run; other exception types are not caught here.
    /// </summary>
    private class SignInException : System.Exception
    {
        public SignInException(string message) : base(message)
        {
        }
    }

	public static SignInManager Instance
	{
		get
		{
			if (m_instance == null)
			{
				m_instance = FindObjectOfType(typeof(SignInManager)) as SignInManager;
				if (m_instance == null)
				{
					GameObject go = new GameObject("_SignInManager");
					DontDestroyOnLoad(go);
					m_instance = go.AddComponent<SignInManager>();
				}
			}

			return m_instance;
		}
	}


	/// <summary>
	/// If the SDK is not initialized, FB.Init runs and activation waits for FacebookInitCallback;
	/// otherwise the app is activated at once. Sign-in fields are then cleared without touching the
	/// saved environment.
	/// </summary>
	void Awake()
	{
		LogUtil.Debug("SignInManager.Awake()");
		if (!FB.IsInitialized)
		{
			LogUtil.Debug("Facebook SDK Awake - init with change3");
			// call FB.Init function with callback, this initiates the facebook SDK
			FB.Init(FacebookInitCallback);
		}
		else
		{
			FB.ActivateApp();
			LogUtil.Debug("Facebook SDK Awake - activate");
		}

		ResetValues(false);
    }

	private void FacebookInitCallback ()
	{
		// Is is initialized
		if (FB.IsInitialized) {
			// activates the facebook SDK
			FB.ActivateApp ();
			LogUtil.Debug("Facebook SDK Initcallback - activate");
		} else {
			LogUtil.Debug ("Failed to Initialize the Facebook SDK");
		}
	}

	/// <summary>
	/// Whether a live SignInManager exists, so a destroyed listener can let go of it without
	/// creating one.
	/// </summary>
	public static bool HasInstance
	{
		get { return m_instance != null; }
	}

	/// <summary>
	/// For example, a browser reply with SIGNED_IN true but no TOKEN still counts as signed in
	/// through m_signedInWebGL.
	/// </summary>
	public bool IsSignedIn
	{
		get { return !string.IsNullOrEmpty(m_signInToken) || m_signedInWebGL; }
	}

	public string SignInToken
	{
		get { return m_signInToken; }
	}
	
	public string Email
	{
		get { return m_email; }
	}
	
	public string Username
	{
		get { return m_username; }
	}

	public string LicenseName
	{
		get { return m_licenseName; }
	}

	public string LicenseCode
	{
		get { return m_licenseCode; }
	}

	public bool Always3dView
	{
		get { return m_always3dView; }
	}

	/// <summary>
	/// Posts app code, version, device, credentials and any current token; isSigningIn gets true
	/// before the request and false after it. Checks run in order: timeout, transport error, empty
	/// or non-XML text, unparsable XML, server ERROR, missing LOGIN_RSP. Must be run through
	/// StartCoroutine.
	/// </summary>
	public IEnumerator SignIn(string email, string password, float timeout, Action<bool> isSigningIn, OnCompleted onCompleted, OnFailure onFailure)
	{
		WWWForm form = new WWWForm();
		form.AddField("ac", UrlManager.appCode());
		form.AddField("av", ActivationScript.Version);
		form.AddField("device", UrlManager.deviceType());
		form.AddField("email", email);
		form.AddField("password", password);
		if (!string.IsNullOrEmpty(m_signInToken))
		{
			form.AddField("token", m_signInToken);
		}

		string url = UrlManager.GetSignInUrl();

		if (isSigningIn != null)
		{
			isSigningIn(true);
		}

		LoadCompressedResponse rsp = new LoadCompressedResponse();
		// The timeout is started but not awaited, so it runs alongside Load; its outcome is read
		// from PreviousLoadCancelled after Load returns.
		StartCoroutine(rsp.StartTimeout(timeout));
		yield return StartCoroutine(rsp.Load(url, form));

		if (isSigningIn != null)
		{
			isSigningIn(false);
		}

		bool success = false;
		bool loginHasError = false;
		string loginErrorMessage = null;
		try
		{
			if (rsp.PreviousLoadCancelled)
			{
				if (onFailure != null) onFailure("Sign-in timed out", null);
                throw new SignInException("Sign-in timed out");
			}
			if (rsp.Error != null)
			{
				if (onFailure != null) onFailure(null, null);
                throw new SignInException("rsp.error = '" + rsp.Error + "'");
			}
			// A reply beginning with "<!" is rejected as a markup page rather than the expected
			// XML, with code serverresponse.
			if (string.IsNullOrEmpty(rsp.Text) || rsp.Text.StartsWith("<!"))
			{
				if (onFailure != null) onFailure(null, "serverresponse");
                throw new SignInException("rsp.text = '" + rsp.Text + "'");
			}

			XMLNode rsprootnode = XMLParser.Parse(rsp.Text);
			if (rsprootnode == null)
			{
				if (onFailure != null) onFailure(null, "failparse");
                throw new SignInException("Could not parse rsp.text: " + rsp.Text);
			}

			// Check for errors.
			XMLNode errorNode = rsprootnode.GetNode("ERROR>0");
			if (errorNode != null)
			{
				string code = errorNode.GetValue("CODE>0>_text");
				string message = errorNode.GetValue("MESSAGE>0>_text");

				// Code "17017" selects the ErrorLoginCooldown key; any other code selects
				// ErrorLoginFailed.
				if (code == "17017") {
					loginErrorMessage = "ErrorLoginCooldown";
				} else {
					loginErrorMessage = "ErrorLoginFailed";
				}

				loginHasError = true;

                // loginHasError is set before throwing, so onCompleted still reports the key while
                // success stays false; server errors never call onFailure.
                throw new SignInException("Sign-in returned error " + code + ": " + message);
			}

			string rootNodeName = "LOGIN_RSP";
			XMLNode rootnode = rsprootnode.GetNode(rootNodeName + ">0");
			if (rootnode == null)
			{
                throw new SignInException("Could not find root tag " + rootNodeName);
			}

			// Fields are written only after every check passed.
			m_signInToken = rootnode.GetValue("TOKEN>0>_text");
			m_email       = rootnode.GetValue("EMAIL>0>_text");
			m_username    = rootnode.GetValue("USERNAME>0>_text");
			m_licenseCode = rootnode.GetValue("LICENSE_CODE>0>_text");
			m_licenseName = rootnode.GetValue("LICENSE_NAME>0>_text");
			m_always3dView = Utils.ToBool(rootnode.GetValue("ALWAYS_3D_VIEW>0>_text"));

			success = true;

		}
        catch (SignInException e)
		{
			LogUtil.Error("SignInManager::SignIn(): " + e.Message);
		}

		// Any failure, including a timeout, also drops a token held from before, so a failed retry
		// leaves the user signed out.
		if (!success)
		{
			ResetValues(false);
		}

		if (onCompleted != null)
		{
			onCompleted(success, loginHasError, loginErrorMessage);
		}
		if (onSignInStateChange != null)
		{
			onSignInStateChange(IsSignedIn);
		}
	}

	/// <summary>
	/// Fetches the browser sign-in URL with a plain GET and no timeout, and passes the text
	/// straight to the parser. Only a null parse, an ERROR node or a missing USER node count as
	/// failure. Success means the reply was read, not that the user is signed in: SIGNED_IN false
	/// gives success true with IsSignedIn false.
	/// </summary>
	public IEnumerator GetSignInFromBrowser(float timeout, Action<bool> isSigningIn, OnCompleted onCompleted, OnFailure onFailure)
	{
		LogUtil.Debug("Starting GetSignInFromBrowser");
		string url = UrlManager.GetSignInBrowserUrl();

		if (isSigningIn != null)
		{
			isSigningIn(true);
		}

		WWW www = new WWW(url);

		yield return www;

		if (isSigningIn != null)
		{
			isSigningIn(false);
		}

		bool success = false;
		bool loginHasError = false;
		string loginErrorMessage = null;
		try
		{
			XMLNode rsprootnode = XMLParser.Parse(www.text);
			LogUtil.Debug("Starting GetSignInFromBrowser, result:" + rsprootnode);
			
			if (rsprootnode == null)
			{
				if (onFailure != null) onFailure(null, "failparse");
                throw new SignInException("Could not parse www.text: " + www.text);
			}
			
			// Check for errors.
			XMLNode errorNode = rsprootnode.GetNode("ERROR>0");
			if (errorNode != null)
			{
				string code = errorNode.GetValue("CODE>0>_text");
				string message = errorNode.GetValue("MESSAGE>0>_text");

				if (code == "17017") {
					loginErrorMessage = "ErrorLoginCooldown";
				} else {
					loginErrorMessage = "ErrorLoginFailed";
				}

				loginHasError = true;

                throw new SignInException("Sign-in returned error " + code + ": " + message);
			}
			
			string rootNodeName = "USER";
			XMLNode rootnode = rsprootnode.GetNode(rootNodeName + ">0");
			if (rootnode == null)
			{
                throw new SignInException("Could not find root tag " + rootNodeName);
			}
			
			m_always3dView = Utils.ToBool(rootnode.GetValue("ALWAYS_3D_VIEW>0>_text"));
			m_signedInWebGL = Utils.ToBool(rootnode.GetValue("SIGNED_IN>0>_text"));
			if(m_signedInWebGL) {
				// The token is read only when SIGNED_IN is true; otherwise it stays as it was
				// before this call.
				m_signInToken = rootnode.GetValue("TOKEN>0>_text");
			}
		
			LogUtil.Debug("Signin status SIGNED_IN :"+m_signedInWebGL+", always3dView : "+m_always3dView);
			success = true;
			
		}
		catch (SignInException e)
		{
			LogUtil.Error("SignInManager::SignIn(): " + e.Message);
		}
		// Disposed after the text was used in the try block and before the callbacks run.
		www.Dispose();
		
		if (!success)
		{
			ResetValues(false);
		}
		
		if (onCompleted != null)
		{
			onCompleted(success, loginHasError, loginErrorMessage);
		}
		if (onSignInStateChange != null)
		{
			onSignInStateChange(IsSignedIn);
		}
	}
	
	/// <summary>
	/// Deletes the four Facebook keys that LoginFacebookVp stores, saves PlayerPrefs, logs out of
	/// an active Facebook session, clears the sign-in fields and fires onSignInStateChange. Reached
	/// from SignOut, from each Facebook failure path, and from SignInWithFacebook when a session
	/// already exists.
	/// </summary>
	public void FacebookSignout () {
		// first clean up previous stored information about facebook user
		LogUtil.Debug("Cleanup stored information about facebook user");
		string fbId = PlayerPrefs.GetString("facebookId");
		string fbToken = PlayerPrefs.GetString("facebookToken");
		string fbName = PlayerPrefs.GetString("facebookUsername");
		string fbEmail = PlayerPrefs.GetString("facebookEmail");

		if (!string.IsNullOrEmpty(fbId))
		{
			PlayerPrefs.DeleteKey("facebookId"); 
		}
		
		if (!string.IsNullOrEmpty(fbToken))
		{
			PlayerPrefs.DeleteKey("facebookToken");
		}
		
		if (!string.IsNullOrEmpty(fbName))
		{
			PlayerPrefs.DeleteKey("facebookUsername");
		}	
		
		if(!string.IsNullOrEmpty(fbEmail))
		{
			PlayerPrefs.DeleteKey("facebookEmail");
		}
		
		PlayerPrefs.Save();
		
		// logout Facebook
		if (FB.IsLoggedIn)
		{
			LogUtil.Debug (" We had a valid facebook session, logout facebook user ");
			FB.LogOut();
		}
		ResetValues(false);
		if (onSignInStateChange != null)
		{
			onSignInStateChange(IsSignedIn);
		}
	}

	/// <summary>
	/// Clears local fields first, so IsSignedIn is false even if the server call never finishes.
	/// With no prior token it returns without firing the event or contacting the server. Otherwise
	/// it clears Facebook data, which fires the event, fires it again, and posts the old token
	/// without reading the reply.
	/// </summary>
	public void SignOut()
	{
		// Captured before ResetValues nulls m_signInToken, because the server request needs the
		// old value.
		string previousSignInToken = m_signInToken;
		// Make sure we clear out all the information about the signed in user, this will be the "signed out" state.
		ResetValues(false);

		// Only continue to call SignOut WS if we had a valid SignInToken (user was really signed in to WSA)
		if (string.IsNullOrEmpty(previousSignInToken))
		{
			return;
		}

		FacebookSignout ();
		
		if (onSignInStateChange != null)
		{
			onSignInStateChange(IsSignedIn);
		}

		string url = UrlManager.GetSignOutUrl();

		WWWForm form = null;
		if (!string.IsNullOrEmpty(previousSignInToken))
		{
			form = new WWWForm();
			form.AddField("token", previousSignInToken);
		}

		LoadCompressedResponse rsp = new LoadCompressedResponse();

		// Not yielded, since SignOut is a plain method; the request runs as its own coroutine and
		// its result is ignored.
		StartCoroutine(rsp.Load(url, form));
	}

	/// <summary>
	/// Clears token, email, license code and name, and both flags. Every call in this class passes
	/// false, so the saved environment is kept.
	/// </summary>
	private void ResetValues(bool clearEnvironment = true)
	{
		LogUtil.Debug("SignInManager::ResetValues Will now reset the values");
		m_signInToken = null;
		m_email = null;
		m_licenseCode = null;
		m_licenseName = null;
		m_always3dView = false;
		m_signedInWebGL = false;
		if(clearEnvironment){
			UrlManager.ClearSavedEnvironment();
		}
	}

	/// <summary>
	/// Clears the Facebook flag and stored data, then shows the connection error box with code
	/// fb100Y.
	/// </summary>
	private void FacebookLoginFailed(object error)
	{
		LogUtil.Debug("Facebook login failed - set m_isSigningInWithFacebook to false");
		m_isSigningInWithFacebook = false;
		FacebookSignout();
		string eCode = "fb100Y";
		
		string noConnErrorMsg = Localization.instance.Get("FacebookConnectionError");
		
		RefManager.DisplayClonedErrorBox("_SignInFailureErrorBox",noConnErrorMsg,null,eCode);
		
	}

	/// <summary>
	/// Result handler for LogInWithReadPermissions. When logged in and the attempt came from
	/// SignInWithFacebook, it requests the profile fields. When not logged in, it clears Facebook
	/// data and shows the connection error with code fb100X.
	/// </summary>
	private void FacebookAuthCallback(ILoginResult result)
	{	
		LogUtil.Debug("FacebookAuthCallback:" + result);
		// If signed in - make a graph call
		if (FB.IsLoggedIn) {

			if (m_isSigningInWithFacebook) {
				m_isSigningInWithFacebook = false;
				LogUtil.Debug("FacebookLoginSuccess, NEXT: make a graphCall");
				FB.API("/me?fields=id,email,name,token_for_business", Facebook.Unity.HttpMethod.GET, FacebookGraphCompleteHandler);


			}
		} else {
			Debug.Log("User cancelled login");
			m_isSigningInWithFacebook = false;
			FacebookSignout();
			string eCode = "fb100X";
			
			string noConnErrorMsg = Localization.instance.Get("FacebookConnectionError");
			
			RefManager.DisplayClonedErrorBox("_SignInFailureErrorBox",noConnErrorMsg,null,eCode);

		}
	}

	/// <summary>
	/// Each empty required value overwrites idErrorString, so the last failing check wins; with
	/// both id and token empty, the code shown is fb105. Email is optional and read only when the
	/// key exists. With all required values present, LoginFacebookVp starts with a 15 second
	/// timeout.
	/// </summary>
	private void FacebookGraphCompleteHandler (IGraphResult graphResult) {
		LogUtil.Debug ("Entered function FacebookGraphCompleteHandler");
		// idErrorString is used to display the error string if anything is wrong
		string idErrorString = string.Empty;
		// A Graph error is only logged; the result dictionary is read afterwards all the same.
		if (!string.IsNullOrEmpty (graphResult.Error)) {
			Debug.Log ("Error in Graph request:" + graphResult.Error);
		}

		// Grab the values from the facebook graph api
		string fbID = (string)graphResult.ResultDictionary["id"];
		string fbName = (string)graphResult.ResultDictionary["name"];
		string fbEmail = null;
		if(graphResult.ResultDictionary.ContainsKey("email")){
			fbEmail = (string)graphResult.ResultDictionary["email"];
		}
		string fbToken = (string)graphResult.ResultDictionary["token_for_business"];
		// Check the values to make sure it exists
		if (string.IsNullOrEmpty (fbID)) {
			idErrorString = "fb102";
		} else {
			LogUtil.Debug ("Facebook ID: " + fbID);
		}
		
		if (string.IsNullOrEmpty (fbName)) {
			idErrorString = "fb103";
		} else {
			LogUtil.Debug ("Facebook name: " + fbName);
		}
		
		if (string.IsNullOrEmpty (fbToken)) {
			idErrorString = "fb105";
		} else {
			LogUtil.Debug ("Facebook token received");
		}
		
		if (!string.IsNullOrEmpty (fbEmail)) {
			LogUtil.Debug ("Facebook email: " + fbEmail);
		}
		// Check if any errors, otherwise start the sign in vp process
		if (!string.IsNullOrEmpty (idErrorString)) {
			FacebookSignout ();
			string noConnErrorMsg = Localization.instance.Get("FacebookLoginFailed");
			RefManager.DisplayClonedErrorBox("_SignInFailureErrorBox",noConnErrorMsg,null,idErrorString);

		} else {
			StartCoroutine(LoginFacebookVp (15f, fbName, fbEmail, fbID, fbToken));
		}
	}

	/// <summary>
	/// With an existing Facebook session this signs out instead of logging in, and
	/// m_isSigningInWithFacebook stays set. Otherwise it requests public_profile and email read
	/// permissions, with FacebookAuthCallback as the handler.
	/// </summary>
	public void SignInWithFacebook()
	{
		LogUtil.Debug ("SignInWithFacebook");
		m_isSigningInWithFacebook = true;
			
		if (!m_facebookInit)
		{
			LogUtil.Debug("Initiate Facebook on Signing");
		}
		if (FB.IsLoggedIn) 
		{
			LogUtil.Debug ("SignInWithFacebook - isLoggedIn -> SignOut");
			FacebookSignout ();
			
		} else {
			LogUtil.Debug ("SignInWithFacebook - not Logged in -> LoginWithReadPermissions");
			
			List<string> permissions = new List<string>() {"public_profile", "email"};
			FB.LogInWithReadPermissions(permissions, FacebookAuthCallback);
		}
	}

	/// <summary>
	/// Posts the Facebook profile, language and context codes and any current token, then checks
	/// the reply like SignIn but expects LOGIN_FACEBOOK_RSP. On success it also stores the Facebook
	/// id, token, name and, when present, email in PlayerPrefs. There is no completion delegate;
	/// callers learn the outcome only from onSignInStateChange.
	/// </summary>
	public IEnumerator LoginFacebookVp(float timeOut, string username, string email, string fbId, string fbToken)
	{
		LogUtil.Debug ("In function LoginToVP");
		string contextCode = "rs_com";
		string languageCode = RefManager.ActivationScriptInstance.GetLanguageCode();
		// An empty language code from the activation script falls back to en.
		if (string.IsNullOrEmpty(languageCode)) {
			languageCode = "en";
		}

		WWWForm form = new WWWForm();
		form.AddField("ac", UrlManager.appCode());
		form.AddField("av", ActivationScript.Version);
		form.AddField("device", UrlManager.deviceType());
		if(!string.IsNullOrEmpty(email))
		{
			form.AddField("email", email);
		}
		form.AddField("username", username);
		form.AddField("facebook_id", fbId);
		form.AddField("facebook_token", fbToken);
		form.AddField("l", languageCode);
		form.AddField("ctxt", contextCode);
		if (!string.IsNullOrEmpty(m_signInToken))
		{
			form.AddField("token", m_signInToken);
		}
		
		string url = UrlManager.GetFacebookSignInUrl();
		
		LoadCompressedResponse rsp = new LoadCompressedResponse();
		StartCoroutine(rsp.StartTimeout(timeOut));
		yield return StartCoroutine(rsp.Load(url, form));
		
		bool success = false;
		// Stays empty unless an ERROR node was read, so only server errors put a code in the error
		// box.
		string code = string.Empty;

		try
		{
			if (rsp.PreviousLoadCancelled)
			{
                throw new SignInException("Sign-in timed out");

			}
			if (rsp.Error != null)
			{
                throw new SignInException("rsp.error = '" + rsp.Error + "'");
			}
			if (string.IsNullOrEmpty(rsp.Text) || rsp.Text.StartsWith("<!"))
			{
                throw new SignInException("rsp.text = '" + rsp.Text + "'");
			}
			
			XMLNode rsprootnode = XMLParser.Parse(rsp.Text);
			if (rsprootnode == null)
			{
                throw new SignInException("Could not parse rsp.text: " + rsp.Text);
			}
			
			// Check for errors.
			XMLNode errorNode = rsprootnode.GetNode("ERROR>0");
			if (errorNode != null)
			{
				code = errorNode.GetValue("CODE>0>_text");
				string message = errorNode.GetValue("MESSAGE>0>_text");
				
				throw new SignInException("Sign-in returned error " + code + ": " + message);
			}
			
			string rootNodeName = "LOGIN_FACEBOOK_RSP";
			XMLNode rootnode = rsprootnode.GetNode(rootNodeName + ">0");
			if (rootnode == null)
			{
                throw new SignInException("Could not find root tag " + rootNodeName);
			}
			
			m_signInToken = rootnode.GetValue("TOKEN>0>_text");
			m_email       = rootnode.GetValue("EMAIL>0>_text");
			m_username    = rootnode.GetValue("USERNAME>0>_text");
			m_licenseCode = rootnode.GetValue("LICENSE_CODE>0>_text");
			m_licenseName = rootnode.GetValue("LICENSE_NAME>0>_text");
			m_always3dView = Utils.ToBool(rootnode.GetValue("ALWAYS_3D_VIEW>0>_text"));
			LogUtil.Debug ("Got a signin token");

			success = true;
			LogUtil.Debug("Write facebookID to playerprefs");
			PlayerPrefs.SetString("facebookId", fbId);
			PlayerPrefs.SetString("facebookToken", fbToken);
			PlayerPrefs.SetString("facebookUsername", username);
			if(!string.IsNullOrEmpty(email))
			{
				PlayerPrefs.SetString("facebookEmail", email);
			}
			PlayerPrefs.Save();
		}
		catch (SignInException e)
		{
			LogUtil.Error("SignInManager::FacebookSignIn(): " + e.Message);
			
			string noConnectionErrorMsg = Localization.instance.Get("FacebookLoginFailed");
			RefManager.DisplayClonedErrorBox("_RspNodeErrorBox",noConnectionErrorMsg,null, code);
		}
		
		// FacebookSignout clears the session, stored keys and fields, and fires
		// onSignInStateChange itself before the call below fires it again.
		if (!success)
		{
			FacebookSignout();
		}
		if (onSignInStateChange != null)
		{
			onSignInStateChange(IsSignedIn);
		}	
	}
}
