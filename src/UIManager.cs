/*
 * Drives the app's screens as one persistent singleton: it switches between three areas (an intro
 * gallery of past recordings, a karaoke flow and a stats area), steps the karaoke flow through a
 * screen state machine, and shows toasts and dialogs. Assigning appCurrentArea activates the
 * matching area root, selects the menu tab, reloads the gallery when entering the intro, and
 * updates the menu bar. AdvanceScreenKaraoke moves currentState and writes it as the "Step"
 * integer on karaokeScreensAnim, so the ScreenState order has to match the animator's steps. Many
 * coroutines wait until their target object is active in the hierarchy before touching its
 * animator or image. AppManager.instance is read from Start onward, so it must exist by then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NatShareU;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using System.IO;
using UnityEngine.Networking;

/// <summary>
/// Scene-level UI controller; other code reaches it through the static instance property.
/// </summary>
public class UIManager : MonoBehaviour {
    #region Singleton
    private static UIManager _instance;
    public static UIManager instance {
        get { return _instance; }
    }

    /// <summary>
    /// The first instance is kept across scene loads; any later copy destroys its own GameObject
    /// and returns false, and Awake ignores that result.
    /// </summary>
    private bool SetupSingleton() {
        if (_instance == null) {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        } else if (this != _instance) {
            Destroy(gameObject);
            return false;
        }
        return true;
    }
    #endregion

    private void Awake() {
        SetupSingleton();
    }

    /// <summary>
    /// Start runs InitScene, which reads AppManager.instance through the gallery load and the
    /// dropdown setup, so that singleton must already be set.
    /// </summary>
    private void Start() {
        InitScene();
    }

    /// <summary>
    /// Going through the appCurrentArea setter rather than the field gives the intro its side
    /// effects: the area roots are toggled, the gallery is loaded and tab 0 is selected.
    /// </summary>
    public void InitScene() {
        appCurrentArea = AppState.INTRO;
        SetupDropDowns();
    }

    /// <summary>
    /// INTRO, KARAOKE and STATS are 0, 1 and 2, the same indices the setter passes to
    /// menuTabGroup.SelectIndex and MenuTabPressed receives.
    /// </summary>
    public enum AppState {
        NONE = -1,
        INTRO = 0,
        KARAOKE, 
        STATS
    }

    /// <summary>
    /// Several steps use currentState++, so the declared order is the flow order: INTRO(0) goes to
    /// TERMOS(1), then INSTRUCTIONS(2), and so on up to FINAL(10).
    /// </summary>
    public enum ScreenState {
        NONE = -1,
        INTRO = 0,
        TERMOS,
        INSTRUCTIONS,
        RECORD,
        REVIEW,
        DATA_WARNING,
        FORM_NOME,
        FORM_GENERO,
        FORM_CIDADE,
        FORM_EMAIL,
        FINAL
    }
    public Animator karaokeScreensAnim;
    public Animator recordingAnim;
    public Animator selfieCamAnim;
    public Animator instructionsAnim;
    /// <summary>
    /// Besides AdvanceScreenKaraoke, this is also set by MenuTabPressed,
    /// StartKaraokeScreensWhenActiveCR, EvaluateScreenFlowAfterRecording and ResetUI.
    /// </summary>
    public ScreenState currentState = ScreenState.NONE;

    /// <summary>
    /// Pool of gallery cells reused by LoadPolaroid; it grows up to five entries and is never
    /// shrunk.
    /// </summary>
    private List<GalleryPolaroid> galleryCells = new List<GalleryPolaroid>();

    [Header("Intro Screen")]
    public TextMeshProUGUI warningLabel;
    public Animator introScreenAnim;
    public Animator polaroidScrollAnim;
    public GalleryPolaroid galleryPrefab;
    public RectTransform galleryContainer;

    [Header("Screen Flow")]
    public RectTransform introAreaObj;
    public RectTransform karaokeAreaObj;
    public RectTransform statsAreaObj;
    public Animator menuBarAnim;

    /// <summary>
    /// Starts at NONE so that no area counts as current until InitScene assigns one.
    /// </summary>
    private AppState _appCurrentArea = AppState.NONE;
    public AppState appCurrentArea {
        get {
            return _appCurrentArea;
        }
        // Runs in full even when the same value is assigned again, so each assignment of INTRO
        // reloads the gallery. The roots are toggled before the switch so that the coroutines
        // started there can later find their objects active.
        set {
            _appCurrentArea = value;
            introAreaObj.gameObject.SetActive(_appCurrentArea == AppState.INTRO);
            karaokeAreaObj.gameObject.SetActive(_appCurrentArea == AppState.KARAOKE);
            statsAreaObj.gameObject.SetActive(_appCurrentArea == AppState.STATS);
            switch (_appCurrentArea) {
                case AppState.INTRO:
                    LoadPolaroid();
                    menuTabGroup.SelectIndex(0);
                    break;
                case AppState.KARAOKE:
                    menuTabGroup.SelectIndex(1);
                    break;
                case AppState.STATS:
                    menuTabGroup.SelectIndex(2);
                    break;
            }
            EvaluateMenubarVisbility();
        }
    }

    /// <summary>
    /// Reloads save data and disables every cell. It then fills one cell for each saved video whose
    /// file and thumbnail exist, up to five, and tints the cells that were not refilled grey. Index
    /// i walks the saved path arrays, and currentPolaroidCount counts the cells filled so far.
    /// </summary>
    private void LoadPolaroid() {
        bool shouldShowPolaroid = false;
        AppManager.instance.LoadSaveData();
        for (int i = 0; i < galleryCells.Count; i++) {
            galleryCells[i].btn.interactable = false;
        }
        if (AppManager.instance.savedVideoPaths != null) {
            int currentPolaroidCount = 0;
            // A first saved path of five characters or fewer hides the recordings, even when later
            // entries are valid.
            shouldShowPolaroid = AppManager.instance.savedVideoPaths.Length > 0 ? AppManager.instance.savedVideoPaths[0].Length > 5 : false;
            for (int i = 0; i < AppManager.instance.savedVideoPaths.Length; i++) {
                // The check runs before a sixth cell would be filled: with eight valid entries the
                // loop stops once the count reaches 5.
                if (currentPolaroidCount > 4) {
                    break;
                }
                string vidPath = AppManager.instance.savedVideoPaths[i];
                if (!String.IsNullOrEmpty(vidPath)) {
                    Debug.Log("vidPath " + i + " : " + vidPath);
                    if (!File.Exists(vidPath)) {
                        // Retries with backslashes. For example, "C:/a//b.mp4" becomes
                        // "C:\a\\b.mp4" and then "C:\a\b.mp4", and this converted path is the one
                        // the cell uses from here on.
                        vidPath = vidPath.Replace("/", "\\");
                        vidPath = vidPath.Replace("\\\\", "\\");
                        if (!File.Exists(vidPath)) {
                            Debug.LogError("Couldn't find vid at path: " + vidPath);
                            continue;
                        }
                    }
                    // The thumbnail path is taken at the same index as the video. A video with no
                    // thumbnail entry, or an empty one, is skipped without using up a cell.
                    if (AppManager.instance.savedThumbPaths.Length - 1 >= i) {
                        string thumbPath = AppManager.instance.savedThumbPaths[i];
                        if (!String.IsNullOrEmpty(thumbPath)) {
                            if (!File.Exists(thumbPath)) {
                                Debug.LogError("NO THUMB @ path: " + thumbPath);
                                continue;
                            }
                            currentPolaroidCount++;
                            GalleryPolaroid cell = null;
                            // Cells are matched by shown count, not by saved-path index i, so
                            // earlier cells are reused and new ones are created only past the
                            // current list length.
                            if (galleryCells.Count >= currentPolaroidCount) {
                                cell = galleryCells[currentPolaroidCount - 1];
                            } else {
                                cell = Instantiate(galleryPrefab, galleryContainer);
                                galleryCells.Add(cell);
                            }
                            // The tilt follows the saved index i, not the cell position: odd i
                            // gives -2 degrees and even i gives 3 degrees.
                            bool flipAspect = i % 2 != 0;
                            cell.rt.localEulerAngles = new Vector3(0, 0, flipAspect ? -2f : 3f);

                            // On Android and iOS a video-frame thumbnail coroutine is started as
                            // well as the file-thumbnail one; each of them assigns
                            // cell.img.texture once the image is active.
                            if (isMobilePlatform) {
                                StartCoroutine(LoadPolaroidImagesCR(vidPath, cell));
                            }

                            StartCoroutine(LoadPolaroidImagesStandaloneCR(vidPath, thumbPath, cell));

                            // Cells are reused, so listeners left from an earlier load are removed
                            // before the one for this video is added.
                            cell.btn.onClick.RemoveAllListeners();
                            // vidPath is declared inside the loop, so each closure keeps the path
                            // of its own video. The handler opens that path with OpenInFileBrowser
                            // on macOS and with Application.OpenURL elsewhere.
                            cell.btn.onClick.AddListener(() => {
                                string path = vidPath;
                                path = path.Replace("\\", "/");

                                if (Directory.Exists(path)) {
                                    Debug.Log("Vid exists in mac path");
                                }

                                if (!path.StartsWith("\"")) {
                                    path = "\"" + path;
                                }
                                if (!path.EndsWith("\"")) {
                                    path = path + "\"";
                                }

                                if (OpenInFileBrowser.IsInMacOS) {
                                    OpenInFileBrowser.Open(vidPath);
                                } else {
                                    Application.OpenURL(vidPath);
                                }
                            });

                            cell.btn.interactable = true;
                        }
                    }
                }
            }
            if(currentPolaroidCount == 0) {
                shouldShowPolaroid = false;
            }
        }

        // Only one wait routine runs at a time. While one is pending, later loads start no new
        // one, and the pending routine keeps the shouldShowPolaroid value it was started with.
        if (initPolaroidsRoutine == null) {
            initPolaroidsRoutine = StartCoroutine(WaitForInitAndLoadPolaroidsCR(shouldShowPolaroid));
        }

        // 55/255 is about 0.216 on each channel, the tint for cells that show no recording.
        Color grey = new Color(55f / 255f, 55f / 255f, 55f / 255f);
        for (int i = 0; i < galleryCells.Count; i++) {
            if (galleryCells[i].btn.interactable) {
                galleryCells[i].img.color = Color.white;
            } else {
                galleryCells[i].img.color = grey;
            }
        }
    }

    /// <summary>
    /// Waits at least one end of frame, and then until the image is active. It then asks NatShare
    /// for a thumbnail of the video at 5f and assigns it to the cell.
    /// </summary>
    IEnumerator LoadPolaroidImagesCR(string vidPath, GalleryPolaroid cell) {
        yield return new WaitForEndOfFrame();
        while (!cell.img.gameObject.activeInHierarchy) {
            yield return new WaitForEndOfFrame();
        }

        // The texture of an earlier load is released; the prefab's own texture is kept.
        if (cell.img.texture != galleryPrefab.img.texture) {
            Destroy(cell.img.texture);
        }
        cell.img.texture = NatShare.GetThumbnail(vidPath, 5f);
    }
    /// <summary>
    /// Builds the cell texture from the saved thumbnail file. LoadImage replaces the texture's size
    /// with that of the decoded image, so 1280x720 is only the starting size. The file was checked
    /// to exist in LoadPolaroid, but it is read a frame or more later.
    /// </summary>
    IEnumerator LoadPolaroidImagesStandaloneCR(string vidPath, string thumbPath, GalleryPolaroid cell) {
        yield return new WaitForEndOfFrame();

        while (!cell.img.gameObject.activeInHierarchy) {
            yield return new WaitForEndOfFrame();
        }

        Texture2D t = new Texture2D(1280, 720, TextureFormat.ARGB32, false);
        t.LoadImage(File.ReadAllBytes(thumbPath));
        t.Apply();

        // The texture of an earlier load is released; the prefab's own texture is kept.
        if (cell.img.texture != galleryPrefab.img.texture) {
            Destroy(cell.img.texture);
        }
        cell.img.texture = t;
    }

    private Coroutine initPolaroidsRoutine;
    /// <summary>
    /// Waits until AppManager reports READY and the scroll animator is active, then sets
    /// HasRecordings. Clearing the handle at the end lets the next LoadPolaroid start a new wait.
    /// </summary>
    IEnumerator WaitForInitAndLoadPolaroidsCR(bool shouldShowPolaroid) {
        yield return new WaitForEndOfFrame();
        while(!(AppManager.instance.appState == AppManager.AppState.READY) || !polaroidScrollAnim.gameObject.activeInHierarchy) {
            yield return new WaitForEndOfFrame();
        }
        polaroidScrollAnim.SetBool("HasRecordings", shouldShowPolaroid);
        initPolaroidsRoutine = null;
    }

    bool isMobilePlatform {
        get {
            return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer;
        }
    }

    /// <summary>
    /// The menu bar is shown in the intro and stats areas. In the karaoke area it is shown only for
    /// NONE through INSTRUCTIONS and hidden from RECORD onward.
    /// </summary>
    void EvaluateMenubarVisbility() {
        bool isOpen = menuBarAnim.GetBool("Show");
        switch (appCurrentArea) {
            case AppState.INTRO:
                menuBarAnim.SetBool("Show", true);
                break;
            case AppState.KARAOKE:
                switch (currentState) {
                    case ScreenState.NONE:
                    case ScreenState.INTRO:
                    case ScreenState.TERMOS:
                    case ScreenState.INSTRUCTIONS:
                        menuBarAnim.SetBool("Show", true);
                        break;
                    default:
                        menuBarAnim.SetBool("Show", false);
                        break;
                }
                break;
            case AppState.STATS:
                menuBarAnim.SetBool("Show", true);
                break;
        }
    }

    /// <summary>
    /// Index 0 opens the intro and index 2 opens stats, except while recording or reviewing; stats
    /// also needs AppManager to be READY. Index 1 resets the karaoke flow and enters it through
    /// AdvanceScreenIntro, only when READY and not already in karaoke.
    /// </summary>
    public void MenuTabPressed(int index) {
        switch (index) {
            case 0:
                bool shouldGoToIntro = true;
                if (appCurrentArea == AppState.KARAOKE) {
                    if (currentState == ScreenState.RECORD || currentState == ScreenState.REVIEW) {
                        shouldGoToIntro = false;
                    }
                }
                if (shouldGoToIntro) {
                    appCurrentArea = AppState.INTRO;
                }
                break;
            case 1:
                if (AppManager.instance.appState == AppManager.AppState.READY && appCurrentArea != AppState.KARAOKE) {
                    currentState = ScreenState.NONE;
                    AdvanceScreenIntro();
                }
                break;
            case 2:
                bool shouldGoToStats = true;
                if (appCurrentArea == AppState.KARAOKE) {
                    if (currentState == ScreenState.RECORD || currentState == ScreenState.REVIEW) {
                        shouldGoToStats = false;
                    }
                }
                if (AppManager.instance.appState != AppManager.AppState.READY) {
                    shouldGoToStats = false;
                }
                if (shouldGoToStats) {
                    appCurrentArea = AppState.STATS;
                }
                break;
        }
    }


    /// <summary>
    /// Presses are ignored while CanAdvanceScreen is false, and in the stats area a press does
    /// nothing. skip is passed on only to the karaoke flow.
    /// </summary>
    public void NextButtonPressed(bool skip = false) {
        if (CanAdvanceScreen()) {
            switch (appCurrentArea) {
                case AppState.INTRO:
                    AdvanceScreenIntro();
                    break;
                case AppState.KARAOKE:
                    AdvanceScreenKaraoke(skip);
                    break;
                case AppState.STATS:
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Only acts from the intro or stats area. Switching the area activates the karaoke root, and
    /// the coroutine then waits for its animator.
    /// </summary>
    public void AdvanceScreenIntro() {
        if(appCurrentArea == AppState.INTRO || appCurrentArea == AppState.STATS) {
            appCurrentArea = AppState.KARAOKE;
            StartCoroutine(StartKaraokeScreensWhenActiveCR());
        }
    }

    /// <summary>
    /// Resets to NONE and advances once, so the first screen is TERMOS on Android and iOS and INTRO
    /// elsewhere.
    /// </summary>
    IEnumerator StartKaraokeScreensWhenActiveCR() {
        while (!karaokeScreensAnim.gameObject.activeInHierarchy) {
            yield return null;
        }
        currentState = ScreenState.NONE;
        AdvanceScreenKaraoke(false);
    }

    /// <summary>
    /// In the karaoke area a press counts only once layer 0's current animator state has played
    /// past 0.99 of its length: 0.995 allows it and 0.5 blocks it. The integer part of
    /// normalizedTime counts loops, so a looping state that has played once also allows it.
    /// </summary>
    bool CanAdvanceScreen() {
        switch (appCurrentArea) {
            case AppState.INTRO:
                return true;
            case AppState.KARAOKE:
                return  karaokeScreensAnim.GetCurrentAnimatorStateInfo(0).normalizedTime > 0.99f;
            default:
                return true;
        }
    }

    /// <summary>
    /// Every call syncs the Festival flag and hides the touch keyboard. Every call also rewrites
    /// Step and re-checks the menu bar, even when validation fails and the state is unchanged.
    /// </summary>
    public void AdvanceScreenKaraoke(bool skip = false) {
        karaokeScreensAnim.SetBool("Festival", AppManager.instance.isFestival);
        AppManager.instance.HideTouchKeyboard();
        switch (currentState) {
            // Desktop flow: NONE, INTRO, TERMOS, INSTRUCTIONS, RECORD. Mobile flow skips INTRO:
            // NONE, TERMOS, INSTRUCTIONS, RECORD.
            case ScreenState.NONE:
                if(isMobilePlatform) {
                    currentState = ScreenState.TERMOS;
                } else {
                    currentState = ScreenState.INTRO;
                }
                break;
            case ScreenState.INTRO:
            case ScreenState.TERMOS:
                currentState++;
                StartCoroutine(SetIntructionsTypeCR());
                break;
            case ScreenState.INSTRUCTIONS:
                currentState++;
                break;
            // When the source picker is used, the first press with Dropdown set and Done unset
            // only sets Done. The next press leaves the recording screen.
            case ScreenState.RECORD:
                if (AppManager.instance.ShouldShowSourcePicker()) {
                    if (recordingAnim.GetBool("Dropdown") && !recordingAnim.GetBool("Done")) {
                        recordingAnim.SetBool("Done", true);
                    } else {
                        EvaluateScreenFlowAfterRecording();
                    }
                } else {
                    EvaluateScreenFlowAfterRecording();
                }
                
                break;
            // Moves to DATA_WARNING and stops the playback that EvaluateScreenFlowAfterRecording
            // started.
            case ScreenState.REVIEW:
                currentState++;
                AppManager.instance.StopUserVideo();
                break;
            case ScreenState.DATA_WARNING:
                currentState++;
                break;
            case ScreenState.FORM_NOME:
                // With skip set, validation is bypassed and userName is left as it was.
                if (skip) {
                    currentState++;
                } else {
                    if (nomeField.ValidateInput()) {
                        AppManager.instance.userName = nomeField.text;
                        currentState++;
                    } else {
                        ShowWarningToast("Nome necessita de 3 caracteres mínimo.", 1.5f);
                    }
                }
                break;
            case ScreenState.FORM_GENERO:
                if (skip) {
                    currentState++;
                } else {
                    if (generoTabGroup.isAnyTabSelected && idadeField.ValidateInput()) {
                        // Tab 0 maps to the first gender label and any other tab maps to the
                        // second.
                        AppManager.instance.userGender = generoTabGroup.selectedIndex == 0 ? "Masculino" : "Feminino";
                        AppManager.instance.userAge = idadeField.text;
                        currentState++;
                    } else {
                        ShowWarningToast("Necessita escolher um género e idade.", 1.5f);
                    }
                }
                break;
            case ScreenState.FORM_CIDADE:
                if (skip) {
                    currentState++;
                } else {
                    // Festival mode goes back to RECORD, because there the forms come before
                    // recording. Otherwise the flow moves on to FORM_EMAIL.
                    if (regionTabGroup.isAnyTabSelected) {
                        AppManager.instance.userCity = regionTabGroup.tabButtons[regionTabGroup.selectedIndex].GetTabName();
                        if (AppManager.instance.isFestival) {
                            currentState = ScreenState.RECORD;
                        } else {
                            currentState++;
                        }
                    } else {
                        ShowWarningToast("Necessita escolher um distrito.", 1.5f);
                    }
                }
                break;
            case ScreenState.FORM_EMAIL:
                // Outside festival mode this moves to FINAL and starts the upload. In festival
                // mode this step does nothing.
                if(!AppManager.instance.isFestival) {
                    currentState++;
                    StartUploadProcessBtnPressed();
                }
                break;
        }
        // The animator receives the enum's integer value; for example, FORM_EMAIL to FINAL sends
        // 10.
        karaokeScreensAnim.SetInteger("Step", (int)currentState);

        EvaluateMenubarVisbility();
    }

    /// <summary>
    /// Waits until the instructions animator is active, then picks the mobile or desktop
    /// instructions.
    /// </summary>
    IEnumerator SetIntructionsTypeCR() {
        while (!instructionsAnim.gameObject.activeInHierarchy) {
            yield return null;
        }

        instructionsAnim.SetBool("isMobile", Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer);
    }

    public void BackToInstructionsBtnPressed() {
        // Only the positive button has a callback, so "Não" just closes the dialog.
        ShowInteractalbeToast("Tem a certeza que quer descartar este vídeo e gravar novamente?", "Atenção", "", "Sim", "Não", delegate () {
            ConfirmBackToInstructions();
        }, null);
    }

    /// <summary>
    /// Deletes the current take, drops the last entry from the comma-separated "videoPaths" and
    /// "thumbnailPaths" preferences, then restarts. For example, "a,b,c" becomes "a,b", and a
    /// single entry becomes empty. This assumes the current take was saved last.
    /// </summary>
    void ConfirmBackToInstructions() {
        AppManager.instance.StopUserVideo();
        File.Delete(AppManager.instance.originalPath);
        Debug.Log("Deleting file");
        string pathKey = PlayerPrefs.GetString("videoPaths", "");
        string[] pathVals = pathKey.Split(new[] { ',' });
        if (pathVals.Length > 0) {
            pathKey = "";
            for (int i = 0; i < pathVals.Length - 1; i++) {
                pathKey += pathVals[i];
                if (i < pathVals.Length - 2) {
                    pathKey += ",";
                }
            }
        }
        PlayerPrefs.SetString("videoPaths", pathKey);
        string thumbKey = PlayerPrefs.GetString("thumbnailPaths", "");
        PlayerPrefs.SetString("thumbnailPaths", thumbKey.Substring(0, Math.Max(0, thumbKey.LastIndexOf(','))));

        AppManager.instance.recordingsPath = null;
        AppManager.instance.originalPath = null;
        AppManager.instance.RestartApp();
    }

    /// <summary>
    /// In festival mode the flow skips review and goes straight to the email screen. Otherwise
    /// playback of the take starts on the review screen.
    /// </summary>
    void EvaluateScreenFlowAfterRecording() {
        if (AppManager.instance.isFestival) {
            currentState = ScreenState.FORM_EMAIL;
        } else {
            currentState = ScreenState.REVIEW;
            AppManager.instance.PlaybackUserVideo();
        }
    }

    public void StartUploadProcessBtnPressed() {
        AppManager.instance.StartUploadProcess();
    }

    /// <summary>
    /// videoProgress is a 0 to 1 fraction; for example, 0.456 fills 45.6 percent and reads "46%".
    /// With updatingUser set only the caption changes, and the fill and percentage keep their last
    /// values.
    /// </summary>
    public void UploadProgress(float videoProgress, bool updatingUser  = false) {
        if (!updatingUser) {
            uploadTextLabel.text = "A carregar o video...";
            uploadFill.fillAmount = videoProgress;
            uploadProgressLabel.text = Mathf.RoundToInt(videoProgress * 100).ToString() + "%";
        } else {
            uploadTextLabel.text = "A gravar dados...";
        }
    }

    private Coroutine updateFinalScreenRoutine;
    /// <summary>
    /// Only one result can be pending; a second call while the first is still waiting is dropped.
    /// </summary>
    public void UploadFinished(bool isSuccess) {
        if (updateFinalScreenRoutine == null) {
            updateFinalScreenRoutine = StartCoroutine(WaitAndSetFinalScreenAnimCR(isSuccess));
        }
    }
    /// <summary>
    /// After the final screen becomes active, this waits one more frame. It then resets the
    /// progress display to 0, sets Finished and Falha to opposite values, and shows the quit button
    /// only on non-mobile platforms.
    /// </summary>
    IEnumerator WaitAndSetFinalScreenAnimCR(bool isSuccess) {
        while (!finalScreenAnim.gameObject.activeInHierarchy) {
            yield return null;
        }
        yield return null;
        UploadProgress(0f);
        finalScreenAnim.SetBool("Finished", isSuccess);
        finalScreenAnim.SetBool("Falha", !isSuccess);
        quitBtn.gameObject.SetActive(Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.Android);
        updateFinalScreenRoutine = null;
    }

    [Header("Final Screen")]
    public Animator finalScreenAnim;
    public Image uploadFill;
    public TextMeshProUGUI uploadTextLabel;
    public TextMeshProUGUI uploadProgressLabel;
    public RectTransform quitBtn;

    public TabGroup menuTabGroup;
    public TabGroup generoTabGroup;
    public TabGroup regionTabGroup;
    public Button sendEmailBtn;

    /// <summary>
    /// A valid email is stored and the button is disabled. Outside festival mode, the flow advances
    /// only when the button is no longer interactable, so an invalid email stays on this screen.
    /// </summary>
    public void SendEmailBtnPressed() {
        if (emailField.ValidateEmail()) {
            AppManager.instance.userEmail = emailField.text;
            ShowWarningToast("Email registado!", 2.5f, true);
            sendEmailBtn.interactable = false;
            AppManager.instance.HideTouchKeyboard();
        } else {
            ShowWarningToast("Email inválido.", 1.5f);
        }
        if (!AppManager.instance.isFestival) {
            if (!sendEmailBtn.interactable) {
                AdvanceScreenKaraoke();
            }
        }
    }

    /// <summary>
    /// Only in festival mode does this write the CSV and restart; elsewhere the press does nothing.
    /// </summary>
    public void RestartAppBtnPressed() {
        if (AppManager.instance.isFestival) {
            AppManager.instance.WriteToCSV();
            AppManager.instance.RestartApp();
        }
    }

    public void ReviewUserVideoBtnPressed() {
        if (!AppManager.instance.ReviewUserRecordingFullScreen()) {
            ShowWarningToast("Não foi possível reproduzir o video", 1.5f);
        }
    }

    public void QuitAppBtnPressed() {
        Application.Quit();
    }

    /// <summary>
    /// Clears the form inputs and tab choices, re-enables the email button, and stops a pending
    /// final-screen update so that an older upload result is not applied after the reset. Step is
    /// not written to the animator here.
    /// </summary>
    public void ResetUI() {
        currentState = ScreenState.NONE;

        nomeField.tmpInput.text = "";
        emailField.tmpInput.text = "";
        idadeField.tmpInput.text = "";

        generoTabGroup.DeselectAll();
        regionTabGroup.DeselectAll();

        sendEmailBtn.interactable = true;

        if (updateFinalScreenRoutine != null) {
            StopCoroutine(updateFinalScreenRoutine);
        }
        updateFinalScreenRoutine = null;
    }

    /// <summary>
    /// Stops any running toast first, so the new message starts at full opacity with its own timer.
    /// </summary>
    public void ShowWarningToast(string message, float duration = 0f, bool isPositive = false) {
        if (_showToastRoutine != null) {
            StopCoroutine(_showToastRoutine);
        }

        _showToastRoutine = StartCoroutine(ShowWarningToastCR(message, duration, isPositive));
    }
    [Header("Toast")]
    public TextMeshProUGUI toastText;
    public CanvasGroup toastPanel;
    public TextMeshProUGUI debugText;
    public Animator toastAnim;
    /// <summary>
    /// Stays fully visible for duration seconds, then fades at 0.7 alpha per second. For example, a
    /// 1.5 s toast stays 1.5 s and fades in about 1.43 s.
    /// </summary>
    IEnumerator ShowWarningToastCR(string message, float duration, bool isPositive = false) {
        toastAnim.SetBool("State", isPositive);
        toastText.text = message;
        toastPanel.alpha = 1f;
        while (duration > 0f) {
            duration -= Time.deltaTime;
            yield return null;
        }
        float opacity = toastPanel.alpha;
        while (toastPanel.alpha > 0f) {
            opacity -= Time.deltaTime * 0.7f;
            toastPanel.alpha = opacity;
            yield return null;
        }
        _showToastRoutine = null;
    }

    public TextMeshProUGUI interactableToastTitle;
    public TextMeshProUGUI interactableToastSubTitle;
    public TextMeshProUGUI interactableToastText;
    public CanvasGroup interactableToastPanel;
    public TextMeshProUGUI interactableToastBtnText;
    public Button interactableToastBtn;
    public Button interactableToastBtnPositive;
    public Button interactableToastBtnNegative;
    public TextMeshProUGUI interactableToastNegativeBtnText;
    public TextMeshProUGUI interactableToastPositiveBtnText;

    public Animator interactableToastAnim;
    /// <summary>
    /// Hides the dialog by alpha and input blocking while its GameObject stays active.
    /// </summary>
    public void HideInteractableToast() {
        interactableToastPanel.alpha = 0;
        interactableToastPanel.interactable = false;
        interactableToastPanel.blocksRaycasts = false;
    }

    private Coroutine _showToastRoutine;
    /// <summary>
    /// Single-button dialog: a press runs the callback first and then hides the dialog. MultiAction
    /// false selects this layout in the animator.
    /// </summary>
    public void ShowInteractalbeToast(string message, string title, string subtitle, string btnText, UnityAction callback) {
        interactableToastAnim.SetBool("MultiAction", false);
        // Earlier listeners are removed first, so a press runs only this dialog's callback.
        interactableToastBtn.onClick.RemoveAllListeners();
        interactableToastBtn.onClick.AddListener(callback);
        interactableToastBtn.onClick.AddListener(delegate () {
            HideInteractableToast();
        });
        interactableToastPanel.gameObject.SetActive(true);
        interactableToastText.text = message;
        interactableToastBtnText.text = btnText;
        if(interactableToastSubTitle != null) {
            interactableToastSubTitle.text = subtitle;
        }
        interactableToastPanel.alpha = 1;
        interactableToastTitle.text = title;
        interactableToastPanel.interactable = true;
        interactableToastPanel.blocksRaycasts = true;
    }

    /// <summary>
    /// Two-button dialog: a null callback is skipped, and both buttons hide the dialog. Only these
    /// two buttons' listeners are cleared; the single-button listeners are left as they were.
    /// </summary>
    public void ShowInteractalbeToast(string message, string title, string subtitle, string positiveBtnText, string negativeBtnText, UnityAction callbackPositiveButton, UnityAction callbackNegativeBtn) {
        interactableToastAnim.SetBool("MultiAction", true);
        interactableToastBtnNegative.onClick.RemoveAllListeners();
        interactableToastBtnPositive.onClick.RemoveAllListeners();
        interactableToastNegativeBtnText.text = negativeBtnText;
        if (callbackNegativeBtn != null) {
            interactableToastBtnNegative.onClick.AddListener(callbackNegativeBtn);
        }
        interactableToastBtnNegative.onClick.AddListener(delegate () {
            HideInteractableToast();
        });

        interactableToastPositiveBtnText.text = positiveBtnText;
        if(callbackPositiveButton != null) {
            interactableToastBtnPositive.onClick.AddListener(callbackPositiveButton);
        }
        interactableToastBtnPositive.onClick.AddListener(delegate () {
            HideInteractableToast();
        });

        interactableToastPanel.gameObject.SetActive(true);
        interactableToastText.text = message;
        if (interactableToastSubTitle != null) {
            interactableToastSubTitle.text = subtitle;
        }
        interactableToastTitle.text = title;
        interactableToastPanel.alpha = 1;
        interactableToastPanel.interactable = true;
        interactableToastPanel.blocksRaycasts = true;
    }

    private Coroutine showDebugTextRoutine;
    /// <summary>
    /// Works like the warning toast, but it fades the debug text's own alpha and a new call
    /// replaces a running one.
    /// </summary>
    public void ShowDebugText(string message, Color color, float duration = 0f) {
        if (showDebugTextRoutine != null) {
            StopCoroutine(showDebugTextRoutine);
        }

        showDebugTextRoutine = StartCoroutine(ShowDebugTextCR(message, color, duration));
    }
    IEnumerator ShowDebugTextCR(string message, Color color, float duration) {
        debugText.text = message;
        debugText.alpha = 1f;
        // The color is assigned after alpha, so the alpha of the passed color becomes the starting
        // opacity for the fade.
        debugText.color = color;
        while (duration > 0f) {
            duration -= Time.deltaTime;
            yield return null;
        }
        float opacity = debugText.alpha;
        while (debugText.alpha > 0f) {
            opacity -= Time.deltaTime * 0.7f;
            debugText.alpha = opacity;
            yield return null;
        }
        showDebugTextRoutine = null;
    }

    [Header("Fields")]
    public InputField nomeField;
    public InputField emailField;
    public InputField idadeField;

    #region Dropddowns
    [Header("Dropddowns")]
    public RecordingPanel recordingPanel;
    public TMP_Dropdown videoDropdown;
    public TMP_Dropdown audioDropDown;

    public Sprite defaultVidIcon;
    public Sprite defaultAudioIcon;

    /// <summary>
    /// Fills both pickers from AppManager's device lists, then subscribes to changes.
    /// </summary>
    private void SetupDropDowns() {
        SetVideoDropdownData(AppManager.instance.GetCameraSources());
        SetAudioRecordDropdownData(AppManager.instance.GetMicSources());

        audioDropDown.onValueChanged.AddListener(OnAudioDropDownChanged);
        videoDropdown.onValueChanged.AddListener(OnCameraDropDownChanged);
    }

    /// <summary>
    /// The options to show in the picker.
    /// </summary>
    public void SetVideoDropdownData (params string[] devices) {
        // Each call replaces all options; every entry gets the default video icon, and list order
        // follows the devices passed in.
        List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
        foreach (string name in devices) {
            TMP_Dropdown.OptionData option = new TMP_Dropdown.OptionData(name, defaultVidIcon);
            options.Add(option);
        }
        videoDropdown.ClearOptions();
        videoDropdown.AddOptions(options);
    }

    /// <summary>
    /// The options to show in the picker.
    /// </summary>
    public void SetAudioRecordDropdownData (params string[] devices) {
        // Same as the video picker, but with the default audio icon.
        List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
        foreach (string name in devices) {
            TMP_Dropdown.OptionData option = new TMP_Dropdown.OptionData(name, defaultAudioIcon);
            options.Add(option);
        }
        audioDropDown.ClearOptions();
        audioDropDown.AddOptions(options);
    }

    /// <summary>
    /// The option index is stored as the selected mic and saved at once. It matches a device only
    /// while the options keep GetMicSources' order.
    /// </summary>
    void OnAudioDropDownChanged(int index) {
        AppManager.instance.selectedMicIndex = index;
        AppManager.instance.SaveData();
        recordingPanel.DropDownChanged(false);
    }

    /// <summary>
    /// Same for the camera; the true flag tells the recording panel that the video source changed.
    /// </summary>
    void OnCameraDropDownChanged(int index) {
        AppManager.instance.selectedCameraIndex = index;
        AppManager.instance.SaveData();
        recordingPanel.DropDownChanged(true);
    }
    #endregion

}
