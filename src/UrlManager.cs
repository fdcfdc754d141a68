/*
 * Builds the service URLs the app calls from a chosen environment name, and keeps that name in
 * PlayerPrefs. Setting Environment signs out, recomputes two host prefixes, picks http or https,
 * saves the name and notifies onEnvironmentChange. The private base-URL methods join those
 * prefixes to fixed hosts, and the public Get*Url methods add service paths. Item-info URLs start
 * from ItemInfoBaseUrl instead, which must be set first. It also holds the XML tag names that
 * XmlListLoader parses each ListType response with.
 */
using UnityEngine;
using System.Collections.Generic;

public static class UrlManager
{
    /// <summary>
    /// An empty name is the default environment, with no host prefix.
    /// </summary>
    private static string m_env		= string.Empty;
    private static string m_prefix	= string.Empty;
	/// <summary>
	/// Outside the test-style environments, only the system host uses this dash form, e.g. "stage-"
	/// instead of "stage.".
	/// </summary>
	private static string m_prefixdash = string.Empty;
    /// <summary>
    /// Only the test, devuser1, devuser2 and devuser3 environments use this in their base URLs; the
    /// other branches always write https.
    /// </summary>
    private static string m_protocol= "https://";

    public delegate void OnEnvironmentChange(string newEnvironment);
    public static OnEnvironmentChange onEnvironmentChange;

    public static string Environment
    {
        get
        {
            return m_env;
        }
        set
        {
		    // Assigning the current value does nothing: there is no sign-out, save or event.
		    if (m_env != value)
            {
                LogUtil.Debug("Changing Environment from '" + m_env + "' to '" + value + "'");

                // Always sign out
                SignInManager.Instance.SignOut();

                m_env           = value;
                m_prefix        = string.IsNullOrEmpty(m_env) ? string.Empty : m_env + ".";
				m_prefixdash    = string.IsNullOrEmpty(m_env) ? string.Empty : m_env + "-";   

                // Testmode overrides
                if (m_env == "test" || m_env == "devuser1" || m_env == "devuser2" || m_env == "devuser3")
                {
                    // No security in test mode
                    m_prefix        = m_env + ".";
                    // In these environments both prefixes end in a dot; for example, devuser1
                    // gives "devuser1." for both.
                    m_prefixdash    = m_env + ".";
                }
                
                LogUtil.Debug("Environment prefix is now : " + m_prefix);
                
                SaveEnvironment();

                // Default http in test mode
				SetSecureProtocol(string.IsNullOrEmpty(m_env) || m_env == "stage"  || m_env == "demo" || m_env == "dev1" || m_env == "prod");

                if (onEnvironmentChange != null)
                {
                    // Listeners run only after the prefixes, protocol and saved value are all
                    // updated.
                    onEnvironmentChange(m_env);
                }
            }
        }
    }
    
    private static void SaveEnvironment()
    {
        PlayerPrefs.SetString("UserEnvironment", m_env);
        PlayerPrefs.Save();
    }
    
    public static string GetSavedEnvironment()
    {
        // Returns empty when nothing has been saved, which is the same as the default environment.
        return PlayerPrefs.GetString("UserEnvironment", string.Empty);
    }

    public static void ClearSavedEnvironment()
    {
        PlayerPrefs.DeleteKey("UserEnvironment");
        PlayerPrefs.Save();
    }

    public static void SetSecureProtocol(bool val)
    {
        m_protocol = val ? "https://" : "http://";
    }

    private static string GetBaseUrl()
    {
		string url;
		// Testmode overrides
        if (m_env == "test" || m_env == "devuser1" || m_env == "devuser2" || m_env == "devuser3")
        {
            //Obs no https since cert is not valid for these env
            url = m_protocol + m_prefix + "account.roomsketcher.com"; 
        }
        else
		{
			// For example, "stage" yields https plus "stage." plus the account host.
			url = "https://" + m_prefix + "account.roomsketcher.com"; //https protocol for prod/demo/stage/dev1
		}
        LogUtil.Debug("GetBaseUrl():" + url);
        return url;
    }

