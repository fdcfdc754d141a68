// The four scenes of the host example: which objects exist, which components they hold and how
// their serialized fields are set. Each Build* returns the roots in the order they are activated.
using System;
using UnityEngine;

public partial class Host
{
	static readonly string[] Localized = { "SignIn", "SignOut", "Back", "Cancel", "Continue", "OK", "Levels", "Language", "ClearCache" };
	static readonly Type Spr = typeof(UISprite), Cam = typeof(Camera), Btn = typeof(BoxCollider);

	/// The 640 wide list entries of the menus, as prefabs (DynamicList clones them).
	void ListItemPrefab(string name, bool useTexture)
	{
		var item = Obj("#" + name, typeof(ListItemScript), Btn);
		item.GetComponent<BoxCollider>().size = new Vector3(600f, 100f, 1f);
		Obj(name + "/Background", Spr);
		Obj(name + "/Texture", typeof(UITexture)).transform.localScale = new Vector3(80f, 80f, 1f);
		Label(name + "/Label", "").transform.localScale = FontSize;
		Obj(name + "/Icon", Spr);
		Set(item.GetComponent<ListItemScript>(), "m_useTexture", useTexture, "m_iconType", ListItemScript.IconTypeEnum.Check,
			"m_background", name + "/Background", "m_texture", name + "/Texture", "m_label", name + "/Label", "m_icon", name + "/Icon");
	}

	/// A menu with a DynamicList: header title, back button, and a clipped draggable panel with a
	/// table that is hidden until the list is shown.
	void ListMenu(string path, Type provider, string title, string template, string prefab)
	{
		Obj(path, typeof(DynamicList), provider);
		Obj(path + "/MenuHeader");
		Label(path + "/MenuHeader/LabelTitle", title);
		Obj(path + "/Back", typeof(ButtonTransition));
		Obj("!" + path + "/Panel", typeof(UIPanel), typeof(UIDraggablePanel), typeof(MenuPanelClippingUpdater));
		Obj(path + "/Panel/Table", typeof(UITable));
		C<UIPanel>(path + "/Panel").clipping = UIDrawCall.Clipping.AlphaClip;
		C<UITable>(path + "/Panel/Table").columns = 1;
		Set(C<MenuPanelClippingUpdater>(path + "/Panel"), "m_headerbarHeight", 100f);
		Set(C<DynamicList>(path), "m_title", path + "/MenuHeader/LabelTitle", "m_titleTemplate", template,
			"m_draggablePanelObject", path + "/Panel", "m_tableOfObjects", path + "/Panel/Table",
			"m_listItemPrefab", prefab, "m_activationScript", "ActivationObject");
	}

	/// A button sliding from one menu to another (and its return button back).
	void Transition(string button, string from, string to, string back = null, string callAtEndOnTo = null, bool left = true)
	{
		Set(G(button).GetComponent<ButtonTransition>() ?? G(button).AddComponent<ButtonTransition>(),
			"m_from", from, "m_to", to, "m_returnButton", back, "m_callAtEndOnTo", callAtEndOnTo,
			"m_transition", left ? ButtonTransition.TransitionType.SlideLeft : ButtonTransition.TransitionType.SlideRight);
	}

