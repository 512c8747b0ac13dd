// Stand-in for UnityEngine's core services: Application, Time, Debug, PlayerPrefs, Mathf,
// JsonUtility, Screen, Input, the inspector attributes and the plain value types. The start sets
// what Unity would take from the device (platform, data folder, network) through internal setters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine {
    public enum RuntimePlatform {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        WebGLPlayer = 17
    }

    public enum NetworkReachability {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    [Flags]
    public enum UserAuthorization {
        WebCam = 1,
        Microphone = 2
    }

    public static class Application {
        public static RuntimePlatform platform { get; internal set; }
        public static string dataPath { get; internal set; }
        public static NetworkReachability internetReachability { get; internal set; }
        public static int targetFrameRate = -1;
        internal static readonly List<string> openedURLs = new List<string>();
        internal static bool quitRequested;
        static UserAuthorization authorized;

        static Application() {
            Reset();
        }

        internal static void Reset() {
            platform = RuntimePlatform.OSXPlayer;
            dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            targetFrameRate = -1;
            lock (openedURLs) openedURLs.Clear();
            quitRequested = false;
            authorized = 0;
            Input.mousePosition = new Vector3(0, 0, 0);
            UnityEngine.Android.Permission.granted.Clear();
        }

        /// <summary>
        /// Prints the URL and records it in openedURLs rather than opening it as Unity does.
        /// </summary>
        public static void OpenURL(string url) {
            Console.WriteLine("opened: " + url);
            lock (openedURLs) openedURLs.Add(url);
        }

        /// <summary>
        /// Only sets quitRequested; Unity would close the player here.
        /// </summary>
        public static void Quit() {
            quitRequested = true;
        }

        // The stand-in user grants what is asked.
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) {
            authorized |= mode;
            return new AsyncOperation { isDone = true, progress = 1f };
        }

        public static bool HasUserAuthorization(UserAuthorization mode) {
            return (authorized & mode) == mode;
        }
    }

    public static class Time {
        public static float time { get; internal set; }

        /// <summary>
        /// Fixed at one frame of the target rate instead of measured: with targetFrameRate at its
        /// default -1 this gives 1/30 of a second, while Unity's deltaTime is the real time since
        /// the last frame.
        /// </summary>
        public static float deltaTime {
            get { return 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 30); }
        }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.Error.WriteLine(message);
        }

        public static void LogError(object message) {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogFormat(string format, params object[] args) {
            Log(string.Format(format, args));
        }

        public static void LogException(Exception exception) {
            LogError(exception);
        }
    }

    /// <summary>Kept in PlayerPrefs.json in the data folder, written at each change.</summary>
    public static class PlayerPrefs {
        static readonly object sync = new object();
        static Dictionary<string, object> values;
        static string loadedFrom;

        static Dictionary<string, object> Values {
            get {
                var path = FilePath;
                if (loadedFrom != path) {
                    loadedFrom = path;
                    values = new Dictionary<string, object>();
                    if (File.Exists(path)) {
                        foreach (var e in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)))
                            values[e.Key] = e.Value.ValueKind == JsonValueKind.Number ? e.Value.GetInt32() : (object)e.Value.GetString();
                    }
                }
                return values;
            }
        }

        static string FilePath {
            get { return Path.Combine(Application.dataPath, "PlayerPrefs.json"); }
        }

        static void Set(string key, object value) {
            lock (sync) {
                Values[key] = value;
                Directory.CreateDirectory(Application.dataPath);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }

        static T Get<T>(string key, T defaultValue) {
            lock (sync) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        public static void SetInt(string key, int value) {
            Set(key, value);
        }

        public static int GetInt(string key) {
            return Get(key, 0);
        }

        public static void SetString(string key, string value) {
            Set(key, value);
        }

        public static string GetString(string key, string defaultValue) {
            return Get(key, defaultValue);
        }
    }

    public static class JsonUtility {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Writes public properties as well as public fields, unlike Unity's JsonUtility, which
        /// writes only serialized fields and ignores properties.
        /// </summary>
        public static string ToJson(object obj) {
            return JsonSerializer.Serialize(obj, obj.GetType(), options);
        }
    }

    public static class Mathf {
        public const float PI = (float)Math.PI;

        public static int Clamp(int value, int min, int max) {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp(float value, float min, float max) {
            return value < min ? min : value > max ? max : value;
        }

        public static int FloorToInt(float f) {
            return (int)Math.Floor(f);
        }

        public static int RoundToInt(float f) {
            return (int)Math.Round(f);
        }
    }

    public static class Screen {
        public static int sleepTimeout = SleepTimeout.SystemSetting;
    }

    public static class SleepTimeout {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Input {
        public static Vector3 mousePosition { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute {
        public HeaderAttribute(string header) {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireComponent : Attribute {
        public RequireComponent(Type type) {
        }
    }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white {
            get { return new Color(1f, 1f, 1f); }
        }
    }

    public struct Color32 {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// Channels are not clamped to 0..1 first, unlike Unity, which clamps each one before
        /// scaling to 0..255.
        /// </summary>
        public static implicit operator Color32(Color c) {
            return new Color32((byte)Math.Round(c.r * 255), (byte)Math.Round(c.g * 255), (byte)Math.Round(c.b * 255), (byte)Math.Round(c.a * 255));
        }
    }
}