	private static string GetGalleryBaseUrl()
	{
		string url;
		// Testmode overrides
		if (m_env == "test" || m_env == "devuser1" || m_env == "devuser2" || m_env == "devuser3")
		{
			//Obs no https since cert is not valid for these env
			url = m_protocol + m_prefix + "gallery.roomsketcher.com";
		}
		else
		{
			url = "https://" + m_prefix + "gallery.roomsketcher.com"; // https protocol for prod/demo/stage/dev1
		}
		LogUtil.Debug("GetGalleryBaseUrl():" + url);
		return url;
	}

    private static string GetSystemBaseUrl()
    {
        string url;
        // Testmode overrides
        if (m_env == "test" || m_env == "devuser1" || m_env == "devuser2" || m_env == "devuser3")
        {
            //Obs no https since cert is not valid for these env
            url = m_protocol + m_prefix + "system.roomsketcher.com"; 
        }
		else
        {
			// Outside test mode the system host uses the dash prefix and a different top-level
			// domain from the other two hosts.
			url = "https://" + m_prefixdash + "system.roomsketcher.net"; // https protocol for prod/demo/stage/dev1
        }
        LogUtil.Debug("GetSystemBaseUrl():" + url);
        return url;
    }

    // URLs below

    public static string GetSignInUrl()
    {
        return GetBaseUrl() + "/mobile/?service=login";
    }
	public static string GetSignInBrowserUrl()
	{
		 return GetGalleryBaseUrl() + "/user/live3d/";
	}
    public static string GetFacebookSignInUrl()
    {
        return GetBaseUrl() + "/mobile/?service=loginFacebook";
    }
    public static string GetSignOutUrl()
    {
        return GetBaseUrl() + "/mobile/?service=logout";
    }

    public enum ListType
	{
		CompanyList,
		CompanyProjectList,
		UserProjectList
	}

    /// <summary>
    /// Only UserProjectList has a URL. Other types log an error and return null, and XmlListLoader
    /// reports that as an empty URL.
    /// </summary>
    public static string GetListUrl(ListType listType)
    {
        switch (listType)
        {
			case ListType.UserProjectList:		return GetBaseUrl() + "/mobile/?service=list_projects";
			default: 
				LogUtil.Error("Undefined listType="+listType.ToString());
				break;
        }
        return null;
    }

    public static string GetProjectMetaUrl()
    {
        return GetBaseUrl() + "/mobile/?service=get_project_meta";
    }

    // -------------------------------------------------------------

    public static string GetCompatibilityUrl(string language, string version)
    {
        // language and version are inserted as given; appCode and deviceType supply fixed values.
        return GetSystemBaseUrl() + "/?service=get_compatibility&l=" + language + "&ac=" + appCode() + "&v=" + version + "&device=" + deviceType();
    }

    // -------------------------------------------------------------

    public static string ItemInfoBaseUrl { set; get; }
    
    public static string GetProductInfoUrl(string productKey, string timeStamp)
    {
        // Throws InvalidOperationException when ItemInfoBaseUrl is null or empty. The language
        // parameter is fixed to en.
        if(string.IsNullOrEmpty(ItemInfoBaseUrl))
        {
            throw new System.InvalidOperationException("ItemInfoBaseUrl must be set");
        }
        return ItemInfoBaseUrl + "?service=get_item_info&key=" + productKey + "&l=en&ts=" + timeStamp;
    }

    public static string GetStandardMaterialsListUrl()
    {
        if(string.IsNullOrEmpty(ItemInfoBaseUrl))
        {
            throw new System.InvalidOperationException("ItemInfoBaseUrl must be set");
        }
        return ItemInfoBaseUrl + "?service=get_standard_materials_list";
    }

    // -------------------------------------------------------------

