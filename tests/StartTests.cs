using Player;
using Xunit;

public class StartTests {
    [Fact]
    public void StartReachesReady() {
        App.Start("--data", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "karaoke-start"));
        Assert.Equal(AppManager.AppState.READY, AppManager.instance.appState);
    }
}
