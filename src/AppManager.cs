/*
 * Plays a backing video while recording the chosen camera's view and microphone to MP4, and grabs
 * webcam snapshots during playback. It then uploads the recording to cloud storage and posts the
 * user's details and per-region counters to a realtime database. Outside festival mode, Update
 * runs a startup state machine, and several of its steps are advanced from async task
 * continuations. Festival mode skips the server and alternates between two local clip files. The
 * paths set in OnFinishedRecording feed playback, thumbnails, upload and the CSV row. ResetApp
 * clears per-user state before a scene reload, and that reload re-runs InitApp through
 * sceneLoaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NatMic;
using NatCorder;
using NatCorder.Clocks;
using NatCorder.Inputs;
using NatShareU;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

using Firebase;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Storage;
using Firebase.Analytics;

/// <summary>
/// Implements IAudioProcessor so the microphone device pushes each captured buffer into
/// OnSampleBuffer, which forwards it to whichever MP4 recorder is active.
/// </summary>
public class AppManager : MonoBehaviour, IAudioProcessor {

	/// <summary>
	/// Non-festival startup moves through these states. Offline it waits; otherwise it goes from
	/// server init to the live check (IS_LIVE or CAMPAIGN_ENDED), then to anonymous sign-in
	/// (USER_AUTH_OK or USER_AUTH_FAILED), then to ASKING_PERMISSIONS on mobile, and finally to
	/// READY. Update has no case for APP_START or the in-progress states, so those simply wait for
	/// an async callback.
	/// </summary>
	public enum AppState {
		APP_START,
		WAITING_FOR_INTERNET,
		INITIATING_SERVER,
		SERVER_INITIATED,
		CHECKING_CAMPAIGN_IS_LIVE,
		IS_LIVE,
		CAMPAIGN_ENDED,
		AUTHENTICATING_USER,
		USER_AUTH_OK,
		USER_AUTH_FAILED,
		ASKING_PERMISSIONS,
		READY
	}

	/// <summary>
	/// Set by SetupSingleton to the first instance; read through the static instance property.
	/// </summary>
	private static AppManager _instance;
	[Header("App Type")]
	public bool isFestival;
	public AppState appState = AppState.APP_START;

	public VirtualKeyboard virtualKeyboard;

	#region SAVE_FILE
	[Header("Save File")]
	public string userName;
	public string userGender;
	public string userCity;
	public string userEmail;
	public string userAge;
	public string userRemoteVideoURL;
	public string userRemoteVideoPath;
	#endregion

	#region SAVE_STATE
	[Header("Save State")]
	public int selectedMicIndex = -1;
	public int selectedCameraIndex = -1;
	[NonSerialized]
	public string[] savedVideoPaths;
	[NonSerialized]
	public string[] savedThumbPaths;
	/// <summary>
	/// Only ever 1 or 2, because every write goes through the clamping musicHalf setter.
	/// </summary>
	private int _musicHalf = 1;
	#endregion

	#region VIDEO
	[Header("Video")]
	public VideoPlayer videoPlayer;
	public AudioSource audioPlayer;
	public VideoClip[] videoclipsFestival;
	/// <summary>
	/// Relative paths, index 0 used for music half 1 and index 1 for half 2, combined with the data
	/// folder (or the working directory in the editor).
	/// </summary>
	public string[] festivalClipPaths;
	public VideoClip fullVideoclip;
	#endregion

	#region RECORDING
	[Header("Recording - Microphone")]
	public AudioSource microphoneSource;
	/// <summary>
	/// Created fresh for each take in StartRecordingCR and disposed and nulled in StopRecording;
	/// OnSampleBuffer checks it for null.
	/// </summary>
	private MP4Recorder videoRecorder;
	private IClock recordingClock;
	private CameraInput cameraInput;
	private AudioInput audioInput;
	public CameraPreviewTex cameraPreview;
	public Camera recordingCamera;

	// recording vid
	[Header("Recording - Vid")]
	public int videoWidth = 1280;
	public int videoHeight = 720;

	#endregion

    #region SCREENSHOT
	[Header("Screenshot - temp")]
	public RawImage camRenderTexSource;
	public Camera screenshotCamera;
	public RawImage[] screenshotPoseSlots;
	[HideInInspector]
	public List<Texture2D> screenShots;
	public GameObject saveAnim;
	public RawImage screenshotfinalScreenSlot;
	public TextMeshProUGUI userScreenshotLabel;
	/// <summary>
	/// Limits the PNG write in SaveScreenshotToHDD to one per user; cleared in ResetApp.
	/// </summary>
	private bool hasSavedScreenshotToHDD;
    #endregion
    #region USER_VIDEO

    public VideoPlayer userVideo;
	private IAudioDevice audioDevice;
	private Coroutine startingRecordingRoutine;
	[HideInInspector]
	public string originalPath;
	[HideInInspector]
	public string recordingsPath;
	[HideInInspector]
	public string thumbnailPath;
	#endregion

	#region USER_MADE_CLIP
	[Header("User Clip")]
	public Camera userClipCamera;
	public VideoPlayer userClipVideoPlayer;
	public AudioSource userClipAudioSource;

	/// <summary>
	/// A second recorder for the user clip. OnSampleBuffer feeds it only while the main
	/// videoRecorder is null.
	/// </summary>
	private MP4Recorder userClipVideoRecorder;
	private IClock userClipRecordingClock;
	private CameraInput userClipCameraInput;
	private AudioInput userClipAudioInput;
	private Coroutine generateUserClipRoutine;
	#endregion

	#region FIREBASE
	/// <summary>
	/// Keyed by region tab name, each value being that region's counter dictionary from the
	/// database; isStatsUpdated reports whether any region was found.
	/// </summary>
	public Dictionary<string, Dictionary<string, object>> allRegionsLiveStats = new Dictionary<string, Dictionary<string, object>>();

	[Serializable]
	public class UserData {
		/// <summary>
		/// Serialized with JsonUtility, so these field names become the JSON keys of each pushed
		/// record.
		/// </summary>
		public string userName, userAge, userGender, userRegion, userEmail, videoDownloadURL, videoPath, timeStamp, uid;
	}

    #region FIREBASE_PROPERTIES
    private FirebaseApp firebaseApp;
	private FirebaseStorage firebaseStorage;
	private DatabaseReference firebaseDBRef;
	/// <summary>
	/// When true, StartUploadProcess reports failure without attempting an upload.
	/// </summary>
	public bool debugError = false;
	/// <summary>
	/// Fraction from 0 to 1, written by the storage progress callback and read by
	/// WaitForUploadsAndUpdateCR.
	/// </summary>
	private float uploadProgress;
	private bool hasUploadedVideo;
	private bool hasUploadedUserData;
	/// <summary>
	/// Simulated progress that grows at 0.25 per second up to 0.9, so the bar moves even before
	/// real progress reports arrive.
	/// </summary>
	private float fakeUploadTimer;

	private FirebaseUser firebaseUser;
	#endregion

	#region ANALYTICS
	public enum AnalyticsEvent { LOGIN, RECORDED, UPLOADED }
	/// <summary>
	/// Not cleared by ResetApp, so the login event is logged at most once per run of the app.
	/// </summary>
	bool hasSentLoginAnalyticsEvent = false;
	#endregion
	#endregion

	/// <summary>
	/// Written under Application.dataPath by WriteToCSV.
	/// </summary>
	private string fileName = "user_data.csv";
	/// <summary>
	/// When true, ShouldShowSourcePicker returns true on desktop even if devices are already
	/// chosen.
	/// </summary>
	private bool overrideShowPickers;
	private Coroutine restartRoutine;

	public static AppManager instance {
		get { return _instance; }
	}

	/// <summary>
	/// The first instance survives scene loads; a later copy destroys its own GameObject and
	/// returns false.
	/// </summary>
	private bool SetupSingleton() {
		if (_instance == null) {
			_instance = this;
			DontDestroyOnLoad(gameObject);
		}else if (this != _instance) {
			Destroy(gameObject);
			return false;
		}

		return true;
	}

	void Awake() {
		SetupSingleton();
	}

	// Start
	void Start() {

		// Caps the frame rate at 30; coroutine waits and the fake progress timer run per frame.
		Application.targetFrameRate = 30;

		InitApp();

		// Subscribed once, because this persistent object runs Start once. Each later scene load
		// (such as from RestartApp) re-binds the UI and re-runs InitApp.
		SceneManager.sceneLoaded += HandleOnSceneChanged;
	}

	/// <summary>
	/// Runs on every scene load; the UI must be initialised before InitApp writes to its warning
	/// label.
	/// </summary>
	void HandleOnSceneChanged(Scene arg0, LoadSceneMode arg1) {
		UIManager.instance.InitScene();
		InitApp();
	}

	private void InitApp() {
		UIManager.instance.warningLabel.text = "A iniciar...";
		StartCoroutine(InitAppCR());
	}

	/// <summary>
	/// Waits until the intro area is active and its animation is at least 99% through. Only then
	/// does it load saved settings and start either the network path or, in festival mode, the
	/// Ready animation.
	/// </summary>
	IEnumerator InitAppCR() {
		while (!UIManager.instance.introAreaObj.gameObject.activeInHierarchy) {
			yield return new WaitForEndOfFrame();
		}

		var animState = UIManager.instance.introScreenAnim.GetCurrentAnimatorStateInfo(0);
		while (animState.normalizedTime < 0.99f) {
			animState = UIManager.instance.introScreenAnim.GetCurrentAnimatorStateInfo(0);
			yield return null;
 		}

  		// Keeps mobile screens awake during recording and upload.
  		if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {
			Screen.sleepTimeout = SleepTimeout.NeverSleep;
		}

		LoadSaveData();

		// The virtual keyboard exists only on Windows; Show/HideTouchKeyboard check for it.
		if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer) {
			virtualKeyboard = new VirtualKeyboard();
		}

		// if is not festival login & start analytics
		if (!isFestival) {
			// When offline, Update polls reachability every frame in WAITING_FOR_INTERNET and
			// starts Firebase once a connection appears.
			if (Application.internetReachability == NetworkReachability.NotReachable) {
				UIManager.instance.warningLabel.text = "É necessário ligação à internet para participar.";
				appState = AppState.WAITING_FOR_INTERNET;
			} else {
				InitFirebase();
			}
		}else {
			UIManager.instance.introScreenAnim.SetBool("Ready", true);
		}
	}

	// Update
	void Update() {

		// Each case either shows a message or moves appState forward before firing its async call.
		// Because the state changes first, the next frame's Update does not issue the same request
		// twice.
		if (!isFestival) {
			switch (appState) {
				case AppState.WAITING_FOR_INTERNET:
					if (Application.internetReachability != NetworkReachability.NotReachable) {
						appState = AppState.INITIATING_SERVER;
						InitFirebase();
					}
					break;

				case AppState.SERVER_INITIATED:
					// The state changes before the request so this case runs only once; the
					// continuation then sets IS_LIVE or CAMPAIGN_ENDED.
					appState = AppState.CHECKING_CAMPAIGN_IS_LIVE;

					FirebaseDatabase.DefaultInstance
					  .GetReference("isAppLive")
					  .GetValueAsync().ContinueWith(statusTask => {
						  if (statusTask.IsFaulted) {
							  Debug.Log($"Error fetching appLive status: {statusTask.Exception}");
							  // A failed live check reuses USER_AUTH_FAILED, so the user sees the
							  // restart message.
							  appState = AppState.USER_AUTH_FAILED;
						  }else if (statusTask.IsCompleted) {
							  DataSnapshot snapshot = statusTask.Result;

							  // This expects the node to hold a JSON true or false. A missing node
							  // or any other value counts as false.
							  Boolean.TryParse(snapshot.GetRawJsonValue(), out bool isActive);
							  Debug.Log($"isAppLive result: {snapshot.Value} | bool: {isActive}");

							  if (isActive) {
								  appState = AppState.IS_LIVE;
							  } else {
								  appState = AppState.CAMPAIGN_ENDED;
							  }
						  }
					  });
					break;

				case AppState.CAMPAIGN_ENDED:
					UIManager.instance.warningLabel.text = "Esta campanha já terminou.";
					break;

				case AppState.IS_LIVE:
					// The state is set before sign-in for the same one-shot reason; the
					// continuation sets the result state.
					appState = AppState.AUTHENTICATING_USER;

					FirebaseAuth.DefaultInstance.SignInAnonymouslyAsync().ContinueWith(task => {
						if (task.IsCanceled || task.IsFaulted) {
							Debug.LogError("SignInAnonymouslyAsync encountered an error: " + task.Exception);
							appState = AppState.USER_AUTH_FAILED;
							return;
						}

						firebaseUser = task.Result;
						Debug.LogFormat("User signed in successfully: {0} ({1})",firebaseUser.DisplayName, firebaseUser.UserId);
						appState = AppState.USER_AUTH_OK;

						Debug.Log("firebaseUser: " + FirebaseAuth.DefaultInstance.CurrentUser);
					});
					break;

				case AppState.USER_AUTH_FAILED:
					UIManager.instance.warningLabel.text = "Houve uma falha ao contactar o servidor, por favor reinicie a aplicação.";
					break;

				case AppState.USER_AUTH_OK:

					// Mobile goes through the permission step; desktop becomes READY at once and
					// fetches stats.
					if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {
						appState = AppState.ASKING_PERMISSIONS;
					} else {
						appState = AppState.READY;
						SendAnalyticsData(AnalyticsEvent.LOGIN);
						UpdateStatsDataFromDB();
					}
					break;

				case AppState.ASKING_PERMISSIONS:
					UIManager.instance.warningLabel.text = "A app necessita de aceder à camera e microfone para gravar a sua participação.";

					// Re-checked every frame while in this state, so the request is issued again
					// until camera and microphone are both granted. External storage read is asked
					// for next, in the same way.
					if (!Application.HasUserAuthorization(UserAuthorization.WebCam | UserAuthorization.Microphone)) {
						Application.RequestUserAuthorization(UserAuthorization.WebCam | UserAuthorization.Microphone);
					} else {
						if (!UnityEngine.Android.Permission.HasUserAuthorizedPermission(UnityEngine.Android.Permission.ExternalStorageRead)) {
							UnityEngine.Android.Permission.RequestUserPermission(UnityEngine.Android.Permission.ExternalStorageRead);
						} else {
							// Reaching READY logs the login event and starts the regional stats
							// fetch.
							appState = AppState.READY;
							SendAnalyticsData(AnalyticsEvent.LOGIN);
							UpdateStatsDataFromDB();
						}
					}
					break;

				case AppState.READY:
					// Set every frame while READY; setting the same animator bool again has no
					// further effect.
					UIManager.instance.introScreenAnim.SetBool("Ready", true);
					break;
			}
        }
	}

	#region SAVE_DATA
	/// <summary>
	/// Maps the saved index to a device name. With three microphones, index 1 gives devices[1],
	/// while index 5 or -1 gives devices[0]. With no microphones it returns an empty string.
	/// </summary>
	public string selectedMic {
		get {
			var devices = GetMicSources();
			if (selectedMicIndex >= 0 && devices.Length-1 >= selectedMicIndex) {
				return devices[selectedMicIndex];
			} else if (devices.Length > 0){
				return devices[0];
			}

			return "";
		}
	}

	public string selectedCamera {
		get {
			var devices = GetCameraSources();
			if (selectedCameraIndex >= 0 && devices.Length-1 >= selectedCameraIndex) {
				return devices[selectedCameraIndex];
			}else if (devices.Length > 0) {
				return devices[0];
			}

			return "";
		}
	}

	/// <summary>
	/// Clamps to 1 or 2; a missing PlayerPrefs key reads as 0 and becomes 1.
	/// </summary>
	public int musicHalf {
		get { return _musicHalf; }
		set { _musicHalf = Mathf.Clamp(value, 1, 2); } // there are 2 music halves, 1 and 2
	}

	/// <summary>
	/// Stores device indexes and the music half, then appends the current video and thumbnail paths
	/// to comma-separated lists. For example, a stored "a/b.mp4" with originalPath "c.mp4" becomes
	/// "a/b.mp4,c.mp4". A stored string of five characters or fewer gets no separator.
	/// </summary>
	public void SaveData() {

		PlayerPrefs.SetInt("audio", selectedMicIndex);
		PlayerPrefs.SetInt("video", selectedCameraIndex);
		PlayerPrefs.SetInt("musicHalf", musicHalf);

		// save path string
		var paths = PlayerPrefs.GetString("videoPaths", "");
		if (paths.Length > 5 && !string.IsNullOrEmpty(originalPath))
			paths += ",";

		// An empty originalPath adds nothing, not even the comma.
		if (!string.IsNullOrEmpty(originalPath))
			paths += originalPath;
		PlayerPrefs.SetString("videoPaths", paths);

		var thumbs = PlayerPrefs.GetString("thumbnailPaths", "");
		if (thumbs.Length > 5 && !string.IsNullOrEmpty(thumbnailPath))
			thumbs += ",";

		if (!string.IsNullOrEmpty(thumbnailPath))
			thumbs += thumbnailPath;
		PlayerPrefs.SetString("thumbnailPaths", thumbs);
	}

	/// <summary>
	/// A missing key reads as 0. An index is kept only when it is within the current device count:
	/// with two cameras a saved 1 is kept, but with no cameras a saved 0 is not, and
	/// selectedCameraIndex stays as it was.
	/// </summary>
	public void LoadSaveData() {
		int sIndexVideo = PlayerPrefs.GetInt("video");
		int sIndexAudio = PlayerPrefs.GetInt("audio");
		musicHalf = PlayerPrefs.GetInt("musicHalf");

		var paths = PlayerPrefs.GetString("videoPaths", "");
		savedVideoPaths = paths.Split(',');

		var thumbs = PlayerPrefs.GetString("thumbnailPaths", "");
		savedThumbPaths = thumbs.Split(',');
		for (int i = 0; i < savedThumbPaths.Length; i++) {
			// Thumbnails are saved as bare file names (see OnFinishedRecording), so they are made
			// absolute here against the data folder.
			savedThumbPaths[i] = Application.dataPath + "/" + savedThumbPaths[i];
		}


		// set current source indexes if camera/source is available
		var cameraSources = GetCameraSources();
		string[] micSources = GetMicSources();

		if (cameraSources.Length-1 >= sIndexVideo)
			selectedCameraIndex = sIndexVideo;

		if (micSources.Length-1 >= sIndexAudio)
			selectedMicIndex = sIndexAudio;
	}
	#endregion

	#region HANDLE_VIDEO
	public void StartCamera() {
		cameraPreview.StartCamera();
	}

	public void StopCamera() {
		cameraPreview.StopCamera();
	}

	public void StartVideo() {
		// Retries every 0.25 s through Invoke until the player's object is active, because an
		// inactive VideoPlayer cannot prepare.
		if(!videoPlayer.gameObject.activeInHierarchy){
			Invoke("StartVideo", 0.25f);
			return;
		}

		bool loadClipSuccess = true;
		// Festival mode tries the clip for the current half first, then the other half. If both
		// files are missing, the url is still set but Prepare is skipped, so nothing plays and
		// HandleVideoEnded never fires.
		if (isFestival) {
			string folder = Application.dataPath;
			if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor) {
				folder = Directory.GetCurrentDirectory();
			}

			// Half 1 uses index 0 and half 2 uses index 1.
			var musicHalfIndex = musicHalf == 1 ? 0 : 1;

			var clipPath = festivalClipPaths[musicHalfIndex];

			var finalPath = Path.Combine(folder, clipPath);

			if (!File.Exists(finalPath)) {
				Debug.Log("File at: " + finalPath + " doesn't exist - first attempt");
                // try to find file in other musichalf
                musicHalfIndex = musicHalfIndex ==0?1:0;

				clipPath = festivalClipPaths[musicHalfIndex];

				finalPath = Path.Combine(folder, clipPath);

				if (!File.Exists(finalPath)) {
					Debug.Log("File at: " + finalPath + " doesn't exist - second attempt");
					loadClipSuccess = false;
				}
			}

			videoPlayer.url = finalPath;
			Debug.Log("loading vid: " + finalPath);
		}else{
			videoPlayer.clip = fullVideoclip;
		}



		if (loadClipSuccess) {
			// Removing before adding keeps exactly one subscription, however many times StartVideo
			// runs.
			videoPlayer.loopPointReached -= HandleVideoEnded;
			videoPlayer.loopPointReached += HandleVideoEnded;

			videoPlayer.prepareCompleted -= HandleOnVideoPrepared;
			videoPlayer.prepareCompleted += HandleOnVideoPrepared;
			videoPlayer.Prepare();
		}
	}

	/// <summary>
	/// One handler serves three players. Only the main karaoke player also starts the snapshot
	/// coroutine, and the user-clip player plays without routing its audio track to audioPlayer
	/// here.
	/// </summary>
	void HandleOnVideoPrepared(VideoPlayer source) {

		if (source == this.videoPlayer) {
			videoPlayer.SetTargetAudioSource(0, audioPlayer);
			audioPlayer.volume = 1f;
			audioPlayer.mute = false;

			videoPlayer.Play();
			StartCoroutine(WaitAndTakeScreenShotCR());
		}else if(source == this.userVideo) {
			userVideo.SetTargetAudioSource(0, audioPlayer);
			audioPlayer.volume = 1f;
			audioPlayer.mute = false;

			userVideo.Play();

		}else if(source == this.userClipVideoPlayer) {
			audioPlayer.volume = 1f;
			audioPlayer.mute = false;

			userClipVideoPlayer.Play();
		}

	}

	/// <summary>
	/// Takes four webcam snapshots once playback reaches 1.5%, 2.5%, 3.5% and 4.5% of the clip's
	/// frames. For a 3000-frame clip that is frames 45, 75, 105 and 135. Each snapshot is copied
	/// out of the live WebCamTexture into its own Texture2D.
	/// </summary>
	IEnumerator WaitAndTakeScreenShotCR() {
		float elapsed = (float) videoPlayer.frame / videoPlayer.frameCount;

		while (elapsed < 0.015f) {
			elapsed = (float) videoPlayer.frame / videoPlayer.frameCount;
			yield return new WaitForEndOfFrame();
		}

		// take screen shot

		WebCamTexture camRenderTex = camRenderTexSource.texture as WebCamTexture;
		Texture2D screenShotTex = new Texture2D(camRenderTex.width, camRenderTex.height, TextureFormat.RGB24, false);
		screenShotTex.SetPixels32(camRenderTex.GetPixels32(), 0);
		screenShotTex.Apply();
		// The rotation angle is read once and reused for all four snapshots. Each 90-degree step
		// adds one RotateTexture pass, so 90 gives one pass, 180 gives two and 270 gives three.
		int angle = cameraPreview.cameraTexture.videoRotationAngle;
		if (angle > 0) {
			if (angle >= 90)
				screenShotTex = RotateTexture(screenShotTex, true);
			if (angle >= 180)
				screenShotTex = RotateTexture(screenShotTex, true);
			if (angle >= 270)
				screenShotTex = RotateTexture(screenShotTex, true);
		}

		screenShots.Add(screenShotTex);
		Debug.Log("screenshot taken: 0");

		while (elapsed < 0.025f) {
			elapsed = (float) videoPlayer.frame / videoPlayer.frameCount;
			yield return new WaitForEndOfFrame();
		}

		camRenderTex = camRenderTexSource.texture as WebCamTexture;
		screenShotTex = new Texture2D(camRenderTex.width, camRenderTex.height, TextureFormat.RGB24, false);
		screenShotTex.SetPixels32(camRenderTex.GetPixels32(), 0);
		screenShotTex.Apply();
		if (angle > 0) {
			if (angle >= 90)
				screenShotTex = RotateTexture(screenShotTex, true);
			if (angle >= 180)
				screenShotTex = RotateTexture(screenShotTex, true);
			if (angle >= 270)
				screenShotTex = RotateTexture(screenShotTex, true);
		}

		screenShots.Add(screenShotTex);
		Debug.Log("screenshot taken: 1");

		while (elapsed < 0.035f) {
			elapsed = (float) videoPlayer.frame / videoPlayer.frameCount;
			yield return new WaitForEndOfFrame();
		}

		camRenderTex = camRenderTexSource.texture as WebCamTexture;
		screenShotTex = new Texture2D(camRenderTex.width, camRenderTex.height, TextureFormat.RGB24, false);
		screenShotTex.SetPixels32(camRenderTex.GetPixels32(), 0);
		screenShotTex.Apply();
		if (angle > 0) {
			if (angle >= 90)
				screenShotTex = RotateTexture(screenShotTex, true);
			if (angle >= 180)
				screenShotTex = RotateTexture(screenShotTex, true);
			if (angle >= 270)
				screenShotTex = RotateTexture(screenShotTex, true);
		}

		screenShots.Add(screenShotTex);
		Debug.Log("screenshot taken: 2");

		while (elapsed < 0.045f) {
			elapsed = (float) videoPlayer.frame / videoPlayer.frameCount;
			yield return new WaitForEndOfFrame();
		}

		camRenderTex = camRenderTexSource.texture as WebCamTexture;
		screenShotTex = new Texture2D(camRenderTex.width, camRenderTex.height, TextureFormat.RGB24, false);
		screenShotTex.SetPixels32(camRenderTex.GetPixels32(), 0);
		screenShotTex.Apply();
		if (angle > 0) {
			if (angle >= 90)
				screenShotTex = RotateTexture(screenShotTex, true);
			if (angle >= 180)
				screenShotTex = RotateTexture(screenShotTex, true);
			if (angle >= 270)
				screenShotTex = RotateTexture(screenShotTex, true);
		}

		screenShots.Add(screenShotTex);
		Debug.Log("screenshot taken: 3");
	}

	/// <summary>
	/// Expects at least one snapshot, since the first one sets the output size. Slots without a
	/// matching snapshot keep their previous texture. The screenshot camera renders into a
	/// temporary RenderTexture, which is read back and appended as the final image.
	/// </summary>
	void TakeScreenshotWithOverlay() {
		int width = screenShots[0].width;
		int height = screenShots[0].height;

		for (int i = 0; i < screenshotPoseSlots.Length; i++) {
			if (screenShots.Count > i) {
				screenshotPoseSlots[i].texture = screenShots[i];
			}
		}

		var renderTexture = new RenderTexture(width, height, 24);
		screenshotCamera.targetTexture = renderTexture;
		var screenshotTex = new Texture2D(width, height, TextureFormat.RGB24, false);
		screenshotCamera.Render();
		// ReadPixels copies from the active RenderTexture, so it must be set before the read and
		// cleared afterwards, along with the camera's target.
		RenderTexture.active = renderTexture;
		screenshotTex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
		screenshotTex.Apply();
		screenshotCamera.targetTexture = null;
		RenderTexture.active = null;
		Destroy(renderTexture);

		screenShots.Add(screenshotTex);
	}

	/// <summary>
	/// The label reads "NAME, CITY". Only a name gives "NAME, ", only a city gives "CITY", and with
	/// neither the label is hidden. It is set before compositing so it appears in the captured
	/// image shown in the final slot.
	/// </summary>
	void PositionScreenshotInFinalMenu() {
		// positionate text overlay
		if (!string.IsNullOrEmpty(userCity) || !string.IsNullOrEmpty(userName)) {
			userScreenshotLabel.gameObject.SetActive(true);

			userScreenshotLabel.text = "";

			if (!string.IsNullOrEmpty(userName)) {
				userScreenshotLabel.text += userName.ToUpper() + ", ";
			}
			if (!string.IsNullOrEmpty(userCity)) {
				userScreenshotLabel.text += userCity.ToUpper();
			}
		} else {
			userScreenshotLabel.gameObject.SetActive(false);
		}

		TakeScreenshotWithOverlay();

		screenshotfinalScreenSlot.texture = screenShots[screenShots.Count -1];
	}

	/// <summary>
	/// Produces an h-by-w texture. Each source pixel (i, j) in row-major order lands at (i+1)*h - j
	/// - 1, and clockwise reads the source from its end. For w=2 and h=3, i=0 and j=0 write index
	/// 2, while i=1 and j=2 write index 3.
	/// </summary>
	Texture2D RotateTexture(Texture2D originalTexture, bool clockwise) {
		Color32[] original = originalTexture.GetPixels32();
		Color32[] rotated = new Color32[original.Length];
		int w = originalTexture.width;
		int h = originalTexture.height;

		int iRotated, iOriginal;

		for (int j = 0; j < h; ++j) {
			for (int i = 0; i < w; ++i) {
				iRotated = (i + 1) * h - j - 1;
				iOriginal = clockwise ? original.Length - 1 - (j * w + i) : j * w + i;
				rotated[iRotated] = original[iOriginal];
			}
		}

		Texture2D rotatedTexture = new Texture2D(h, w);
		rotatedTexture.SetPixels32(rotated);
		rotatedTexture.Apply();
		return rotatedTexture;
	}

	/// <summary>
	/// Saves the final composite to disk and opens the folder rather than using the share sheet.
	/// </summary>
	public void ShareScreenshotBtnPressed() {
		SaveScreenshotToHDD();
	}

	/// <summary>
	/// Shares the last element of screenShots, which is the composited image once
	/// TakeScreenshotWithOverlay has run.
	/// </summary>
	void ShareScreenshot() {
		NatShare.Share(screenShots[screenShots.Count -1], null);
	}

	/// <summary>
	/// Names the PNG after the recording's file name. For example, "C:\rec\take.mp4" becomes
	/// "take.mp4.png" in dataPath/screenshots. The file is written once per user, but the folder
	/// opens on every press.
	/// </summary>
	void SaveScreenshotToHDD() {
		// save image to hhd
		if (!hasSavedScreenshotToHDD) {
			int lastSeparator = recordingsPath.LastIndexOf('\\');
			string substringName = recordingsPath.Substring(lastSeparator + 1) + ".png";

			if (!Directory.Exists(Application.dataPath + "/screenshots"))
				Directory.CreateDirectory(Application.dataPath + "/screenshots");

			File.WriteAllBytes(Application.dataPath + "/screenshots/" + substringName, screenShots[screenShots.Count - 1].EncodeToPNG());

			hasSavedScreenshotToHDD = true;
		}
		// launch browser to savedPath location
		OpenInFileBrowser.Open(Application.dataPath + "/screenshots");
	}

	/// <summary>
	/// Only the end of the main karaoke video stops the recording; the other players' ends are
	/// ignored.
	/// </summary>
	void HandleVideoEnded(VideoPlayer source) {
		if (source == this.videoPlayer) {
			StopVideoKaraokeAndRecording();
		}
	}

	private void StopVideo() {
		videoPlayer.Stop();

		// Releasing the target texture clears the last frame so it does not linger on screen.
		videoPlayer.targetTexture.Release();
	}
	#endregion

	#region HANDLE_USER_VIDEO
	public void PlaybackUserVideo() {

		StartCoroutine(WaitForSaveOnDiskAndPlaybackVideoCR());
	}

	/// <summary>
	/// Waits for the player to be active, then up to about 5 seconds for OnFinishedRecording to set
	/// the paths. The recorder writes the file asynchronously after Dispose. It checks
	/// recordingsPath but plays originalPath, which keeps the recorder's own separators.
	/// </summary>
	IEnumerator WaitForSaveOnDiskAndPlaybackVideoCR() {
		// android needs permission first

		// try to get permission first
		if (!UnityEngine.Android.Permission.HasUserAuthorizedPermission(UnityEngine.Android.Permission.ExternalStorageRead)) {
			UnityEngine.Android.Permission.RequestUserPermission(UnityEngine.Android.Permission.ExternalStorageRead);
		}

		while (!userVideo.gameObject.activeInHierarchy) {
			yield return new WaitForEndOfFrame();
		}

		float timeOut = 5f;
		// The timeout drops by the frame time each loop, so it measures seconds, not frames.
		while (String.IsNullOrEmpty(recordingsPath) && timeOut > 0) {
			Debug.Log("Waiting for video save: " + timeOut + " | path: " + recordingsPath);

			yield return new WaitForEndOfFrame();
			timeOut -= Time.deltaTime;
		}

		if (!string.IsNullOrEmpty(recordingsPath)) {
			userVideo.url = originalPath;

			Debug.Log("Setting up user video: " + recordingsPath);

			userVideo.prepareCompleted -= HandleOnVideoPrepared;
			userVideo.prepareCompleted += HandleOnVideoPrepared;
			userVideo.Prepare();

			Debug.Log("User video call prepare");
		} else {
			UIManager.instance.ShowWarningToast("Não foi possível reproduzir o vídeo gravado.");
		}
	}

    public void StopUserVideo() {
		userVideo.Stop();
		userVideo.targetTexture.Release();
	}
	#endregion

	#region HANDLE_RECORDING

	public void StartVideoKaraokeAndRecording() {

		// The handle stays set while the coroutine runs, so a second press during startup is
		// ignored.
		if(startingRecordingRoutine == null)
			startingRecordingRoutine = StartCoroutine(StartRecordingCR());
	}

	/// <summary>
	/// Starts the camera if needed, then the backing video (which prepares asynchronously), then
	/// the clock, recorder and camera input, and finally the microphone. Audio therefore only flows
	/// once the recorder exists.
	/// </summary>
	IEnumerator StartRecordingCR() {
		if (!cameraPreview.isCameraPlaying) {
			yield return cameraPreview.StartCamera();
		}

		UIManager.instance.selfieCamAnim.SetBool("Recording", true);

		StartVideo();

		// Start the clock
		recordingClock = new RealtimeClock();
		Debug.Log("sampleRate: " + AudioSettings.outputSampleRate);
		Debug.Log("speakerMode: " + AudioSettings.speakerMode);

		// The same rate and channel count go to both the recorder and the microphone, so the
		// committed samples match the encoder's audio format.
		int sampleRate = 44100; // DO NOT CHANGE THESE
		int channelCount = 1;

		// Start video capture
		videoRecorder = new MP4Recorder(isFestival?1920:videoWidth,isFestival?1080:videoHeight,25,sampleRate,
										channelCount,OnFinishedRecording);
		cameraInput = new CameraInput(videoRecorder, recordingClock, new Camera[] { recordingCamera });


		// Start audio capture
		audioDevice = AudioDevice.Devices[Array.IndexOf(GetMicSources(), selectedMic)];
		audioDevice.StartRecording(sampleRate, channelCount, this);

		// Cleared when done so StartVideoKaraokeAndRecording can start again.
		startingRecordingRoutine = null;
	}

	/// <summary>
	/// Stops any pending start, finishes the recording, stops playback and the camera, logs the
	/// event and advances the UI. Festival mode then flips the music half and saves it.
	/// </summary>
	public void StopVideoKaraokeAndRecording() {

		if (startingRecordingRoutine != null) {
			StopCoroutine(startingRecordingRoutine);
		}
		startingRecordingRoutine = null;

		// Stop recording
		StopRecording();

		// stop player: audio and video
		StopVideo();

		StopCamera();

		UIManager.instance.selfieCamAnim.SetBool("Recording", false);

		SendAnalyticsData(AnalyticsEvent.RECORDED);


		// ir para proximo 'ecra'
		UIManager.instance.AdvanceScreenKaraoke(false);

		if (isFestival) {
			// Alternates 1 and 2, so the next take uses the other half of the music.
			musicHalf = musicHalf == 1 ? 2 : 1;
			SaveData();
		}
	}

	/// <summary>
	/// Samples go to the main recorder when it exists, otherwise to the user-clip recorder. In both
	/// cases they are stamped with recordingClock's time rather than the device's timestamp.
	/// </summary>
	public void OnSampleBuffer(float[] sampleBuffer,int sampleRate,int channelCount, long timestamp) {
		if(videoRecorder != null) {
			// Feed samples to encoder
			videoRecorder.CommitSamples(sampleBuffer, recordingClock.Timestamp);
		}else if(userClipVideoRecorder != null) {
            Debug.Log("Commiting samples to user video");
            userClipVideoRecorder.CommitSamples(sampleBuffer, recordingClock.Timestamp);
		}
	}

	/// <summary>
	/// Does nothing unless the microphone is recording. The microphone stops first so no more
	/// samples arrive, then the camera input stops, then the recorder is disposed, which finishes
	/// the file and later calls OnFinishedRecording.
	/// </summary>
	void StopRecording() {
		if (audioDevice == null) return;
		if (!audioDevice.IsRecording) return;

		audioDevice.StopRecording();

		cameraInput.Dispose();

		videoRecorder.Dispose();
		// Nulling the recorder makes OnSampleBuffer drop any late buffer instead of writing to a
		// disposed recorder.
		videoRecorder = null;
	}

	/// <summary>
	/// For a reported path "/Users/x/take.mp4", recordingsPath becomes "\Users\x\take.mp4" and
	/// thumbnailPath "take.mp4.png". The first snapshot is written as that thumbnail under dataPath
	/// on macOS or Windows only. SaveData then appends both paths.
	/// </summary>
	void OnFinishedRecording(string path) {
		Debug.Log($"Saved recording to: {path}");


		// native windows path + fix on ios/android/macos
		recordingsPath = path.Replace("/", @"\");

		originalPath = path;

        // screenshot path stuff
	    int lastSeparator = recordingsPath.LastIndexOf('\\');
	    string substringName = recordingsPath.Substring(lastSeparator + 1) ;
	    thumbnailPath = substringName + ".png";

		if (OpenInFileBrowser.IsInMacOS) {
			File.WriteAllBytes(Application.dataPath + "/" + thumbnailPath, screenShots[0].EncodeToPNG());
		}else if (OpenInFileBrowser.IsInWinOS) {
			File.WriteAllBytes(Application.dataPath + "\\" + thumbnailPath, screenShots[0].EncodeToPNG());
		}

		SaveData();
	}

	public bool ReviewUserRecordingFullScreen() {
		if (!string.IsNullOrEmpty(originalPath)) {
			// Hands the file path to the operating system's default handler; returns false when no
			// recording has finished.
			Application.OpenURL(originalPath);
			return true;
		}

		return false;
	}
	#endregion

	#region HANDLE_USER_CLIP
	public void StartUserClipVideo() {

		StartCoroutine(WaitForSaveOnDiskAndRecordUserClipCR());
	}

	/// <summary>
	/// Same wait-then-prepare pattern as the user-video playback, but it waits on originalPath and
	/// feeds userClipVideoPlayer.
	/// </summary>
	IEnumerator WaitForSaveOnDiskAndRecordUserClipCR() {
		// android needs permission first

		// try to get permission first
		if (!UnityEngine.Android.Permission.HasUserAuthorizedPermission(UnityEngine.Android.Permission.ExternalStorageRead)) {
			UnityEngine.Android.Permission.RequestUserPermission(UnityEngine.Android.Permission.ExternalStorageRead);
		}


		while (!userClipVideoPlayer.gameObject.activeInHierarchy) {
			yield return new WaitForEndOfFrame();
		}

		float timeOut = 5f;
		while (String.IsNullOrEmpty(originalPath) && timeOut > 0) {
			Debug.Log("Waiting for video save: " + timeOut + " | path: " + originalPath);

			yield return new WaitForEndOfFrame();
			timeOut -= Time.deltaTime;
		}

		if (!string.IsNullOrEmpty(originalPath)) {
			userClipVideoPlayer.url = originalPath;

			Debug.Log("Setting up user video for clip: " + recordingsPath);

			userClipVideoPlayer.prepareCompleted -= HandleOnVideoPrepared;
			userClipVideoPlayer.prepareCompleted += HandleOnVideoPrepared;
			userClipVideoPlayer.Prepare();

			Debug.Log("User clip call prepare");
		} else {
			UIManager.instance.ShowWarningToast("Não foi possível reproduzir o vídeo gravado.");
		}
	}

	/// <summary>
	/// Disposing userClipVideoRecorder finishes the clip file. It must exist when this runs, which
	/// GenerateUserClipCR ensures by creating it before the wait.
	/// </summary>
	public void StopUserClipRecording() {
		if (generateUserClipRoutine != null) {
			StopCoroutine(generateUserClipRoutine);
		}
		generateUserClipRoutine = null;

		if (userClipCameraInput != null)
			userClipCameraInput.Dispose();

		userClipVideoRecorder.Dispose();
		userClipVideoRecorder = null;

		// stop player: audio and video
		userClipVideoPlayer.Stop();

		userClipVideoPlayer.targetTexture.Release();
	}

	void CreateUserClip() {
		if(generateUserClipRoutine == null)
			StartCoroutine(GenerateUserClipCR());
	}

	/// <summary>
	/// Starts clip playback after a 0.25 s warm-up, then records userClipCamera until 11 s after
	/// playback begins. The finished file's path is only logged.
	/// </summary>
	IEnumerator GenerateUserClipCR() {
		// warmup
		yield return new WaitForSeconds(0.25f);


		StartUserClipVideo();

		// start recording
		// Start the clock
		userClipRecordingClock = new RealtimeClock();

		int sampleRate = 44100;
		int channelCount = 1;

		// Start video capture
		userClipVideoRecorder = new MP4Recorder(videoWidth,videoHeight,25,sampleRate,
												channelCount, (string path) =>{
															   Debug.Log("Finished saving userClip at: " + path);
																});
		userClipCameraInput = new CameraInput(userClipVideoRecorder, userClipRecordingClock, new Camera[] { userClipCamera });


		// The 11-second timer starts only once the player is playing, so the preparation time is
		// not counted.
		yield return new WaitUntil(() => userClipVideoPlayer.isPlaying);
		// cut video short
		yield return new WaitForSeconds(11f);

		StopUserClipRecording();

		generateUserClipRoutine = null;
	}
	#endregion

	/**************************************************************
			FIREBASE
	*/
	public bool isFirebaseReady {
		get {
			// Set once dependency checking succeeds in InitFirebase.
			return firebaseApp != null;
		}
	}

	public bool isFirebaseStorageReady {
		get {
			return firebaseStorage != null;
		}
	}

	void InitFirebase() {
		UIManager.instance.warningLabel.text = "A iniciar...";
		Debug.Log("Trying to init firebase");
		// The continuation runs off the main thread, so it only sets fields and appState; Update
		// then acts on them.
		FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task => {
			var dependencyStatus = task.Result;
			if (dependencyStatus == DependencyStatus.Available) {
				firebaseApp = FirebaseApp.DefaultInstance;
				Debug.Log("Firebase has initiated");

				InitFirebaseStorage();
				InitFirebaseDatabase();

				appState = AppState.SERVER_INITIATED;
			} else {
				Debug.LogError(String.Format(
				  "Could not resolve all Firebase dependencies: {0}", dependencyStatus));
				appState = AppState.USER_AUTH_FAILED;
				// Firebase Unity SDK is not safe to use here.
			}
		});
	}

	void InitFirebaseStorage() {
		firebaseStorage = FirebaseStorage.DefaultInstance;
		Debug.Log("Firebase Storage initialized");
	}

	void InitFirebaseDatabase() {
		firebaseDBRef = FirebaseDatabase.DefaultInstance.RootReference;
		Debug.Log("firebaseDBRef: " + firebaseDBRef);
	}

	//
	// POST DATA TO REALTIME DATABASE
	//
	public void UploadUserDataToDB() {
		// Push data to realtime database
		var user = new UserData {
			userName = this.userName,
			userGender = this.userGender,
			userRegion = this.userCity,
			userEmail = this.userEmail,
			userAge = this.userAge,
			videoDownloadURL = this.userRemoteVideoURL,
			videoPath = this.userRemoteVideoPath,
			timeStamp = DateTime.Now.ToString("yyyy/MM/dd h:mm:ss tt"),
			uid = firebaseUser.UserId
		};

		// Builds the record from the current user fields. The timestamp is local time in 12-hour
		// form with AM/PM, and the uid requires a completed anonymous sign-in.
		var userJson = JsonUtility.ToJson(user);

		Debug.Log($"User json: {userJson}");

		// Push creates a new unique child for every call. Success sets hasUploadedUserData, which
		// ends the progress loop, and logs the upload event; failure is only logged.
		firebaseDBRef.Child("users").Push().SetRawJsonValueAsync(userJson).ContinueWith(uploadTask => {
			if (uploadTask.IsFaulted) {
				Debug.Log($"Error setting user Data: {uploadTask.Exception}");
			} else if (uploadTask.IsCompleted) {
				Debug.Log($"userData sent successfuly");
				hasUploadedUserData = true;
				SendAnalyticsData(AnalyticsEvent.UPLOADED);
			}
		});



		// Update amount of entries in database
		if (!string.IsNullOrWhiteSpace(userCity)) {
			// Regional counters are updated only when a city was given. A transaction is used so
			// concurrent clients each add their increment.
			Debug.Log($"Trying to push data to {userCity}");
			var databaseRef = firebaseDBRef.Child("regionData").Child(userCity);
			Debug.Log($"databaseRef: {databaseRef}");

			// Firebase may first run this handler with a null value from the local cache, then run
			// it again with the server value. The null branch seeds a zeroed record, and this entry
			// is then counted on it.
			databaseRef.RunTransaction(mutableData => {
				Dictionary<string, object> statsData = mutableData.Value as Dictionary<string, object>;
				if (statsData == null) {
					Debug.Log("Handling null case");
					statsData = new Dictionary<string, object>();
					statsData["entries"] = 0L;
					statsData["male"] = 0L;
					statsData["female"] = 0L;
					statsData["age1_18"] = 0L; // [5-18]
					statsData["age19_30"] = 0L; // [19-30]
					statsData["age31_45"] = 0L; // [31-45]
					statsData["age46_60"] = 0L; // [46-60]
					statsData["age61plus"] = 0L; // 61+
					mutableData.Value = statsData;

					Debug.Log($"mutableData after null set: {mutableData.ChildrenCount}");
				} else {
					Debug.Log("Trying cenas");
				}
				Debug.Log("After the null case");

				// increment regional data
				// increment regional entries
				long updatedEntriesCount = (long) statsData["entries"];
				statsData["entries"] = updatedEntriesCount + 1;

				// increment gender
				if (!string.IsNullOrWhiteSpace(userGender)) {
					// Exact string match; any other gender value is counted only in entries.
					if (userGender == "Masculino") {
						statsData["male"] = (long) (statsData["male"]) + 1;
					}else if (userGender == "Feminino") {
						statsData["female"] = (long) (statsData["female"]) + 1;
					}
				}

				// increment age group
				if (!string.IsNullOrWhiteSpace(userAge)) {
					// Brackets: 18 or under goes to age1_18, 19 to age19_30, 45 to age31_45, 60 to
					// age46_60 and 61 to age61plus. A non-numeric age makes int.Parse throw inside
					// the handler.
					var parsedAge = int.Parse(userAge);

					if (parsedAge < 19) {
						statsData["age1_18"] = (long) (statsData["age1_18"]) + 1;
					}else if (parsedAge>=19 && parsedAge<=30) {
						statsData["age19_30"] = (long) (statsData["age19_30"]) + 1;
					}else if (parsedAge>=31 && parsedAge<=45) {
						statsData["age31_45"] = (long) (statsData["age31_45"]) + 1;
					}else if (parsedAge>=46 && parsedAge<=60) {
						statsData["age46_60"] = (long) (statsData["age46_60"]) + 1;
					}else if (parsedAge>=61) {
						statsData["age61plus"] = (long) (statsData["age61plus"]) + 1;
					}
				}

				foreach (var localStat in statsData) {
					Debug.Log($"key: {localStat.Key} | va: {localStat.Value}");
				}

				mutableData.Value = statsData;
				// Returning Success proposes this value; if the server's copy has changed
				// meanwhile, the handler runs again on the newer value.
				return TransactionResult.Success(mutableData);
			}).ContinueWith(tsk => {
				if (tsk.IsCanceled) {
					Debug.Log("Data entry task canceled");
					return;
				}

				if (tsk.IsFaulted) {
					Debug.Log("Error writing Database : " + tsk.Exception);
					return;
				}

				Debug.Log($"Task not frockled: {tsk.Result}");

				if (tsk.Result.Value != null) {
					Debug.Log($"return: {tsk.Result.GetRawJsonValue()}");
				}

			});
		}
	}

	/// <summary>
	/// Fetches all region data and keeps only regions that match a tab name, as counter
	/// dictionaries. The continuation uses the current synchronization context so it runs on
	/// Unity's main thread.
	/// </summary>
	public void UpdateStatsDataFromDB() {
		FirebaseDatabase.DefaultInstance
		.GetReference("regionData")
		.GetValueAsync().ContinueWith(statusTask => {
			if (statusTask.IsFaulted) {
				Debug.Log($"Error fetching stats data: {statusTask.Exception}");
			} else if (statusTask.IsCompleted) {
				DataSnapshot snapshot = statusTask.Result;

				allRegionsLiveStats.Clear();

				for (int i = 0; i < UIManager.instance.regionTabGroup.tabButtons.Length; i++) {
					string regionName = UIManager.instance.regionTabGroup.tabButtons[i].GetTabName();
					if (snapshot.HasChild(regionName)) {
						Dictionary<string, object> statsObj = snapshot.Child(regionName).Value as Dictionary<string, object>;

						allRegionsLiveStats.Add(regionName, statsObj);
					}
				}

				Debug.Log($"STATS RETRIEVED OBJ: {allRegionsLiveStats}");
			}
		}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	/// <summary>
	/// Returns the tab names in tab order; these are the keys used in allRegionsLiveStats.
	/// </summary>
	public List<string> GetAllRegionNames() {
		List<string> regionNames = new List<string>();

		for (int i = 0; i < UIManager.instance.regionTabGroup.tabButtons.Length; i++) {
			string regionName = UIManager.instance.regionTabGroup.tabButtons[i].GetTabName();
			regionNames.Add(regionName);
		}

		return regionNames;
	}

	public bool isStatsUpdated {
		get {
			return allRegionsLiveStats.Count > 0;
		}
	}

	// user send to db
	public void StartUploadProcess() {
		// Offline or with debugError set, the UI is told at once that the upload failed.
		if (Application.internetReachability == NetworkReachability.NotReachable || debugError) {
			UIManager.instance.UploadFinished(false);
		}else{
			UploadVideo();
		}
	}

	//
	// UPLOAD AND POST DB
	//
	public void UploadVideo() {

		PositionScreenshotInFinalMenu();

		StartCoroutine(WaitForUploadsAndUpdateCR());

		StorageReference storageRef = firebaseStorage.RootReference;

		int lastSeparator = recordingsPath.LastIndexOf('\\');
		string substringName = recordingsPath.Substring(lastSeparator + 1);

		StorageReference uploadRef = storageRef.Child("userVideos/" + substringName);

		// Keeps the storage reference's string form for the database record.
		userRemoteVideoPath = uploadRef.ToString();

		Debug.Log($"Upload Ref: {uploadRef}");

		// Create file metadata including the content type
		var newMetadata = new MetadataChange {
			ContentType = "video/mp4"
		};

		var task = uploadRef.PutFileAsync(originalPath, newMetadata, new StorageProgress<UploadState>(state => {
			// Called as bytes are sent; the ratio feeds the progress bar.
			uploadProgress = (float) state.BytesTransferred / state.TotalByteCount;
		}), System.Threading.CancellationToken.None);

		// Runs on the main thread's context, so it can safely call UIManager. The nested URL
		// continuation has no scheduler.
		task.ContinueWith(resultTask => {
			if (!resultTask.IsFaulted && !resultTask.IsCanceled) {
				Debug.Log("Upload finished.");
				StorageMetadata downloadMetadata = resultTask.Result;
				hasUploadedVideo = true;
				downloadMetadata.Reference.GetDownloadUrlAsync().ContinueWith(urlRetrieveTask => {
					if (!urlRetrieveTask.IsFaulted && !urlRetrieveTask.IsCanceled) {
						Uri downloadUri = urlRetrieveTask.Result;

						userRemoteVideoURL = downloadUri.ToString();
					} else {
						Debug.Log($"Erro retrieving download url: {urlRetrieveTask.Status}");
					}
					UploadUserDataToDB();
				
				});
			} else {
				Debug.Log($"Upload error: {resultTask.Status} | e: {task.Exception}");

				UIManager.instance.UploadFinished(false);
			}
		}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	/// <summary>
	/// Waits for the FINAL screen, then shows the larger of fake and real progress until the video
	/// finishes. After 2 s the fake value is 0.5, and it stops at 0.9 after 3.6 s. It then shows
	/// full progress until the user record is stored, and reports success.
	/// </summary>
	IEnumerator WaitForUploadsAndUpdateCR() {
		while (UIManager.instance.currentState != UIManager.ScreenState.FINAL)
			yield return new WaitForEndOfFrame();

		while (!hasUploadedVideo || !hasUploadedUserData) {
			if (!hasUploadedVideo) {
				fakeUploadTimer += Time.deltaTime * 0.25f;

				if (fakeUploadTimer > 0.9f)
					fakeUploadTimer = 0.9f;

				float finalProgress = fakeUploadTimer > uploadProgress ? fakeUploadTimer : uploadProgress ;

				UIManager.instance.UploadProgress(finalProgress);

			}else if(!hasUploadedUserData) {
				UIManager.instance.UploadProgress(1, true);
			}

			yield return new WaitForEndOfFrame();
		}

		UIManager.instance.UploadFinished(true);
	}

	/// <summary>
	/// LOGIN is logged once per run through the flag; RECORDED and UPLOADED are logged on every
	/// call.
	/// </summary>
	public void SendAnalyticsData(AnalyticsEvent type) {
		switch (type) {
			case AnalyticsEvent.LOGIN:
				if (!hasSentLoginAnalyticsEvent) {
					hasSentLoginAnalyticsEvent = true;

					Firebase.Analytics.FirebaseAnalytics.LogEvent("user_login");
				}
				break;
			case AnalyticsEvent.RECORDED:
				Firebase.Analytics.FirebaseAnalytics.LogEvent("user_recorded_video");
				break;
			case AnalyticsEvent.UPLOADED:
				Firebase.Analytics.FirebaseAnalytics.LogEvent("user_uploaded");
				break;
		}
	}

	#region MISC
	/// <summary>
	/// Mobile never shows the picker. On desktop it shows when forced, otherwise only while a
	/// device is unchosen and there is more than one camera or microphone. For example, one camera
	/// and two microphones gives true.
	/// </summary>
	public bool ShouldShowSourcePicker() {
		if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
			return false;

		if (overrideShowPickers) {
			return true;
		}

		if (selectedMicIndex != -1 && selectedCameraIndex != -1) {
			return false;
		}

		// Counts the devices directly, the same sources used by GetCameraSources and
		// GetMicSources.
		var cameraSources = WebCamTexture.devices.Length;
		var micSources = Microphone.devices.Length;

		return (cameraSources > 1 || micSources > 1);
	}

	public string[] GetCameraSources() {
		List<string> source = new List<string>();

		foreach (var item in WebCamTexture.devices) {
			source.Add(item.name);
		}

		return source.ToArray();
	}

	public string[] GetMicSources() {
		return Microphone.devices;
	}

	/// <summary>
	/// Clears per-user fields, upload flags and paths, stops devices, playback and coroutines, and
	/// resets the UI and screenshots. Saved PlayerPrefs are left untouched. appState returns to
	/// APP_START, which Update ignores until InitApp runs again.
	/// </summary>
	public void ResetApp() {
		// reset user appState
		userName = "";
		userGender = "";
		userCity = "";
		userEmail = "";
		userAge = "";
		userRemoteVideoURL = "";
		userRemoteVideoPath = "";

		appState = AppState.APP_START;

		uploadProgress = 0;
		hasUploadedVideo = false;
		hasUploadedUserData = false;
		overrideShowPickers = false;
		recordingsPath = null;
		originalPath = null;
		thumbnailPath = null;
		fakeUploadTimer = 0;

		// stopping player
		StopCamera();

		StopVideo();

		StopRecording();

		// This stops all coroutines, including the restart routine, so its handle is cleared too.
		StopAllCoroutines();
		startingRecordingRoutine = null;
		restartRoutine = null;
		// stop everything that was going on

		UIManager.instance.selfieCamAnim.SetBool("Recording", false);

		videoPlayer.targetTexture.Release();


		// reset UIManager
		UIManager.instance.ResetUI();

		// reset the rest
		hasSavedScreenshotToHDD = false;
		screenShots.Clear();

	}

	public void RestartApp() {
		ResetApp();

		if (restartRoutine == null) {
			restartRoutine = StartCoroutine(DelayedSceneRestartCR());
		}
	}

	IEnumerator DelayedSceneRestartCR() {
		// Uses real time, so the delay does not depend on Time.timeScale.
		yield return new WaitForSecondsRealtime(0.5f);

		// Reloading fires sceneLoaded, which leads to HandleOnSceneChanged and a fresh InitApp on
		// this persistent instance.
		SceneManager.LoadScene(SceneManager.GetActiveScene().name);
		restartRoutine = null;
	}

	public void WriteToCSV() {

		// Creates the file with a header row the first time, then appends one row per call. The
		// Video column holds only the recording's file name.
		string destination = Path.Combine(GetPath(), fileName);

		StreamWriter writer;

		if (!File.Exists(destination)) {
			writer = File.CreateText(destination);
			var header = string.Join(",", new string[] { "Nome", "Genero", "Cidade", "Video", "Email" });
			writer.WriteLine(header);
		} else {
			writer = new StreamWriter(destination, true);
		}

		// get only end path from video path
		string cleanedupRecording = "";
		if (recordingsPath != null) {
			int lastSeparator = recordingsPath.LastIndexOf('\\');
			cleanedupRecording = recordingsPath.Substring(lastSeparator + 1);
		}

		var dataToWrite = string.Join(",", new string[] { userName, userGender, userCity, cleanedupRecording, userEmail });
		writer.WriteLine(dataToWrite);


		writer.Close();
	}

	private string GetPath() {
		// Keeps the trailing slash that WriteToCSV's Path.Combine relies on.
		return Application.dataPath + "/";
	}

	public void ShowTouchKeyboard() {
		// Acts only on Windows, and only after InitAppCR has created the keyboard.
		if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer) {
			if (virtualKeyboard != null)
				virtualKeyboard.ShowTouchKeyboard();
		}
	}

	public void HideTouchKeyboard() {
		if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer) {
			if (virtualKeyboard != null)
				virtualKeyboard.HideTouchKeyboard();
		}
	}
	#endregion
}