	public static bool IsMobile()
	{
        // Pixels divided by dots per inch give the physical size in inches.
        float screenWidth   = Screen.width  / Screen.dpi;
        float screenHeight  = Screen.height / Screen.dpi;

        LogUtil.Debug("screen width = " + screenWidth + " inches, screen height = " + screenHeight + " inches");
        
        // Example: 1080x1920 pixels at 440 dpi give 2.45 by 4.36 inches, a diagonal of about 5.0,
        // so the result is true.
        double screenSize   = Mathf.Sqrt(Mathf.Pow(screenWidth, 2) + Mathf.Pow(screenHeight, 2));

        // 6 inches is held as a rule of thumb for distinguishing mobile and tablet
        LogUtil.Debug("Screen size = " + screenSize );
        if (screenSize <= 6.0)
        {
            return true;
        }
        else if (screenSize >= 6.0)
        {
            return false;
        }

        return false;
    }

	public static string appCode() {
		return "live3d";
	}

	public static string deviceType() {
		return "android";
	}

    // -------------------------------------------------------------

    public static string GetWebSiteUrl()
    {
        // Maps a language display name to a country domain. A language not in the map falls back
        // to com.
        Dictionary<string, string> languageMap  = new Dictionary<string, string>();
        languageMap.Add("Norsk",   "no");
        languageMap.Add("Dansk",   "dk");
        languageMap.Add("Svenska", "se");
        languageMap.Add("Deutsch", "de");

		string domain;
		if (!languageMap.TryGetValue(Localization.instance.currentLanguage, out domain))
        {
            domain = "com";
        }

		string prefix = IsMobile() ? "m" : "www";

		return "http://" + prefix + ".roomsketcher." + domain;
    }

	public enum LaunchUrlType
    {
        SignUp,
        MyAccount,
        WebSite,
		PlansAndPricing,
		AppStore
    }

    /// <summary>
    /// Any value without a case returns an empty string.
    /// </summary>
    public static string GetLaunchUrl(LaunchUrlType urlType)
    {
        switch(urlType)
        {
            // Relative to root
            case LaunchUrlType.SignUp:   return GetBaseUrl() + "/user/add";
            case LaunchUrlType.MyAccount:   return GetBaseUrl() + "/home";
            case LaunchUrlType.WebSite:     return GetWebSiteUrl();
			case LaunchUrlType.PlansAndPricing: return GetWebSiteUrl() + "/pricing";
			case LaunchUrlType.AppStore: 
				return "https://play.google.com/store/apps/details?id=com.roomsketcher.walk";
            default:                        return string.Empty;
        }
    }

    // -------------------------------------------------------------

    public class XmlTags
	{
		public string RootTag 			{ get; set; }
		public string EntryTag 			{ get; set; }
		public string EntryIdTag 		{ get; set; }
		public string EntryNameTag 		{ get; set; }
		public string EntryImageUrlTag	{ get; set; }
	}
	/// <summary>
	/// Each of the three ListType values has an entry, so GetXmlTags finds every one. CreateList
	/// builds paths such as RootTag&gt;0&gt;EntryTag from these names.
	/// </summary>
	private static Dictionary<ListType, XmlTags> m_xmlTags = new Dictionary<ListType, XmlTags> 
	{
		{ ListType.CompanyList, new XmlTags()
			{
				RootTag 		= "GET_COMPANY_LIST",
				EntryTag 		= "COMPANY",
				EntryIdTag 		= "ID",
				EntryNameTag 	= "NAME",
				EntryImageUrlTag= "URL_IMAGE"
			} },
		{ ListType.CompanyProjectList, new XmlTags()
			{
				RootTag 		= "GET_COMPANY_PROJECT_LIST",
				EntryTag 		= "PROJECT",
				EntryIdTag 		= "ID",
				EntryNameTag 	= "NAME",
				EntryImageUrlTag= "URL_IMAGE"
			} },
		{ ListType.UserProjectList, new XmlTags()
			{
				RootTag 		= "LIST_PROJECTS_RSP",
				EntryTag 		= "PROJECT",
				EntryIdTag 		= "ID",
				EntryNameTag 	= "NAME",
				EntryImageUrlTag= "URL_IMAGE"
			} }
	};
	
	//========================================================================

	public static XmlTags GetXmlTags(ListType listType)
	{
		// A ListType missing from the dictionary would throw KeyNotFoundException here.
		return m_xmlTags[listType];
	}
}