	/// The 3D overlay: nav wheel buttons, mode buttons (each tinting its icon), zoom buttons and
	/// slider, and the menu button.
	void Overlay3d(string path, bool mobile)
	{
		Obj(path, typeof(Overlay3dControls));
		Obj(path + "/Nav", typeof(NavControls));
		Objs(path + "/Nav", "Up Down Left Right Center");
		Obj(path + "/Modes", typeof(ModeControls));
		Obj(path + "/Zoom", typeof(ZoomControls));
		Objs(path + "/Zoom", "Plus Minus");
		Obj(path + "/Zoom/Slider", typeof(UISlider));
		Obj(path + "/Menu");
		// The shadows switch: its state goes to ActivationScript.SetShowShadows, its tick shows it.
		Obj(path + "/Shadows", typeof(ButtonToggle));
		Obj(path + "/Shadows/Check", Spr).GetComponent<UISprite>().spriteName = "checkmark";
		Set(C<ButtonToggle>(path + "/Shadows"), "m_messageTarget", "ActivationObject", "m_messageFunctionName", "SetShowShadows",
			"m_objectsToToggle", new object[] { path + "/Shadows/Check" });
		Set(C<NavControls>(path + "/Nav"), "m_upButton", path + "/Nav/Up", "m_downButton", path + "/Nav/Down",
			"m_leftButton", path + "/Nav/Left", "m_rightButton", path + "/Nav/Right", "m_centerButton", path + "/Nav/Center");
		var modes = C<ModeControls>(path + "/Modes");
		Set(modes, "m_activationScript", "ActivationObject");
		foreach (string m in new[] { "First", "Male", "Female", "Fly" })
		{
			string b = path + "/Modes/" + m;
			Obj(b, typeof(UIButtonColor));
			Obj(b + "/Icon", Spr).GetComponent<UISprite>().spriteName = "mode" + m.ToLowerInvariant();
			C<UIButtonColor>(b).tweenTarget = G(b + "/Icon");
			string f = m == "First" ? "firstPerson" : m.ToLowerInvariant();
			Set(modes, "m_" + f + "Button", b, "m_" + f + "Widget", b + "/Icon");
		}
		Set(C<ZoomControls>(path + "/Zoom"), "m_increaseValueObject", path + "/Zoom/Plus",
			"m_decreaseValueObject", path + "/Zoom/Minus", "m_slider", path + "/Zoom/Slider");
		Set(C<Overlay3dControls>(path), "m_navControls", path + "/Nav", "m_modeControls", path + "/Modes",
			"m_zoomControls", path + "/Zoom", "m_menuButton", path + "/Menu", "m_autoMobilePlacement", mobile);
	}

	/// A fly or first-person controller: nav wheel (turned by the overlay's buttons and by drags),
	/// field of view slider, and the controller itself.
	void Controller(string path, float fov, float min, float max, params Type[] comps)
	{
		Obj(path, comps);
		Set(C<NavSlider>(path), "m_initialValue", fov, "m_minValue", min, "m_maxValue", max);
	}

