/*
 * Lays out one list button. It has a background sprite chosen by position in the list, an optional
 * arrow or check icon, an optional thumbnail loaded from a URL, and a label whose position and
 * width depend on whether the thumbnail is shown. Setting Entry refits the label text, starts a
 * thumbnail download and sets the check icon; setting ButtonType, IconType or UseTexture
 * re-applies that part of the look. Awake records the texture's scale as the maximum thumbnail
 * size and applies all three settings. Because the class also runs in edit mode, ticking
 * m_updateNow re-applies them on the next LateUpdate.
 */
using UnityEngine;
using System.Collections;

[ExecuteInEditMode]
public class ListItemScript : MonoBehaviour {

	public enum ButtonTypeEnum {
		Single,
		Top,
		Middle,
		Bottom
	}
	public enum IconTypeEnum{
		None,
		Arrow,
		Check
	}

	[SerializeField]
	private bool m_useTexture;
	
	[SerializeField]
	private ButtonTypeEnum m_buttonType;
	/// <summary>
	/// Awake forces the background's y scale to this value, so every item gets the same height
	/// whatever the prefab holds.
	/// </summary>
	private readonly int m_backgroundHeight = 100;

	[SerializeField]
	private IconTypeEnum m_iconType = IconTypeEnum.Arrow;
	[SerializeField]
	private float m_paddingLeftOfLabel = 50.0f;
	[SerializeField]
	private UISprite m_background;
	[SerializeField]
	private UITexture m_texture;
	/// <summary>
	/// The texture's scale at Awake. It serves as the box that thumbnails are shrunk into and as
	/// the width reserved for them left of the label.
	/// </summary>
	private Vector3 m_maxTextureSize;
	[SerializeField]
	private UILabel m_label;
	[SerializeField]
	private UISprite m_icon;

	/// <summary>
	/// ListItemStruct is a class, so Entry holds a reference. When DynamicList reads Entry, changes
	/// Selected and assigns the same object back, the setter finds text and URL unchanged and only
	/// updates the check icon.
	/// </summary>
	public class ListItemStruct {
		public string Id {get; set;}
		
		private string m_labelText;
		public string Text {
			get { return m_labelText; }
			set { m_labelText = value; }
		}
		public string ThumbnailUrl {get; set;}
		
		public bool Selected {get; set;}
		
		public ListItemStruct( string id, string name, string thumbnailUrl, bool selected = false ) {
			Id = id;
			Text = name;
			ThumbnailUrl = thumbnailUrl;
			Selected = selected;
		}
		
		public override string ToString (){
			return "[Id = " + Id + ", Text = " + Text + ", ThumbnailUrl = " + ThumbnailUrl + ", Selected = " + Selected + "]";
		}
	}
	
	private ListItemStruct m_entry;
	
	public ListItemStruct Entry {
		get { return m_entry; }
		set {
			if(value != null){
				if(m_label != null){
					// The label is refit only when the text differs from the current entry's text.
					if(m_entry == null || m_entry.Text != value.Text){
						RsNguiUtils.FitTextIntoLabel(value.Text, m_label, "...");
					}
				}
				if(UseTexture && (m_entry == null || m_entry.ThumbnailUrl != value.ThumbnailUrl)){
					// Cancels a download still running for an earlier URL, so that it cannot
					// overwrite the new thumbnail.
					StopAllCoroutines();
					StartCoroutine(LoadAndSetTexture(value.ThumbnailUrl));
				}
				if(m_iconType == IconTypeEnum.Check){
					m_icon.gameObject.SetActive(value.Selected);
				}
			}
			// A null value is stored without touching the visuals, so the previous text and
			// thumbnail stay on screen.
			m_entry = value;
		}
	}
	
	public ButtonTypeEnum ButtonType {
		get{return m_buttonType;}
		set{
			m_buttonType = value;
			if(m_background != null){
				// Middle items use the plain rectangular sprite, and the ends use the rounded list
				// sprites; MakePixelPerfect is applied to the result.
				switch(m_buttonType){
				case ButtonTypeEnum.Single:
					m_background.spriteName = "listsinglebutton";
					break;
				case ButtonTypeEnum.Top:
					m_background.spriteName = "listtopbutton";
					break;
				case ButtonTypeEnum.Middle:
					m_background.spriteName = "recbutton";
					break;
				case ButtonTypeEnum.Bottom:
					m_background.spriteName = "listbottombutton";
					break;
				default:
					throw new System.InvalidOperationException("Invalid ButtonTypeEnum: " + m_buttonType.ToString() );
				}
				m_background.MakePixelPerfect();
			}
		}
	}
	
	public IconTypeEnum IconType {
		get{return m_iconType;}
		set{
			m_iconType = value;
			if(m_icon != null){
				switch(m_iconType){
				case IconTypeEnum.None:
					m_icon.gameObject.SetActive(false);
					break;
				case IconTypeEnum.Arrow:
					m_icon.spriteName = "menuarrow";
					m_icon.gameObject.SetActive(true);
					break;
				case IconTypeEnum.Check:
					m_icon.spriteName = "checkmark";
					// With no entry yet, the icon's visibility is left as is; the Entry setter
					// sets it once data arrives.
					if(m_entry != null){
						m_icon.gameObject.SetActive(m_entry.Selected);
					}
					break;
				default:
					throw new System.InvalidOperationException("Invalid IconTypeEnum: " + m_iconType.ToString() );
				}
				m_icon.MakePixelPerfect();
			}
		}
	}

