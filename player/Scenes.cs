// The start's part of Unity: builds the loader scene and MainSceneV2 in code, with the app's
// components created and wired as the Unity scene would have them. No scene file is written.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Player {
    /// <summary>
    /// Register hands the engine one builder per scene name. The builders make the objects of a
    /// scene, and in BuildMain the order of steps matters where one object's handler or reference
    /// needs another to exist first.
    /// </summary>
    static class Scenes {
        // One panel a karaoke step, in the order of UIManager.ScreenState.
        static readonly string[] panelNames = { "KaraokeIntro", "Terms", "Instructions", "Record", "Review", "DataWarning", "FormName", "FormGender", "FormDistrict", "FormEmail", "Final" };
        /// <summary>
        /// Names only. Program copies these files into Application.dataPath, and AppManager
        /// receives them as festivalClipPaths.
        /// </summary>
        internal static readonly string[] FestivalClips = { "festival_half1.mp4", "festival_half2.mp4" };

        public static void Register(bool festival) {
            Engine.RegisterScene("Loader", () => new GameObject("SceneLoader").AddComponent<SceneLoader>());
            // The festival flag is captured, so each load of MainSceneV2 builds the scene again
            // with the same setting.
            Engine.RegisterScene("MainSceneV2", () => BuildMain(festival));
        }

        static GameObject Make(string name, Transform parent, bool active = true) {
            var go = new GameObject(name);
            if (parent != null)
                go.transform.SetParent(parent);
            // Active is set after parenting. An inactive object and all its children are skipped
            // by App.Active, so they can be neither shown nor clicked.
            go.activeSelf = active;
            return go;
        }

        static T Make<T>(string name, Transform parent) where T : Component, new() {
            return Make(name, parent).AddComponent<T>();
        }

        static TextMeshProUGUI Text(string name, Transform parent, string text = "") {
            var t = Make<TextMeshProUGUI>(name, parent);
            t.text = text;
            return t;
        }

        static Button Button(string name, Transform parent, UnityAction onClick) {
            var b = Make<Button>(name, parent);
            b.onClick.AddListener(onClick);
            return b;
        }

        /// <summary>
        /// The TMP_InputField and the app's InputField sit on one object: the player's type and
        /// submit commands drive the TMP_InputField found by the object's name, and the InputField
        /// holds the callback.
        /// </summary>
        static InputField Field(string name, Transform parent, UnityAction callback) {
            var go = Make(name, parent);
            var input = go.AddComponent<TMP_InputField>();
            var field = go.AddComponent<InputField>();
            field.tmpInput = input;
            field.callback = new UnityEvent();
            field.callback.AddListener(callback);
            return field;
        }

        /// <summary>
        /// Each tab object is named after its label, keeps its position as index and carries a
        /// Label text child. Only the first tab of a group with an action starts selected, so Menu
        /// starts on Intro while Gender and Districts start with none.
        /// </summary>
        static TabGroup Tabs(string name, Transform parent, IList<string> labels, Func<int, UnityAction> action) {
            var group = Make<TabGroup>(name, parent);
            group.tabButtons = labels.Select((label, i) => {
                var tab = Make<TabButton>(label, group.transform);
                tab.anim = tab.gameObject.AddComponent<Animator>();
                tab.index = i;
                tab.startState = action != null && i == 0;
                tab.label = Text("Label", tab.transform, label);
                tab.actionWhenPressed = new UnityEvent();
                if (action != null)
                    tab.actionWhenPressed.AddListener(action(i));
                return tab;
            }).ToArray();
            return group;
        }

        static RenderTexture Target() {
            // 1280x720 with a 24-bit depth buffer; each video player gets its own texture.
            return new RenderTexture(1280, 720, 24);
        }

        static void BuildMain(bool festival) {
            // The app root: AppManager, its cameras, sound and players.
            var appRoot = Make("AppManager", null);
            var app = appRoot.AddComponent<AppManager>();
            app.isFestival = festival;
            app.cameraPreview = Make<CameraPreviewTex>("CameraPreview", appRoot.transform);
            app.audioPlayer = Make<AudioSource>("AudioPlayer", appRoot.transform);
            app.microphoneSource = Make<AudioSource>("Microphone", appRoot.transform);
            app.recordingCamera = Make<Camera>("RecordingCamera", appRoot.transform);
            app.screenshotCamera = Make<Camera>("ScreenshotCamera", appRoot.transform);
            app.screenshotCamera.backgroundColor = new Color(0.93f, 0.11f, 0.25f);
            app.userClipCamera = Make<Camera>("UserClipCamera", appRoot.transform);
            app.userClipVideoPlayer = Make<VideoPlayer>("UserClipPlayer", appRoot.transform);
            app.userClipVideoPlayer.targetTexture = Target();
            app.userClipAudioSource = app.userClipVideoPlayer.gameObject.AddComponent<AudioSource>();
            // 600 frames at 30 frames a second make a 20-second clip.
            app.fullVideoclip = new VideoClip { name = "karaoke", frameCount = 600, frameRate = 30 };
            // Festival clips are not given as clips but as file paths, through festivalClipPaths
            // below.
            app.videoclipsFestival = new VideoClip[0];
            app.festivalClipPaths = FestivalClips;
            app.screenShots = new List<Texture2D>();

            // The canvas: UIManager and every screen.
            var canvas = Make("Canvas", null);
            var ui = canvas.AddComponent<UIManager>();
            var c = canvas.transform;

            ui.menuBarAnim = Make<Animator>("MenuBar", c);
            // The lambda captures each tab's own i, so Intro calls MenuTabPressed(0), Karaoke 1
            // and Stats 2.
            ui.menuTabGroup = Tabs("Menu", ui.menuBarAnim.transform, new[] { "Intro", "Karaoke", "Stats" }, i => () => ui.MenuTabPressed(i));

            var intro = Make("IntroArea", c);
            ui.introAreaObj = (RectTransform)intro.transform;
            ui.introScreenAnim = intro.AddComponent<Animator>();
            ui.warningLabel = Text("Warning", intro.transform);
            var start = Button("Start", intro.transform, () => ui.NextButtonPressed(false)).gameObject;
            // The intro animation reveals Start once the animator has Ready.
            start.SetActive(false);
            // Runs on every parameter change, so each change checks Ready again and can also hide
            // Start.
            ui.introScreenAnim.onChanged = (anim, parameter) => start.SetActive(anim.GetBool("Ready"));
            var link = Text("Link", intro.transform, "Ao participar aceita os <link=\"https://example.com/termos\">termos e condições</link>.");
            // The hyperlink handler is given the same text component that holds the link markup.
            link.gameObject.AddComponent<OpenHyperlinks>().text = link;
            ui.polaroidScrollAnim = Make<Animator>("Gallery", intro.transform);
            ui.galleryContainer = (RectTransform)Make("GalleryContainer", ui.polaroidScrollAnim.transform).transform;
            // Made at the root rather than inside the gallery, then passed to Engine.MakePrefab
            // and used as the gallery's prefab.
            var polaroid = Make<GalleryPolaroid>("Polaroid", null);
            polaroid.rt = (RectTransform)polaroid.transform;
            polaroid.btn = polaroid.gameObject.AddComponent<Button>();
            polaroid.img = polaroid.gameObject.AddComponent<RawImage>();
            Engine.MakePrefab(polaroid.gameObject);
            ui.galleryPrefab = polaroid;

            // The karaoke and stats areas start inactive, so only the intro area and the menu are
            // visible at first.
            var karaoke = Make("KaraokeArea", c, false);
            ui.karaokeAreaObj = (RectTransform)karaoke.transform;
            ui.karaokeScreensAnim = Make<Animator>("KaraokeScreens", karaoke.transform);
            // All panels start inactive, and the Step handler below activates one at a time; a
            // Step outside 0 to 10 leaves all of them hidden.
            var panels = panelNames.Select(n => Make(n, ui.karaokeScreensAnim.transform, false).transform).ToArray();
            // Stands for the animator controller: Step shows its panel.
            ui.karaokeScreensAnim.onChanged = (anim, parameter) => {
                // Other parameters of this animator change no panel.
                if (parameter == "Step")
                    for (int i = 0; i < panels.Length; i++)
                        panels[i].gameObject.SetActive(i == anim.GetInteger("Step"));
            };
            // Skip passes true to the same method that Next calls with false.
            UnityAction next = () => ui.NextButtonPressed(false);
            UnityAction skip = () => ui.NextButtonPressed(true);
            Text("Text", panels[0], "Cante connosco! Grave a sua participação no karaoke.");
            Button("Next", panels[0], next);
            Text("Text", panels[1], "Termos e condições de participação.");
            Button("Next", panels[1], next);
            ui.instructionsAnim = Make<Animator>("Instructions", panels[2]);
            Text("Text", panels[2], "Escolha a câmara e o microfone, carregue em gravar e cante.");
            Button("Next", panels[2], next);

            var record = panels[3];
            ui.recordingPanel = record.gameObject.AddComponent<RecordingPanel>();
            ui.recordingAnim = record.gameObject.AddComponent<Animator>();
            // The picker shows while the recording animator has Dropdown and not Done.
            var picker = Make("Picker", record, false);
            // The picker shows only while Dropdown is set and Done is not, so its Done button can
            // be reached only in that state.
            ui.recordingAnim.onChanged = (anim, parameter) => picker.SetActive(anim.GetBool("Dropdown") && !anim.GetBool("Done"));
            ui.videoDropdown = Make<TMP_Dropdown>("Camera", picker.transform);
            ui.audioDropDown = Make<TMP_Dropdown>("Microphone", picker.transform);
            ui.defaultVidIcon = new Sprite();
            ui.defaultAudioIcon = new Sprite();
            ui.selfieCamAnim = Make<Animator>("SelfieCam", record);
            var cameraView = Make<RawImage>("CameraView", ui.selfieCamAnim.transform);
            app.camRenderTexSource = cameraView;
            app.cameraPreview.rawImages = new[] { cameraView };
            app.cameraPreview.aspectFitters = new[] { cameraView.gameObject.AddComponent<AspectRatioFitter>() };
            app.videoPlayer = Make<VideoPlayer>("KaraokeVideo", record);
            app.videoPlayer.targetTexture = Target();
            // Stands for the countdown animation and its two events.
            Button("Record", record, () => {
                ui.recordingPanel.CountdownStarted();
                // RecordingStart fires three simulated seconds after the click. "click Record"
                // advances only two, so it has not fired when that command returns, but it has
                // after the next command or "wait 1".
                Engine.After(3f, ui.recordingPanel.RecordingStart);
            });
            // Done lives inside the picker, so it shares the picker's visibility.
            Button("Done", picker.transform, next);

            app.userVideo = Make<VideoPlayer>("UserVideo", panels[4]);
            app.userVideo.targetTexture = Target();
            // Discard leads back to the instructions instead of moving on.
            Button("Discard", panels[4], ui.BackToInstructionsBtnPressed);
            Button("Next", panels[4], next);
            Text("Text", panels[5], "Os seus dados serão usados apenas para esta campanha.");
            Button("Next", panels[5], next);

            ui.nomeField = Field("Name", panels[6], next);
            Button("Next", panels[6], next);
            Button("Skip", panels[6], skip);
            ui.generoTabGroup = Tabs("Gender", panels[7], new[] { "Masculino", "Feminino" }, null);
            ui.idadeField = Field("Age", panels[7], next);
            ui.idadeField.numberOfCharsVerification = 1;
            Button("Next", panels[7], next);
            Button("Skip", panels[7], skip);

            var stats = Make("StatsArea", c, false);
            ui.statsAreaObj = (RectTransform)stats.transform;
            var statsScreen = stats.AddComponent<StatsScreen>();
            // The StatsScreen must exist before this line, because the district tabs take their
            // labels from it, so the tabs match the names the stats screen uses.
            ui.regionTabGroup = Tabs("Districts", panels[8], DistrictNames(statsScreen), null);
            Button("Next", panels[8], next);
            Button("Skip", panels[8], skip);
            statsScreen.barsContainer = (RectTransform)Make("Bars", stats.transform).transform;
            // A template made at the root and passed to MakePrefab, like the polaroid. Its fill
            // starts at 0, and because its name ends in Fill, Show prints it at every level.
            var bar = Make<StatBar>("StatBar", null);
            bar.anim = bar.gameObject.AddComponent<Animator>();
            bar.regionLabel = Text("Region", bar.transform);
            bar.percentLabel = Text("Percent", bar.transform);
            bar.barFill = Make<Image>("Fill", bar.transform);
            bar.barFill.fillAmount = 0;
            Engine.MakePrefab(bar.gameObject);
            statsScreen.prefab = bar;

            // Submitting the email field and pressing SendEmail call the same method.
            ui.emailField = Field("Email", panels[9], ui.SendEmailBtnPressed);
            ui.sendEmailBtn = Button("SendEmail", panels[9], ui.SendEmailBtnPressed);
            Button("Next", panels[9], next);
            Button("Restart", panels[9], ui.RestartAppBtnPressed);

            var final = panels[10];
            ui.finalScreenAnim = final.gameObject.AddComponent<Animator>();
            ui.uploadTextLabel = Text("UploadText", final);
            ui.uploadFill = Make<Image>("UploadFill", final);
            ui.uploadProgressLabel = Text("UploadProgress", final);
            app.screenshotfinalScreenSlot = Make<RawImage>("Screenshot", final);
            app.userScreenshotLabel = Text("ScreenshotLabel", final);
            // Four slots named Pose1 to Pose4.
            app.screenshotPoseSlots = Enumerable.Range(1, 4).Select(i => Make<RawImage>("Pose" + i, final)).ToArray();
            // Stays hidden until Save activates it.
            var saveAnim = Make("SaveAnim", final, false);
            saveAnim.AddComponent<Animator>();
            var saveTriggers = saveAnim.AddComponent<SaveAnimTriggers>();
            Text("Text", saveAnim.transform, "Guardado!");
            app.saveAnim = saveAnim;
            // The save animation plays for three seconds, then its event calls AnimEnded.
            Button("Save", final, () => {
                app.ShareScreenshotBtnPressed();
                saveAnim.SetActive(true);
                // AnimEnded comes three simulated seconds after Save, so it has run once the next
                // command has finished.
                Engine.After(3f, saveTriggers.AnimEnded);
            });
            Button("Review", final, ui.ReviewUserVideoBtnPressed);
            Button("Restart", final, app.RestartApp);
            ui.quitBtn = (RectTransform)Button("Quit", final, ui.QuitAppBtnPressed).transform;

            var toast = Make("Toast", c);
            ui.toastPanel = toast.AddComponent<CanvasGroup>();
            // Alpha 0 keeps the toast and its text out of App.Active until something raises the
            // alpha.
            ui.toastPanel.alpha = 0;
            ui.toastAnim = toast.AddComponent<Animator>();
            ui.toastText = Text("ToastText", toast.transform);
            ui.debugText = Text("DebugText", c);

            var dialog = Make("Dialog", c, false);
            ui.interactableToastPanel = dialog.AddComponent<CanvasGroup>();
            ui.interactableToastAnim = dialog.AddComponent<Animator>();
            ui.interactableToastTitle = Text("Title", dialog.transform);
            ui.interactableToastSubTitle = Text("Subtitle", dialog.transform);
            ui.interactableToastText = Text("Message", dialog.transform);
            // The Ok, Yes and No buttons start with listeners that do nothing.
            ui.interactableToastBtn = Button("Ok", dialog.transform, () => { });
            ui.interactableToastBtnText = Text("OkText", dialog.transform);
            ui.interactableToastBtnPositive = Button("Yes", dialog.transform, () => { });
            ui.interactableToastPositiveBtnText = Text("YesText", dialog.transform);
            ui.interactableToastBtnNegative = Button("No", dialog.transform, () => { });
            ui.interactableToastNegativeBtnText = Text("NoText", dialog.transform);
            // Stands for the dialog's animator: one button, or two with MultiAction.
            ui.interactableToastAnim.onChanged = (anim, parameter) => {
                // The handler sets the visibility of all six dialog parts on every parameter
                // change, not only when MultiAction changes.
                bool multi = anim.GetBool("MultiAction");
                ui.interactableToastBtn.gameObject.SetActive(!multi);
                ui.interactableToastBtnText.gameObject.SetActive(!multi);
                foreach (var part in new Component[] { ui.interactableToastBtnPositive, ui.interactableToastPositiveBtnText, ui.interactableToastBtnNegative, ui.interactableToastNegativeBtnText })
                    part.gameObject.SetActive(multi);
            };
        }

        // The districts as StatsScreen lists them.
        static List<string> DistrictNames(StatsScreen stats) {
            // Reflection reaches the private InitTotals and totalPopulationByRegion. If either is
            // renamed, GetMethod or GetField returns null and this line or the next throws. The
            // tabs follow the dictionary's key order.
            typeof(StatsScreen).GetMethod("InitTotals", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(stats, null);
            var totals = (Dictionary<string, int>)typeof(StatsScreen).GetField("totalPopulationByRegion", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(stats);
            return totals.Keys.ToList();
        }
    }
}