	string[] BuildViewer()
	{
		m_font = Obj("#Font", typeof(UIFont)).GetComponent<UIFont>();
		ListItemPrefab("ListItem", false);
		ListItemPrefab("ProjectItem", true);

		// The overlays' mode buttons start before ActivationScript (whose Start hides the overlays
		// until a 3D view), so they see the first switch to a 3D view. The roots keep their order.
		foreach (string r in new[] { "ActivationObject", "Localization", "3D Root", "LoadObject" }) Obj(r);
		foreach (string o in new[] { "Overlay3d", "Overlay3dMobile" }) Obj("2D Root/" + o + "/Modes", typeof(ModeControls));
		Obj("ActivationObject", typeof(ActivationScript));

		// Language texts
		Obj("Localization", typeof(Localization));
		Set(C<Localization>("Localization"), "languages", Languages(), "startingLanguage", "English");

		// 3D: lights, the fly camera-controller, the first-person controller and its camera, the
		// two figures and the third-person camera.
		Obj("3D Root", typeof(InitializeSettings));
		Obj("3D Root/DirLight", typeof(Light)).transform.localEulerAngles = new Vector3(50f, 30f, 0f);
		C<Light>("3D Root/DirLight").type = LightType.Directional;
		Obj("3D Root/CeilingLight", typeof(Light));
		C<Light>("3D Root/CeilingLight").type = LightType.Point;
		Controller("3D Root/Fly", 45f, 20f, 70f, Cam, typeof(NavWheel), typeof(NavSlider), typeof(FlyLook), typeof(SSAOEffect), typeof(AdjustQuality), typeof(AdjustSettings));
		Set(C<FlyLook>("3D Root/Fly"), "m_cameraTransform", G("3D Root/Fly").transform, "m_lightTransform", G("3D Root/DirLight").transform,
			"m_deltaLightEuler", new Vector3(50f, 30f, 0f));
		Controller("3D Root/First", 60f, 30f, 80f, typeof(NavWheel), typeof(NavSlider), typeof(FPSInputControllerMod));
		Obj("3D Root/First/Camera", Cam, typeof(KeyboardLook)).transform.localPosition = new Vector3(0f, 1.6f, 0f);
		Objs("3D Root", "Male Female", typeof(NavWheel), typeof(ThirdPersonControllerMod));
		foreach (string walker in new[] { "First", "Male", "Female" })	// a person's width, height and step
			Set(C<CharacterController>("3D Root/" + walker), "radius", 0.3f, "height", 1.8f, "stepOffset", 0.3f);
		Obj("3D Root/ThirdCam", Cam);
		Obj("3D Root/MediaCam", Cam);

		// The load object: LoadLevel (its DbProductLoader and ItemInfoLoader come with it) and
		// the log upload.
		Obj("LoadObject", typeof(LoadLevel), typeof(UploadData));

		// 2D: UI cameras, the loading screen, overlays, the level popup, the menus and the error box.
		Obj("2D Root", typeof(UIRoot), typeof(ActivateOnAwake));
		Obj("2D Root/MenuCam", Cam);
		Obj("2D Root/OverlayCam", Cam);
		Obj("2D Root/LoadCam", Cam);
		Obj("2D Root/LoadCam/Progress", typeof(UISlider));
		Obj("2D Root/LoadCam/Image", typeof(UITexture));
		Obj("2D Root/LoadCam/Cancel");
		Overlay3d("2D Root/Overlay3d", false);
		Overlay3d("2D Root/Overlay3dMobile", true);
		foreach (string p in new[] { "Media", "MediaMobile" })
		{
			Obj("!2D Root/" + p, typeof(OverlayMediaView));
			Obj("2D Root/" + p + "/Menu");
			Set(C<OverlayMediaView>("2D Root/" + p), "m_menuButton", "2D Root/" + p + "/Menu");
		}
		Obj("!2D Root/Loading");
		Obj("2D Root/Loading/Cancel");
		Label("2D Root/Loading/Items", "", 300);
		Obj("2D Root/Loading/Items", typeof(InfoWatcher));
		Obj("!2D Root/SigningIn");
		Obj("2D Root/SigningIn/Spinner", Spr, typeof(RotateObject));
		Obj("2D Root/IncompBox", typeof(IncompBox));
		Label("2D Root/IncompBox/Message", "");
		Obj("2D Root/IncompBox/Continue", typeof(ButtonTransition));
		Obj("2D Root/IncompBox/AppStore", typeof(LaunchUrl));
		Obj("!2D Root/Disclaimer", typeof(DisclaimerView));
		Label("2D Root/Disclaimer/Body", "");
		Obj("2D Root/Disclaimer/OK");
		Obj("2D Root/LevelPopup", typeof(UIPopupList), typeof(PopuplistManager), Btn);
		Label("2D Root/LevelPopup/Label", "");
		Obj("2D Root/LevelPopup/Button", Spr).GetComponent<UISprite>().border = new Vector4(12f, 12f, 12f, 12f);
		Obj("2D Root/ErrorBox", typeof(ErrorBox));
		Label("2D Root/ErrorBox/Title", "");
		Label("2D Root/ErrorBox/Message", "");
		Obj("2D Root/ErrorBox/Button", typeof(ButtonTransition));
		BuildMenus();

		// Fields of the 2D objects
		Set(C<ActivateOnAwake>("2D Root"), "m_gameobjectsToActivate", new object[] { "2D Root/Menus" },
			"m_gameobjectsToDeactivate", new object[] { "2D Root/ErrorBox", "2D Root/IncompBox" });
		Set(C<IncompBox>("2D Root/IncompBox"), "m_errorMessage", "IncompBox/Message", "m_continueButton", "IncompBox/Continue",
			"m_appstoreButton", "IncompBox/AppStore");
		Set(C<LaunchUrl>("IncompBox/AppStore"), "m_urlType", UrlManager.LaunchUrlType.AppStore);
		Set(C<ButtonTransition>("IncompBox/Continue"), "m_from", "2D Root/IncompBox", "m_transition", ButtonTransition.TransitionType.SlideDown);
		Set(C<DisclaimerView>("2D Root/Disclaimer"), "m_okButton", "Disclaimer/OK", "m_disclaimerBody", "Disclaimer/Body");
		Set(C<ErrorBox>("2D Root/ErrorBox"), "m_errorTitle", "ErrorBox/Title", "m_errorMessage", "ErrorBox/Message", "m_button", "ErrorBox/Button");
		// The box's button slides its box away and destroys it (the boxes shown are clones).
		Set(C<ButtonTransition>("ErrorBox/Button"), "m_from", "2D Root/ErrorBox", "m_transition", ButtonTransition.TransitionType.SlideDown,
			"m_destroyFromAtEnd", true);
		var popup = C<UIPopupList>("2D Root/LevelPopup");
		popup.font = m_font;
		popup.textLabel = C<UILabel>("LevelPopup/Label");
		Set(C<PopuplistManager>("2D Root/LevelPopup"), "m_levelChooserButton", "LevelPopup/Button");
		Set(C<InfoWatcher>("2D Root/Loading/Items"), "m_infoType", InfoWatcher.InfoTypeEnum.NumItemsLoaded, "m_bundleLoader", "LoadObject");

		Set(C<LoadLevel>("LoadObject"), "m_levelList", "2D Root/LevelPopup", "m_progressBar", "LoadCam/Progress",
			"m_loadingImage", "LoadCam/Image", "m_cancelLoadLevelButton", "LoadCam/Cancel", "m_cancelLoadFurnitureButton", "Loading/Cancel",
			"m_activationScript", "ActivationObject", "m_loadingCamera", "2D Root/LoadCam");

		Set(C<ActivationScript>("ActivationObject"),
			"m_3dRoot", "3D Root", "m_2dRoot", "2D Root", "m_loadingCamera", "2D Root/LoadCam", "m_menuCamera", "2D Root/MenuCam",
			"m_mediaViewCamera", "3D Root/MediaCam", "m_overlayCamera", "2D Root/OverlayCam",
			"m_menuPanelsParent", "2D Root/Menus", "m_menuNoProject", "Menus/NoProject", "m_menuActiveProject3dView", "Menus/Project3d",
			"m_menuActiveProjectMediaView", "Menus/ProjectMedia", "m_menuFlash", "Menus/Flash", "m_menuFlashAbout", "Menus/About",
			"m_menuBecomeVip", "Menus/BecomeVip", "m_menuNotSignedIn", "Menus/NotSignedIn", "m_becomeVipBackTransition", "BecomeVip/Back",
			"m_overlayIpad3dControls", "2D Root/Overlay3d", "m_overlayIphone3dControls", "2D Root/Overlay3dMobile",
			"m_overlayIpadMediaView", "2D Root/Media", "m_overlayIphoneMediaView", "2D Root/MediaMobile",
			"m_overlayLoadingFurniture", "2D Root/Loading", "m_overlayIncompBox", "2D Root/IncompBox",
			"m_overlaySigningInMessage", "2D Root/SigningIn", "m_overlayDisclaimer", "2D Root/Disclaimer",
			"m_firstPersonController", "3D Root/First", "m_maleController", "3D Root/Male", "m_femaleController", "3D Root/Female",
			"m_flyController", "3D Root/Fly", "m_thirdPersonCamera", "3D Root/ThirdCam", "m_firstPersonCamera", "3D Root/First/Camera",
			"m_flyCamera", "3D Root/Fly", "m_ceilingLight", "3D Root/CeilingLight", "m_directionalLight", "3D Root/DirLight",
			"m_loadObject", "LoadObject", "m_localization", "Localization");
		WireButtons(C<ActivationScript>("ActivationObject"));

		// Buttons named by a language key show that key's text.
		foreach (var kv in m_objs)
		{
			if (Array.IndexOf(Localized, kv.Value.name) >= 0 && kv.Value.GetComponent<UILabel>() == null && kv.Key != "2D Root/Menus/" + kv.Value.name)
			{
				kv.Value.AddComponent<UILabel>().font = m_font;
				kv.Value.AddComponent<UILocalize>();
			}
		}

		// Woken in this order: the languages (asked for at once), the 3D controllers, the load object
		// (its bundle loader is watched by the item counters), the 2D root (ActivationScript wants
		// its menu panels awake and active), then ActivationScript. All are active before the first
		// Awake, so the overlays find ActivationScript and see its first layout; the list panels are
		// hidden at rest and wake when shown.
		return new[] { "Localization", "3D Root", "LoadObject", "2D Root", "ActivationObject" };
	}