	public bool UseTexture {
		get{return m_useTexture;}
		set{
			m_useTexture = value;
			if(m_texture != null){
				m_texture.gameObject.SetActive(m_useTexture);
				if(m_label != null){
					BoxCollider boxCollider = GetComponent<BoxCollider>();
					// The label is moved only when a BoxCollider exists, because the collider's
					// width is the item width used by every layout calculation.
					if(boxCollider != null){
						Vector3 p = m_label.gameObject.transform.localPosition;
						p.x = XCoordOnLeftSideOfLabel(m_useTexture);
						p.y = -10.5f;
						m_label.gameObject.transform.localPosition = p;
						m_label.lineWidth = LabelLineWidth(m_useTexture);
					}
				}
			}
		}
	}
	
	[SerializeField]
	private bool m_updateNow = false;


	/// <summary>
	/// Example: collider width 600, padding 50, maximum texture width 80 and a thumbnail scaled to
	/// 40 at alignment 0.5 give -300 + 25 + 0.5 * (80 - 40) = -255. The offset is half of the
	/// unused width, 20. Without a collider or texture the result is 0.
	/// </summary>
	private float XCoordOnLeftSideOfTexture (float alignment) {
		BoxCollider boxCollider = GetComponent<BoxCollider>();
		if(boxCollider != null && m_texture != null){
			return
				- boxCollider.size.x / 2.0f
				+ m_paddingLeftOfLabel / 2.0f
				+ alignment*(m_maxTextureSize.x - m_texture.cachedTransform.localScale.x)
				;
		}
		return 0.0f;
	}
	/// <summary>
	/// Example: collider width 600, padding 50 and maximum texture width 80 give -300 + 50 + 80 =
	/// -170 with a thumbnail, and -250 without one.
	/// </summary>
	private float XCoordOnLeftSideOfLabel (bool useTexture) {
		BoxCollider boxCollider = GetComponent<BoxCollider>();
		if(boxCollider != null){
			return
				- boxCollider.size.x / 2.0f
				+ m_paddingLeftOfLabel
				+ (useTexture ? m_maxTextureSize.x : default(float))
				;
		}
		return 0.0f;
	}
	/// <summary>
	/// Example: 600 - 2 * 50 - 80 = 420 with a thumbnail and 500 without one; the cast truncates
	/// any fraction.
	/// </summary>
	private int LabelLineWidth (bool useTexture){
		BoxCollider boxCollider = GetComponent<BoxCollider>();
		if(boxCollider != null){
			return (int)(
				boxCollider.size.x
				- 2.0f * m_paddingLeftOfLabel
				- (useTexture ? m_maxTextureSize.x : default(float))
				);
		}
		return 0;
	}

	void Awake () {
		LogUtil.Info("ListItemScript.Awake()");
		// Read in Awake, before any thumbnail is loaded, because LoadAndSetTexture later rescales
		// the same transform.
		m_maxTextureSize = m_texture != null ? m_texture.cachedTransform.localScale : Vector3.zero;
		
		if(m_background != null){
			Vector3 scale = m_background.transform.localScale;
			m_background.transform.localScale = new Vector3(scale.x, m_backgroundHeight, scale.z);
		}
		
		UpdateListItem();
	}

	public IEnumerator LoadAndSetTexture (string url) {
		if(m_texture == null || string.IsNullOrEmpty(url)){
			yield break;
		}
		
		WWW www = new WWW(url);
		yield return www;

		// On a download error nothing changes, so the previous thumbnail stays.
		if(www.error == null) {
			m_texture.shader = Shader.Find("Unlit/Transparent Colored");
			m_texture.mainTexture = www.texture;
			
			Vector3 realTextureSize = new Vector3(www.texture.width, www.texture.height, 1.0f);
			// The image is shrunk to fit the box, keeping its aspect ratio. Example: with a box of
			// 80x60, an image of 200x100 becomes 80x40 and one of 100x300 becomes 20x60. Smaller
			// images keep their pixel size. z is reset to 1 afterwards because the multiplication
			// scales it too.
			if(realTextureSize.x > m_maxTextureSize.x){
				realTextureSize = realTextureSize * m_maxTextureSize.x / realTextureSize.x;
			}
			if(realTextureSize.y > m_maxTextureSize.y){
				realTextureSize = realTextureSize * m_maxTextureSize.y / realTextureSize.y;
			}
			realTextureSize.z = 1.0f;
			m_texture.cachedTransform.localScale = realTextureSize;
			Vector3 pos = m_texture.cachedTransform.localPosition;
			pos.x = XCoordOnLeftSideOfTexture(0.5f);
			m_texture.cachedTransform.localPosition = pos;
		}
	}
	
	private void UpdateListItem () {
		// Assigning each field to its own property runs the setters, so the serialized values take
		// visual effect.
		ButtonType = m_buttonType;
		IconType = m_iconType;
		UseTexture = m_useTexture;
	}

	void LateUpdate () {
		// An inspector toggle that re-applies the settings once and then clears itself; it also
		// works in the editor because of ExecuteInEditMode.
		if(m_updateNow){
			m_updateNow = false;
			UpdateListItem();
		}
	}

}
