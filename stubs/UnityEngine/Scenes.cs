// Stand-in for UnityEngine.SceneManagement: scenes are registered by name with a function that
// builds them (StandIn.Engine.RegisterScene); a load takes effect on the next frame.
using StandIn;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement {
    public enum LoadSceneMode {
        Single,
        Additive
    }

    public struct Scene {
        public string name { get; internal set; }
    }

    public static class SceneManager {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() {
            return new Scene { name = Engine.activeScene };
        }

        public static void LoadScene(string sceneName) {
            Engine.LoadNextFrame(sceneName);
        }

        // Progress goes to 0.9, then the load waits for allowSceneActivation.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) {
            var op = new AsyncOperation { sceneName = sceneName };
            lock (Engine.Sync) Engine.pendingLoad = op;
            return op;
        }

        internal static void RaiseLoaded(Scene scene) {
            Engine.Guard(() => sceneLoaded?.Invoke(scene, LoadSceneMode.Single));
        }

        internal static void ClearHandlers() {
            sceneLoaded = null;
        }
    }
}