	void BuildMenus()
	{
		const string M = "2D Root/Menus";
		Obj("!" + M);

		// No project: the start menu. Sign-in dependent buttons switch with ObjectStateManager.
		Obj(M + "/NoProject", typeof(ObjectStateManager));
		Label(M + "/NoProject/Title", "Menu");
		Obj(M + "/NoProject/Buttons", typeof(UITable));
		Objs(M + "/NoProject/Buttons", "SignIn SignOut Projects Demo Language About SignUp Account Web Store ClearCache");
		Obj(M + "/NoProject/Buttons/SignOut", typeof(SignOut));
		foreach (string b in new[] { "Projects", "Account", "SignOut" }) G(M + "/NoProject/Buttons/" + b).SetActive(false);
		foreach (string b in new[] { "SignUp", "Account", "Web", "Store" }) G(M + "/NoProject/Buttons/" + b).AddComponent<LaunchUrl>();
		Obj(M + "/NoProject/Buttons/ClearCache", typeof(ClearCache));
		Set(C<LaunchUrl>("NoProject/Buttons/SignUp"), "m_urlType", UrlManager.LaunchUrlType.SignUp);
		Set(C<LaunchUrl>("NoProject/Buttons/Account"), "m_urlType", UrlManager.LaunchUrlType.MyAccount);
		Set(C<LaunchUrl>("NoProject/Buttons/Web"), "m_urlType", UrlManager.LaunchUrlType.WebSite);
		Set(C<LaunchUrl>("NoProject/Buttons/Store"), "m_urlType", UrlManager.LaunchUrlType.AppStore);
		Set(G("NoProject/Buttons/Web").AddComponent<Activator>(), "m_mobileGameobject", false);
		Set(G("NoProject/Buttons/Store").AddComponent<Activator>(), "m_mobileGameobject", true);
		Label(M + "/NoProject/Email", "-", 400);
		Label(M + "/NoProject/Env", "", 400);
		Label(M + "/NoProject/Version", "", 400);
		Obj(M + "/NoProject/Email", typeof(InfoWatcher));
		Obj(M + "/NoProject/Env", typeof(InfoWatcher));
		Obj(M + "/NoProject/Version", typeof(InfoWatcher));
		Set(C<InfoWatcher>("NoProject/Email"), "m_infoType", InfoWatcher.InfoTypeEnum.SignedInEmail);
		Set(C<InfoWatcher>("NoProject/Env"), "m_infoType", InfoWatcher.InfoTypeEnum.Environment);
		Set(C<InfoWatcher>("NoProject/Version"), "m_infoType", InfoWatcher.InfoTypeEnum.VersionString);
		Set(C<ObjectStateManager>("Menus/NoProject"), "m_tableOfObjects", "NoProject/Buttons", "m_toggleWhenSignedIn",
			new object[] { "NoProject/Buttons/SignIn", "NoProject/Buttons/SignOut", "NoProject/Buttons/Projects", "NoProject/Buttons/Account" });

		// Sign in form
		Obj(M + "/SignIn", typeof(SignInView));
		foreach (string f in new[] { "Email", "Password" })
		{
			Obj(M + "/SignIn/" + f, typeof(UIInput), typeof(SaveInputOnSignIn));
			var l = Label(M + "/SignIn/" + f + "/Label", f == "Email" ? "E-mail" : "Password");
			C<UIInput>("SignIn/" + f).label = l;
		}
		C<UIInput>("SignIn/Password").isPassword = true;
		Set(C<SaveInputOnSignIn>("SignIn/Email"), "m_playerPrefsType", SaveInputOnSignIn.PlayerPrefsEnum.UserEmail);
		Set(C<SaveInputOnSignIn>("SignIn/Password"), "m_playerPrefsType", SaveInputOnSignIn.PlayerPrefsEnum.UserPassword, "m_clearOnSignOut", true);
		Obj(M + "/SignIn/Button");
		Label(M + "/SignIn/Facebook", "SignInFacebook");
		Obj(M + "/SignIn/Facebook", typeof(UILocalize));
		Label("!" + M + "/SignIn/Loading", "...");
		Label("!" + M + "/SignIn/Error", "");
		Obj(M + "/SignIn/Error", typeof(UILocalize));
		Obj(M + "/SignIn/Back", typeof(ButtonTransition));
		Set(C<SignInView>("Menus/SignIn"), "m_signInButton", "SignIn/Button", "m_email", "SignIn/Email", "m_password", "SignIn/Password",
			"m_loadingMessage", "SignIn/Loading", "m_errorMessage", "SignIn/Error", "m_backButton", "SignIn/Back");

		// The three lists
		ListMenu(M + "/Projects", typeof(XmlListLoader), "Projects", "%NAME%", "ProjectItem");
		Objs(M + "/Projects", "Cancel");
		foreach (string s in new[] { "Loading", "NoProjects", "Error" }) Obj("!" + M + "/Projects/" + s);
		Set(C<XmlListLoader>("Menus/Projects"), "m_listType", UrlManager.ListType.UserProjectList, "m_dynamicListTarget", "Menus/Projects",
			"m_loadLevelTarget", "LoadObject", "m_loadingSign", "Projects/Loading", "m_noprojectsSign", "Projects/NoProjects",
			"m_errorSign", "Projects/Error", "m_cancelLoadButton", "Projects/Cancel");
		// The sign-in and sign-out buttons also let the project list load again (their button messages),
		// so the next account gets its own list.
		foreach (string b in new[] { "SignIn/Button", "NoProject/Buttons/SignOut" }) OnClick(b, go => C<XmlListLoader>("Menus/Projects").AllowReload());
		ListMenu(M + "/Levels", typeof(LevelListGetter), "Levels", "%NAME%", "ListItem");
		Set(C<LevelListGetter>("Menus/Levels"), "m_loadLevel", "LoadObject", "m_activationScript", "ActivationObject");
		ListMenu(M + "/Languages", typeof(LanguageListGetter), "Language", null, "ListItem");
		Set(C<LanguageListGetter>("Menus/Languages"), "m_localization", "Localization", "m_backButton", "Languages/Back");

		// The open project's menu; the planner button shows for planners only.
		Obj(M + "/Project3d", typeof(ObjectStateManager));
		Label(M + "/Project3d/Title", "", 400);
		Label(M + "/Project3d/Items", "", 400);
		Obj(M + "/Project3d/Title", typeof(InfoWatcher));
		Obj(M + "/Project3d/Items", typeof(InfoWatcher));
		Set(C<InfoWatcher>("Project3d/Title"), "m_infoType", InfoWatcher.InfoTypeEnum.ProjectTitle);
		Set(C<InfoWatcher>("Project3d/Items"), "m_infoType", InfoWatcher.InfoTypeEnum.NumItemsLoaded, "m_bundleLoader", "LoadObject");
		Obj(M + "/Project3d/Buttons", typeof(UITable));
		Objs(M + "/Project3d/Buttons", "View3d Media Levels Language Planner About Close");
		G(M + "/Project3d/Buttons/Planner").SetActive(false);
		Set(G("Project3d/Buttons/Levels").AddComponent<LoadedListSetter>(), "m_targetList", "Menus/Levels", "m_nameTag", "Levels");
		Set(C<ObjectStateManager>("Menus/Project3d"), "m_tableOfObjects", "Project3d/Buttons",
			"m_toggleWhenPlanner", new object[] { "Project3d/Buttons/Planner" });

		// Media, flash, about, become-VIP and not-signed-in menus
		Objs(M + "/ProjectMedia", "View Menu3d");
		Objs(M + "/Flash", "Back");
		Obj(M + "/About", typeof(BuildDate));
		Label(M + "/About/Build", "");
		Label(M + "/About/Version", "", 400);
		Obj(M + "/About/Version", typeof(InfoWatcher));
		Set(C<InfoWatcher>("About/Version"), "m_infoType", InfoWatcher.InfoTypeEnum.VersionString);
		Obj(M + "/About/Back", typeof(ButtonTransition));
		Set(C<BuildDate>("Menus/About"), "m_label", "About/Build");
		Obj(M + "/BecomeVip/Pricing", typeof(LaunchUrl));
		Set(C<LaunchUrl>("BecomeVip/Pricing"), "m_urlType", UrlManager.LaunchUrlType.PlansAndPricing);
		Obj(M + "/BecomeVip/Back", typeof(ButtonTransition));
		Objs(M + "/NotSignedIn", "SignIn Back");
		Obj(M + "/NotSignedIn/SignUp", typeof(LaunchUrl));
		Set(C<LaunchUrl>("NotSignedIn/SignUp"), "m_urlType", UrlManager.LaunchUrlType.SignUp);

		// Slides between menus; each back button starts out leading to the menu it belongs under.
		Transition("NoProject/Buttons/SignIn", "Menus/NoProject", "Menus/SignIn", "SignIn/Back");
		Transition("NoProject/Buttons/Projects", "Menus/NoProject", "Menus/Projects", "Projects/Back", "DisplayList");
		Transition("NoProject/Buttons/Language", "Menus/NoProject", "Menus/Languages", "Languages/Back", "DisplayList");
		Transition("NoProject/Buttons/About", "Menus/NoProject", "Menus/About", "About/Back");
		Set(C<ButtonTransition>("NoProject/Buttons/About"), "m_callAtStartOnTo", "UpdateBuildLabel");
		Transition("Project3d/Buttons/Levels", "Menus/Project3d", "Menus/Levels", "Levels/Back", "DisplayList");
		Transition("Project3d/Buttons/Language", "Menus/Project3d", "Menus/Languages", "Languages/Back", "DisplayList");
		Transition("Project3d/Buttons/About", "Menus/Project3d", "Menus/About", "About/Back");
		Set(C<ButtonTransition>("Project3d/Buttons/About"), "m_callAtStartOnTo", "UpdateBuildLabel");
		Transition("NotSignedIn/SignIn", "Menus/NotSignedIn", "Menus/SignIn", "SignIn/Back");
		foreach (string m in new[] { "SignIn", "Projects", "Languages", "About" }) Transition(m + "/Back", "Menus/" + m, "Menus/NoProject", null, null, false);
		Transition("Levels/Back", "Menus/Levels", "Menus/Project3d", null, null, false);
		Transition("BecomeVip/Back", "Menus/BecomeVip", "Menus/NoProject", null, null, false);
	}

