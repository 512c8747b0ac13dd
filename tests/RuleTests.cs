/*
 * Checks the rules under the jobs: campaign and network gating, festival mode, form validation
 * messages, the district percentage formula, per-district counters, offline upload failure,
 * song-half rotation and the limits on stored preferences. Tests that depend on stored data seed
 * database.json or PlayerPrefs.json before Start.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using StandIn;
using UnityEngine;
using Xunit;
using Screen = UIManager.ScreenState;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests {
    [Fact]
    public void CampaignSwitchedOffEndsTheStart() {
        var b = new Booth();
        using (b) {
            // isAppLive set to false ends the campaign; the second Booth shows that a database
            // without the key is treated the same way.
            b.Seed(Path.Combine(b.Firebase, "database.json"), "{\"isAppLive\": false}");
            b.Start().Do("click Karaoke");
            Assert.Equal(AppManager.AppState.CAMPAIGN_ENDED, Booth.App.appState);
            Assert.Equal("Esta campanha já terminou.", Booth.UI.warningLabel.text);
            // Execute answers with text starting "no Start here" when the Start button cannot be
            // reached.
            Assert.StartsWith("no Start here", b.Do("click Start"));
            Assert.Equal(UIManager.AppState.INTRO, Booth.UI.appCurrentArea);
        }
        var missing = new Booth();
        using (missing) {
            missing.Seed(Path.Combine(missing.Firebase, "database.json"), "{}");
            missing.Start().Do("wait 3");
            Assert.Equal(AppManager.AppState.CAMPAIGN_ENDED, Booth.App.appState);
        }
    }

    [Fact]
    public void OfflineStartWaitsUntilOnline() {
        using (var b = new Booth().Start("--offline")) {
            b.Do("wait 5");
            Assert.Equal(AppManager.AppState.WAITING_FOR_INTERNET, Booth.App.appState);
            Assert.Equal("É necessário ligação à internet para participar.", Booth.UI.warningLabel.text);
            Assert.StartsWith("no Start here", b.Do("click Start"));
            // Going online moves the app from WAITING_FOR_INTERNET to READY without a restart.
            b.Do("network on");
            Assert.Equal(AppManager.AppState.READY, Booth.App.appState);
            b.Do("click Start");
            Assert.Equal(Screen.INTRO, Booth.UI.currentState);
        }
    }

    [Fact]
    public void FestivalSkipsFirebase() {
        using (var b = new Booth().Start("--festival")) {
            Assert.True(Booth.UI.introScreenAnim.GetBool("Ready"));
            // Festival mode reaches the intro animation while the app state stays APP_START, and
            // no database file is written.
            Assert.Equal(AppManager.AppState.APP_START, Booth.App.appState);
            Assert.False(File.Exists(Path.Combine(b.Firebase, "database.json")));
        }
    }

    [Fact]
    public void FormWarnsAndStaysOnEachScreen() {
        using (var b = new Booth().Start()) {
            // "Al" has two letters, one short of the minimum of three.
            b.Do(Booth.Take.Concat(new[] { "click Next", "click Next", "type Name Al", "click Next" }).ToArray());
            Assert.Equal(("Nome necessita de 3 caracteres mínimo.", Screen.FORM_NOME), (Booth.UI.toastText.text, Booth.UI.currentState));
            // Five spaces pass a three-character length count, yet the name screen must still
            // refuse them.
            Engine.Do(() => Booth.UI.nomeField.tmpInput.text = "     ");
            b.Do("click Next");
            Assert.Equal(Screen.FORM_NOME, Booth.UI.currentState);
            // An age without a gender is refused; below, a gender with a blank age is refused too.
            b.Do("click Skip", "type Age 34", "click Next");
            Assert.Equal(("Necessita escolher um género e idade.", Screen.FORM_GENERO), (Booth.UI.toastText.text, Booth.UI.currentState));
            b.Do("click Masculino", "type Age  ", "click Next");
            Assert.Equal(Screen.FORM_GENERO, Booth.UI.currentState);
            b.Do("click Skip", "click Next");
            Assert.Equal(("Necessita escolher um distrito.", Screen.FORM_CIDADE), (Booth.UI.toastText.text, Booth.UI.currentState));
            b.Do("click Skip", "type Email ana@example", "click SendEmail");
            Assert.Equal(("Email inválido.", Screen.FORM_EMAIL), (Booth.UI.toastText.text, Booth.UI.currentState));
            Assert.Null(Booth.App.userName);
            b.Do("type Email ana@example.info", "click SendEmail");
            Assert.Equal("ana@example.info", Booth.App.userEmail);
        }
    }

    [Fact]
    public void PercentageIsEntriesPerThousandClampedTo3And100() {
        using (new Booth().Start()) {
            var stats = Booth.UI.statsAreaObj.gameObject.GetComponent<StatsScreen>();
            // Tracing the pairs: 4340 gives 10 and 43399 gives 99, so any fraction is cut off, not
            // rounded; 1302 gives exactly 3, 0 is raised to the floor of 3, and 90000 is capped at
            // 100.
            Assert.Equal(new[] { 3, 3, 10, 99, 100, 100 }, new[] { 0, 1302, 4340, 43399, 43400, 90000 }.Select(n => stats.GetPercentageForRegion("Faro", n)));
        }
    }

    [Fact]
    public void TransactionCountsGendersAndAgeGroupsAfterSeedingAnEmptyDistrict() {
        using (var b = new Booth().Start()) {
            var app = Booth.App;
            // Ten uploads into Beja: Masculino counts 3 and Feminino 5, while Outro and the empty
            // gender add only to entries; ages fall as 5,18 into 1–18, 19,30 into 19–30, 31,45
            // into 31–45, 46,60 into 46–60 and 61 into 61+, and the empty age is counted in no
            // group.
            var people = new[] { ("Masculino", "5"), ("Masculino", "18"), ("Feminino", "19"), ("Feminino", "30"), ("Outro", "31"), ("Feminino", "45"), ("Masculino", "46"), ("Feminino", "60"), ("Feminino", "61"), ("", "") };
            foreach (var (gender, age) in people) {
                Engine.Do(() => {
                    app.userCity = "Beja";
                    app.userGender = gender;
                    app.userAge = age;
                    app.UploadUserDataToDB();
                });
            }
            var beja = JsonDocument.Parse(b.Database).RootElement.GetProperty("regionData").GetProperty("Beja");
            var counts = new[] { "entries", "male", "female", "age1_18", "age19_30", "age31_45", "age46_60", "age61plus" }.Select(k => beja.GetProperty(k).GetInt64());
            Assert.Equal(new long[] { 10, 3, 5, 2, 2, 2, 2, 1 }, counts);
        }
    }

    [Fact]
    public void UploadFailsWhenOffline() {
        using (var b = new Booth().Start()) {
            // The network goes off just before SendEmail: the final screen must show Falha and no
            // user may be written.
            b.Do(Booth.Take.Concat(Booth.Form).Append("network off").Append("click SendEmail").ToArray());
            Assert.True(Booth.UI.finalScreenAnim.GetBool("Falha"));
            Assert.False(Booth.UI.finalScreenAnim.GetBool("Finished"));
            Assert.DoesNotContain("users", b.Database);
        }
    }

    [Fact]
    public void FestivalAlternatesHalvesFallsBackAndWritesCsv() {
        using (var b = new Booth().Start("--festival")) {
            b.Do(Booth.Take.Append("wait 10").ToArray());
            // The first festival take plays half 1 and stores 2 as the half for the next take.
            Assert.EndsWith("festival_half1.mp4", Booth.App.videoPlayer.url);
            Assert.Equal((2, 2), (Booth.App.musicHalf, PlayerPrefs.GetInt("musicHalf")));
            b.Do("type Email ana@example.com", "click SendEmail", "click Restart");
            // Festival mode appends each submitted email to user_data.csv as the last field of a
            // line.
            Assert.EndsWith(",ana@example.com", File.ReadAllLines(Path.Combine(b.Data, "user_data.csv")).Last());
            b.Do(Booth.Take.Append("wait 10").Append("click Restart").ToArray());
            Assert.EndsWith("festival_half2.mp4", Booth.App.videoPlayer.url);
            Assert.Equal(2, PlayerPrefs.GetString("videoPaths", "").Split(',').Length);
            var thumbnails = Directory.GetFiles(b.Data, "*.mp4.png").Select(f => System.Convert.ToBase64String(File.ReadAllBytes(f)));
            // The two takes must leave two distinct thumbnails, compared by their bytes.
            Assert.Equal(2, thumbnails.Distinct().Count());
            // With half 1's file deleted, the third take, due to play half 1 again, falls back to
            // half 2.
            File.Delete(Path.Combine(b.Data, "festival_half1.mp4"));
            b.Do(Booth.Take);
            Assert.EndsWith("festival_half2.mp4", Booth.App.videoPlayer.url);
        }
    }

    [Fact]
    public void StoredSongHalfIsClampedTo1Or2() {
        var b = new Booth();
        using (b) {
            // The stored 7 is out of range and is clamped to 2, the highest allowed half.
            b.Seed(Path.Combine(b.Data, "PlayerPrefs.json"), "{\"musicHalf\":7}");
            b.Start();
            Assert.Equal(2, Booth.App.musicHalf);
        }
    }

    [Fact]
    public void StoredDeviceIndexIsKeptOnlyWhileTheDeviceExists() {
        var b = new Booth();
        using (b) {
            // Without --mics, index 1 names no microphone, giving -1 while selectedMic falls back
            // to Microphone 1; index 1 names Camera 2 among two cameras and is kept.
            b.Seed(Path.Combine(b.Data, "PlayerPrefs.json"), "{\"video\":1,\"audio\":1}");
            b.Start("--cameras", "2");
            Assert.Equal((1, -1), (Booth.App.selectedCameraIndex, Booth.App.selectedMicIndex));
            Assert.Equal(("Camera 2", "Microphone 1"), (Booth.App.selectedCamera, Booth.App.selectedMic));
        }
    }

    [Fact]
    public void RotatedCameraSwapsItsSides() {
        using (var b = new Booth().Start("--platform", "Android")) {
            b.Do("click Start", "click Next", "click Next", "click Record");
            var preview = Booth.App.cameraPreview;
            Assert.Equal((720, 1280), (preview.width, preview.height));
            // On Android the preview's sides are swapped to 720×1280, so the fitter's ratio is 720
            // / 1280 = 0.5625.
            Assert.Equal(0.5625f, preview.aspectFitters[0].aspectRatio);
        }
    }
}
