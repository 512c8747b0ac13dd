/*
 * Drives each job of the app end to end through a Booth: a test starts the app with command-line
 * switches, replays click, type, pick and wait commands, then checks the UI and app singletons,
 * PlayerPrefs, files under the data folder and the Firebase folder. Some steps call UI or app
 * methods directly through Engine.Do, for cases no command reaches, such as two Next presses in
 * one step. Each test disposes its Booth, which resets the engine and removes its folder.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using StandIn;
using UnityEngine;
using Xunit;
using Screen = UIManager.ScreenState;

/// <summary>One test a job of the app, driven through the start as a user drives it.</summary>
public class JobTests {
    [Fact]
    public void StartReachesReadyAndTheIntroAnimation() {
        using (new Booth().Start()) {
            Assert.Equal(AppManager.AppState.READY, Booth.App.appState);
            Assert.True(Booth.UI.introScreenAnim.GetBool("Ready"));
        }
    }

    [Fact]
    public void MenuTabsWaitForReadyAndStayDuringRecord() {
        using (var b = new Booth().Start("--offline")) {
            // With --offline the Karaoke tab is refused and the area stays INTRO; only after
            // 'network on' does the Stats tab open.
            b.Do("click Karaoke");
            Assert.Equal(UIManager.AppState.INTRO, Booth.UI.appCurrentArea);
            b.Do("network on", "click Stats");
            Assert.Equal(UIManager.AppState.STATS, Booth.UI.appCurrentArea);
            // Three Nexts reach the RECORD screen; from there the Intro and Stats clicks leave
            // both the area and the screen unchanged.
            b.Do("click Karaoke", "click Next", "click Next", "click Next", "click Intro", "click Stats");
            Assert.Equal(UIManager.AppState.KARAOKE, Booth.UI.appCurrentArea);
            Assert.Equal(Screen.RECORD, Booth.UI.currentState);
        }
    }

    [Fact]
    public void KaraokeScreensGoInOrderAndNotMidTransition() {
        using (var b = new Booth().Start()) {
            b.Do("click Start");
            Assert.Equal(Screen.INTRO, Booth.UI.currentState);
            // Both presses run in one step, so the second arrives while the first transition is
            // still running; ending at TERMOS, one screen past INTRO, shows that the second press
            // was ignored.
            Engine.Do(() => {
                Booth.UI.NextButtonPressed();
                Booth.UI.NextButtonPressed();
            });
            Assert.Equal(Screen.TERMOS, Booth.UI.currentState);
            // 'wait 0' lets the pending transition finish, so the two Nexts that follow each move
            // one screen, from TERMOS to RECORD.
            b.Do("wait 0", "click Next", "click Next");
            Assert.Equal(Screen.RECORD, Booth.UI.currentState);
        }
    }

    [Fact]
    public void PickerFillsTheDropdownsAndSavesThePick() {
        var b = new Booth();
        using (b) {
            // With two cameras and two microphones, counting from 0, the seeded indices 2 and 3
            // name no device, so neither stored choice is kept.
            b.Seed(Path.Combine(b.Data, "PlayerPrefs.json"), "{\"video\":2,\"audio\":3}");
            b.Start("--cameras", "2", "--mics", "2").Do("click Start", "click Next", "click Next", "click Next");
            Assert.Equal(new[] { "Camera 1", "Camera 2" }, Booth.UI.videoDropdown.options.Select(o => o.text));
            b.Do("pick Camera 1");
            Assert.Equal("Camera 2", Booth.App.cameraPreview.cameraTexture.deviceName);
            Assert.Equal(1, Booth.App.selectedCameraIndex);
            Assert.Equal(1, PlayerPrefs.GetInt("video"));
            Assert.True(Booth.App.cameraPreview.isCameraPlaying);
            // The saved microphone is gone and none was picked: the take records with the first one.
            b.Do("click Done", "click Record", "wait 25");
            Assert.Equal(Screen.REVIEW, Booth.UI.currentState);
            Assert.True(File.Exists(Booth.App.originalPath));
        }
    }

    [Fact]
    public void TakeLeavesFileThumbnailAndPathsAndReviews() {
        using (var b = new Booth().Start()) {
            // Take goes from Start through three Nexts to Record and then waits 25 seconds, which
            // must be long enough for the take to end and the review to begin.
            b.Do(Booth.Take);
            Assert.Equal(Screen.REVIEW, Booth.UI.currentState);
            Assert.Equal(4, Booth.App.screenShots.Count);
            Assert.True(File.Exists(Booth.App.originalPath));
            // thumbnailPath is relative, so it is joined to the data folder before checking the
            // file.
            Assert.True(File.Exists(Path.Combine(b.Data, Booth.App.thumbnailPath)));
            Assert.Equal(Booth.App.originalPath, PlayerPrefs.GetString("videoPaths", ""));
            Assert.True(Booth.App.userVideo.isPlaying);
        }
    }

    [Fact]
    public void DiscardDeletesTheTakeAndItsPath() {
        using (var b = new Booth().Start()) {
            b.Do(Booth.Take);
            var take = Booth.App.originalPath;
            // Discard asks for confirmation; Yes deletes the take and empties the stored path
            // list.
            b.Do("click Discard", "click Yes");
            Assert.False(File.Exists(take));
            Assert.Equal("", PlayerPrefs.GetString("videoPaths", "x"));
            Assert.Equal(UIManager.AppState.INTRO, Booth.UI.appCurrentArea);
            b.Do(Booth.Take);
            // After the discard and a fresh take, thumbnailPaths holds only the new video's file
            // name plus .png, e.g. take.mp4 gives take.mp4.png, so nothing of the discarded take
            // is left in it.
            Assert.Equal(Path.GetFileName(PlayerPrefs.GetString("videoPaths", "")) + ".png", PlayerPrefs.GetString("thumbnailPaths", ""));
        }
    }

    [Fact]
    public void FormStoresNameGenderAgeDistrictEmail() {
        using (var b = new Booth().Start()) {
            // Form passes two screens with Next, then fills the name, gender and age, district and
            // email; gender and district are chosen by clicking their labels.
            b.Do(Booth.Take.Concat(Booth.Form).Append("click SendEmail").ToArray());
            var app = Booth.App;
            Assert.Equal(new[] { "Ana", "Feminino", "34", "Lisboa", "ana@example.com" }, new[] { app.userName, app.userGender, app.userAge, app.userCity, app.userEmail });
        }
    }

    [Fact]
    public void UploadWritesUserAndDistrictAndSucceeds() {
        using (var b = new Booth().Start()) {
            b.Do(Booth.Take.Concat(Booth.Form).Append("click SendEmail").ToArray());
            Assert.True(Booth.UI.finalScreenAnim.GetBool("Finished"));
            var db = JsonDocument.Parse(b.Database).RootElement;
            var user = db.GetProperty("users").EnumerateObject().Single().Value;
            Assert.Equal("Lisboa", user.GetProperty("userRegion").GetString());
            // videoDownloadURL is a file URI; its local path must point to an existing file.
            Assert.True(File.Exists(new System.Uri(user.GetProperty("videoDownloadURL").GetString()).LocalPath));
            // A district seen for the first time starts at one entry.
            Assert.Equal(1, db.GetProperty("regionData").GetProperty("Lisboa").GetProperty("entries").GetInt32());
            // Analytics events are appended one per line, in the order login, recorded video,
            // upload.
            Assert.Equal("user_login\nuser_recorded_video\nuser_uploaded\n", File.ReadAllText(Path.Combine(b.Firebase, "analytics.log")));
        }
    }

    [Fact]
    public void FinalScreenSavesTheScreenshotAndOpensItsFolderThenRestarts() {
        using (var b = new Booth().Start()) {
            b.Do(Booth.Take.Concat(Booth.Form).Append("click SendEmail").Append("click Save").ToArray());
            // The screenshot is named after the take's file name plus .png, in the screenshots
            // folder under the data folder.
            var png = Path.Combine(b.Data, "screenshots", Path.GetFileName(Booth.App.originalPath) + ".png");
            var saved = new Texture2D(1, 1);
            Assert.True(saved.LoadImage(File.ReadAllBytes(png)));
            // LoadImage resizes the 1×1 texture to the image's own size, so a width of 1280 checks
            // the saved file rather than the placeholder.
            Assert.Equal(1280, saved.width);
            Assert.Equal("file://" + b.Data + "/screenshots", Application.openedURLs.Last());
            // RestartApp is called directly first; the Restart click and a three-second wait must
            // still land on the INTRO area.
            Engine.Do(Booth.App.RestartApp);
            b.Do("click Restart", "wait 3");
            Assert.Equal(UIManager.AppState.INTRO, Booth.UI.appCurrentArea);
            // The second user is made by replacing the name, email and district in the form
            // commands; both users must then be stored, Ana before Rui.
            var rui = Booth.Form.Select(c => c.Replace("Ana", "Rui").Replace("ana@", "rui@").Replace("Lisboa", "Faro"));
            b.Do(Booth.Take.Concat(rui).Append("click SendEmail").ToArray());
            var users = JsonDocument.Parse(b.Database).RootElement.GetProperty("users").EnumerateObject().Select(u => u.Value);
            Assert.Equal(new[] { "Ana Lisboa ana@example.com", "Rui Faro rui@example.com" }, users.Select(u => string.Join(" ", new[] { "userName", "userRegion", "userEmail" }.Select(k => u.GetProperty(k).GetString()))));
        }
    }

    [Fact]
    public void GalleryShowsTheSavedTakeAndOpensIt() {
        using (var b = new Booth().Start()) {
            b.Do(Booth.Take);
            var take = Booth.App.originalPath;
            // The second Start reuses the same data folder, so the gallery lists the first take as
            // a single polaroid; clicking it opens the video's file URL.
            b.Start().Do("click Polaroid(Clone)");
            Assert.True(Booth.UI.polaroidScrollAnim.GetBool("HasRecordings"));
            Assert.Equal("file://" + take, Application.openedURLs.Last());
            var image = Booth.UI.galleryContainer.GetComponentsInChildren<GalleryPolaroid>().Single().img;
            var first = image.texture;
            b.Do("click Karaoke", "click Intro");
            // The gallery image has no texture until the Karaoke tab is opened and the Intro tab
            // is shown again.
            Assert.True(first == null && image.texture != null);
        }
    }

    [Fact]
    public void StatsBarPerDistrictAndStarOnTheHighest() {
        var b = new Booth();
        using (b) {
            // Only two districts are seeded, yet 20 bars must exist, so districts without data get
            // a bar too.
            b.Seed(Path.Combine(b.Firebase, "database.json"), "{\"isAppLive\":true,\"regionData\":{\"Faro\":{\"entries\":4340},\"Lisboa\":{\"entries\":44880}}}");
            b.Start().Do("click Stats");
            var bars = Booth.UI.statsAreaObj.gameObject.GetComponent<StatsScreen>().regionBars;
            Assert.Equal(20, bars.Count);
            Assert.Equal(0.1f, bars["Faro"].barFill.fillAmount, 3);
            Assert.Equal(0.2f, bars["Lisboa"].barFill.fillAmount, 3);
            // The star goes only to the district with the most entries, here Lisboa with 44880.
            Assert.True(bars["Lisboa"].anim.GetBool("Star"));
            Assert.False(bars["Faro"].anim.GetBool("Star"));
        }
    }

    [Fact]
    public void ToastFadesAndDialogsRunTheirCallbacks() {
        using (var b = new Booth().Start()) {
            var ui = Booth.UI;
            // A one-second toast is checked at 1.5 s, partly faded, and at 3 s, fully gone.
            Engine.Do(() => ui.ShowWarningToast("Olá", 1f));
            Engine.RunSeconds(1.5f);
            Assert.InRange(ui.toastPanel.alpha, 0.5f, 0.8f);
            Engine.RunSeconds(1.5f);
            Assert.Equal(0f, ui.toastPanel.alpha);

            string pressed = "";
            // The same one-button toast is shown twice; if listeners stacked, the second click
            // would add "okok" and the result would start "okokok", so "okok" proves one call per
            // click.
            for (int i = 0; i < 2; i++) {
                Engine.Do(() => ui.ShowInteractalbeToast("m", "t", "s", "OK", () => pressed += "ok"));
                b.Do("click Ok");
            }
            // Two-button dialogs: No must run only the second callback and Yes only the first, and
            // the panel ends hidden.
            Engine.Do(() => ui.ShowInteractalbeToast("m", "t", "s", "Sim", "Não", () => pressed += "yes", () => pressed += "no"));
            b.Do("click No");
            Engine.Do(() => ui.ShowInteractalbeToast("m", "t", "s", "Sim", "Não", () => pressed += "yes", () => pressed += "no"));
            b.Do("click Yes");
            Assert.Equal("okoknoyes", pressed);
            Assert.Equal(0f, ui.interactableToastPanel.alpha);

            Engine.Do(() => ui.ShowDebugText("debug", new Color(1, 0, 0), 0.5f));
            // The debug text takes the red and green of the given color, and its alpha starts at
            // 1.
            Assert.Equal((1f, 0f, 1f), (ui.debugText.color.r, ui.debugText.color.g, ui.debugText.alpha));
            Engine.RunSeconds(2.5f);
            Assert.True(ui.debugText.alpha <= 0f);
        }
    }

    [Fact]
    public void LinkOpensItsUrl() {
        using (var b = new Booth().Start()) {
            b.Do("click Link 3");
            Assert.Empty(Application.openedURLs);
            b.Do("click Link 30");
            Assert.Equal("https://example.com/termos", Application.openedURLs.Single());
        }
    }

    [Fact]
    public void TabGroupKeepsOneTabSelected() {
        using (var b = new Booth().Start()) {
            // Skip passes the name screen; clicking Masculino and then Feminino must leave only
            // the second tab selected.
            b.Do(Booth.Take.Concat(new[] { "click Next", "click Next", "click Skip", "click Masculino", "click Feminino" }).ToArray());
            var tabs = Booth.UI.generoTabGroup;
            Assert.Equal(new[] { false, true }, tabs.tabButtons.Select(t => t.isSelected));
            Assert.Equal(1, tabs.selectedIndex);
        }
    }

    [Fact]
    public void TouchKeyboardStartsOnSelectAndStopsOnSubmit() {
        using (var b = new Booth()) {
            var script = Path.Combine(b.Folder, "keyboard.sh");
            // The keyboard script writes its own process id next to itself, then replaces itself
            // with sleep through exec, so the same pid stays alive until it is stopped.
            b.Seed(script, "#!/bin/sh\necho $$ > \"$0.pid\"\nexec sleep 60\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            System.Environment.SetEnvironmentVariable("TOUCH_KEYBOARD", script);
            try {
                // In festival mode on WindowsPlayer, typing into the Email field must launch the
                // program named by TOUCH_KEYBOARD.
                b.Start("--festival", "--platform", "WindowsPlayer").Do(Booth.Take.Append("wait 10").Append("type Email ana@example.com").ToArray());
                // The pid file is read only once it ends in a newline, so a half-written id is
                // never parsed.
                Assert.True(Eventually(() => File.Exists(script + ".pid") && File.ReadAllText(script + ".pid").EndsWith("\n")));
                var proc = "/proc/" + File.ReadAllText(script + ".pid").Trim();
                // On Linux /proc holds a folder for each running process id, so its presence shows
                // the keyboard is running and its removal shows it stopped.
                Assert.True(Directory.Exists(proc));
                b.Do("submit Email");
                Assert.True(Eventually(() => !Directory.Exists(proc)));
            } finally {
                // The variable is cleared even when an assertion fails, so later tests in the same
                // process start no keyboard.
                System.Environment.SetEnvironmentVariable("TOUCH_KEYBOARD", null);
            }
        }
    }

    /// <summary>
    /// Polls up to 100 times, 50 ms apart, about five seconds, then returns the condition's final
    /// value.
    /// </summary>
    static bool Eventually(System.Func<bool> condition) {
        for (int i = 0; i < 100 && !condition(); i++)
            System.Threading.Thread.Sleep(50);
        return condition();
    }

    [Fact]
    public void AnimEndedHidesItsObject() {
        using (new Booth().Start()) {
            var save = Booth.App.saveAnim;
            Engine.Do(() => save.SetActive(true));
            // The save animation's end event must hide the object it sits on.
            Engine.Do(save.GetComponent<SaveAnimTriggers>().AnimEnded);
            Assert.False(save.activeSelf);
        }
    }
}