	/// The buttons whose click calls an ActivationScript method (the scene's button messages).
	void WireButtons(ActivationScript act)
	{
		OnClick("NoProject/Buttons/Demo", go => act.LoadDemoProject());
		OnClick("SignIn/Facebook", go => SignInManager.Instance.SignInWithFacebook());
		OnClick("Project3d/Buttons/View3d", act.SwitchTo3dView);
		OnClick("Project3d/Buttons/Media", act.SwitchToMediaView);
		OnClick("Project3d/Buttons/Planner", go => act.LaunchHomeDesigner());
		OnClick("Project3d/Buttons/Close", act.SwitchToNoProjectMenu);
		OnClick("ProjectMedia/View", act.SwitchToMediaView);
		OnClick("ProjectMedia/Menu3d", act.SwitchTo3dMenu);
		OnClick("Flash/Back", act.SwitchToPreviousMenuMode);
		OnClick("NotSignedIn/Back", act.SwitchToNoProjectMenu);
		OnClick("Overlay3d/Menu", act.SwitchTo3dMenu);
		OnClick("Overlay3dMobile/Menu", act.SwitchTo3dMenu);
		OnClick("2D Root/Media/Menu", act.SwitchToMediaMenu);
		OnClick("MediaMobile/Menu", act.SwitchToMediaMenu);
	}

