/*
 * Loads a list of entries from the server as XML and gives it to a list UI through the
 * AbstractListProvider overrides. PrepareList is a coroutine. It fetches the URL for m_listType,
 * posting the sign-in token when one exists, and switches the loading, no-projects and error
 * signs. It then checks the response, parses it and fills m_list through CreateList. It loads only
 * once until AllowReload clears m_hasLoaded, and sign-in changes empty the list. OnItemClicked
 * passes the chosen entry to a DynamicList or starts a level load for it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XMLMiniReader;
using System;

public class XmlListLoader : AbstractListProvider
{
	[SerializeField] private UrlManager.ListType    m_listType;
	[SerializeField] private DynamicList            m_dynamicListTarget;
	[SerializeField] private LoadLevel              m_loadLevelTarget;
	[SerializeField] private GameObject             m_loadingSign;
	[SerializeField] private GameObject             m_noprojectsSign;
	[SerializeField] private GameObject             m_errorSign;
	[SerializeField] private GameObject             m_cancelLoadButton;
    
    /// <summary>
    /// True only after a load that yielded entries, or an empty result when a no-projects sign
    /// exists.
    /// </summary>
    private bool m_previousPreparationSucceeded = false;
    private bool m_hasLoaded = false;

    public bool HasLoaded { get { return m_hasLoaded; } }

    private List<ListItemScript.ListItemStruct> m_list = new List<ListItemScript.ListItemStruct>();

    private void Awake()
    {
        LogUtil.Info("XmlListLoader.Awake()");

        SignInManager.Instance.onSignInStateChange += OnSignInStateChange;
    }

    private void OnSignInStateChange(bool isSignedIn)
    {
        // Empties the list but leaves m_hasLoaded set, so PrepareList skips loading until
        // AllowReload is called.
        m_list.Clear();
    }

    private void OnDestroy()
    {
        // HasInstance is checked before Instance is used for unsubscribing.
        if (SignInManager.HasInstance)
        {
            SignInManager.Instance.onSignInStateChange -= OnSignInStateChange;
        }
    }

	public void AllowReload()
	{
		m_hasLoaded = false;
	}

    public override List<ListItemScript.ListItemStruct> GetList()
    {
        return m_list;
    }

    public override IEnumerator PrepareList(string idTag)
    {		    
        // Reset first, so a skipped, cancelled or failed run reports false.
        m_previousPreparationSucceeded = false;

        GameObject normalMenuHeader = gameObject.transform.FindChild("MenuHeader/LabelTitle").gameObject;
        normalMenuHeader.SetActive(true);

		if (HasLoaded)
		{
            // Skip it
        }
        else
        {
            // Set before the request, so a second call made while this one is pending also skips.
            // A failed load also stays marked as loaded until AllowReload.
            m_hasLoaded = true;

            if (m_noprojectsSign != null) m_noprojectsSign.SetActive(false);
            if (m_errorSign      != null) m_errorSign.SetActive(false);
            if (m_loadingSign    != null) m_loadingSign.SetActive(true);
                
            string url = UrlManager.GetListUrl(m_listType);
            
            if (!string.IsNullOrEmpty(url))
            {   
                if (!string.IsNullOrEmpty(idTag))
                {
                    url = url.Replace("%ID%", idTag);
                }
                WWWForm wwwForm = null;
                
                string token = SignInManager.Instance.SignInToken;
                if(! string.IsNullOrEmpty(token))
                {
                    // Without a token, the form stays null.
                    wwwForm = new WWWForm();
                    wwwForm.AddField("token",  token);
                }
                
                LoadCompressedResponse rsp = new LoadCompressedResponse();
                
                if(m_cancelLoadButton != null)
                {
					// Assigning with = replaces any earlier click handler, so the button cancels
					// only this request.
					UIEventListener.Get(m_cancelLoadButton).onClick = (go) =>
					{
						rsp.CancelLoad(null);
					};
				}
                
                // Waits until the load finishes or is cancelled.
                yield return StartCoroutine(rsp.Load(url, wwwForm));

				if (m_loadingSign != null) m_loadingSign.SetActive(false);

                try
                {
					if (rsp.PreviousLoadCancelled)
					{
						LogUtil.Debug("Loading of list was cancelled by client");
                        // A cancelled load ends quietly, with no error box and the loading sign
                        // already hidden.
                        yield break;
					}
					else if (rsp.Error != null)
					{					
						RefManager.DisplayClonedErrorBox("_XmlListLoaderErrorBox", null, null, "xml-servercall");
						throw new System.InvalidOperationException("rsp.error == '" + rsp.Error + "'");
					}
					else if (string.IsNullOrEmpty(rsp.Text) || rsp.Text.StartsWith("<!"))
					{
						// An empty body, or one starting with <! such as a doctype declaration, is
						// treated as a bad response.
						RefManager.DisplayClonedErrorBox("_XmlListLoaderErrorBox", null, null, "xml-serverresponse");
						throw new System.InvalidOperationException("rsp.text = '" + rsp.Text + "'");
					}

					XMLNode node = XMLParser.Parse(rsp.Text);

					// The server reports errors as an ERROR element. Its CODE text selects which
					// error box is shown.
					XMLNode errorNode = node.GetNode("ERROR>0");
					if (errorNode != null)
					{
						string errorCode = errorNode.GetValue("CODE>0>_text");
						string errorMsg = errorNode.GetValue("MESSAGE>0>_text");
						
						//  Show specifik dialog for common errorcodes
						RefManager.DisplayClonedErrorBox("_XmlListLoaderErrorBox", null, null, errorCode);

						throw new System.InvalidOperationException("Loading of list returned error " + errorCode + ": " + errorMsg);
					}

                    // All ok, make list
                    CreateList(node);

                    // A non-empty list counts as success. An empty list counts as success only
                    // when a no-projects sign exists, and then the normal header is hidden.
                    if (IsPrepared())
                    {
                        m_previousPreparationSucceeded = true;
                    }
			        else
			        {
                        if(m_noprojectsSign != null)
                        {
				            m_noprojectsSign.SetActive(true);

                            m_previousPreparationSucceeded = true;

                            normalMenuHeader.SetActive(false);
                        }
			        }
                }
                catch (InvalidOperationException e)
                {
                    // All three error branches above end here: the URL and message are logged
                    // after the error box was shown.
                    LogUtil.Error("XmlListLoader::PrepareList(): url = " + url + ", errormsg = " + e.Message);
                }
            }
            else
            {
                LogUtil.Error("XmlListLoader::PrepareList(): Url is empty.");
            }
        }
    }

    public override bool IsPrepared()
    {
        return m_list.Count > 0;
    }

    public override bool PreviousPreparationSucceeded()
    {
        return m_previousPreparationSucceeded;
    }

    private void CreateList(XMLNode rootNode)
    {
		UrlManager.XmlTags  xmlTags = UrlManager.GetXmlTags(m_listType);
        // For UserProjectList the path is LIST_PROJECTS_RSP>0>PROJECT, which selects every PROJECT
        // under the first root element.
        XMLNodeList nodeList = rootNode.GetNodeList(xmlTags.RootTag+">0>"+xmlTags.EntryTag);

        // Clearing before filling leaves the list empty when no entries are found.
        m_list.Clear();

        if (nodeList != null)
        {
            for(int i = 0; i < nodeList.Count; ++i)
            {
                XMLNode node = nodeList[i];
                
                string id   = node.GetValue(xmlTags.EntryIdTag+">0>_text");

                // Entries with no ID text are skipped, so every listed item has an id.
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                
                string name     = node.GetValue(xmlTags.EntryNameTag   +">0>_text");
                string imageUrl = node.GetValue(xmlTags.EntryImageUrlTag+">0>_text");
                
                m_list.Add(new ListItemScript.ListItemStruct(id, name, imageUrl, false));
            }
        }
    }

    public override void OnItemClicked(GameObject go)
    {
        ListItemScript item = go.GetComponent<ListItemScript>();
        
        if (item != null)
        {
            if (m_dynamicListTarget != null)
            {
                m_dynamicListTarget.NameTag = item.Entry.Text;
                m_dynamicListTarget.IdTag   = item.Entry.Id;
            }
            if (m_loadLevelTarget != null)
            {
                // Builds a query like pid=42&env=stage; env is left out for the default
                // environment.
                string url = "pid=" + item.Entry.Id;
                if (!string.IsNullOrEmpty(UrlManager.Environment))
                {
                    url += "&env=" + UrlManager.Environment;
                }

                m_loadLevelTarget.SetProjectDetailsFromLaunchUrl(url);
                m_loadLevelTarget.Play(string.Empty);
            }
        }
    }

	//===============================================
}