	/// The product viewer: LoadProduct on the fly camera-controller, with its bundle loader and
	/// the log upload, and the light the fly view turns.
	string[] BuildProduct()
	{
		Obj("Light", typeof(Light));
		Controller("LoadObject", 45f, 20f, 70f, Cam, typeof(NavWheel), typeof(NavSlider), typeof(FlyLook), typeof(BundleLoader), typeof(LoadProduct), typeof(UploadData));
		G("LoadObject").tag = "MainCamera";
		// Products are small: the orbit may come down to half a metre above their centre.
		Set(C<FlyLook>("LoadObject"), "m_cameraTransform", G("LoadObject").transform, "m_lightTransform", G("Light").transform,
			"m_deltaLightEuler", new Vector3(50f, 30f, 0f), "m_minHeight", 0.5f);
		return new[] { "Light", "LoadObject" };
	}

	/// The bundle viewer: LoadAssetBundle with its bundle loader, and the main camera.
	string[] BuildBundle()
	{
		Obj("Main Camera", Cam).tag = "MainCamera";
		Obj("LoadObject", typeof(BundleLoader), typeof(LoadAssetBundle));
		return new[] { "Main Camera", "LoadObject" };
	}

	string[] BuildPopup()
	{
		Obj("Popup", typeof(PopupExample));
		C<PopupExample>("Popup").onPick = Say;
		return new[] { "Popup" };
	}
}
