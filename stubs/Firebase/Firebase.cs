// Replacement for the Firebase SDK (App, Database, Storage, Auth, Analytics): a small working
// server in one folder, FIREBASE_DIR (default "firebase" in the working directory), holding
// database.json, storage/ and analytics.log. A new database starts from the shipped data file
// firebase/database.json. Tasks complete on the thread pool, as the SDK's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using StandIn;

namespace Firebase {
    public enum DependencyStatus {
        Available,
        UnavailableOther
    }

    public sealed class FirebaseApp {
        public static FirebaseApp DefaultInstance { get; } = new FirebaseApp();

        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() {
            // Always reports Available at once; the SDK checks and can repair its dependencies
            // first.
            return Engine.Background(() => DependencyStatus.Available);
        }
    }

    /// <summary>The folder and the JSON tree: objects as Dictionary&lt;string, object&gt;, whole numbers as long.</summary>
    static class LocalServer {
        internal static readonly object Sync = new object();
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        internal static string Folder {
            get { return Path.GetFullPath(Environment.GetEnvironmentVariable("FIREBASE_DIR") ?? "firebase"); }
        }

        static string DatabaseFile {
            get { return Path.Combine(Folder, "database.json"); }
        }

        internal static object Read(string[] path) {
            lock (Sync) {
                object node = Load();
                foreach (var key in path)
                    node = node is Dictionary<string, object> d && d.TryGetValue(key, out var child) ? child : null;
                return node;
            }
        }

        internal static void Write(string[] path, object value) {
            lock (Sync) {
                var root = Load() as Dictionary<string, object> ?? new Dictionary<string, object>();
                var node = root;
                for (int i = 0; i < path.Length - 1; i++) {
                    if (!(node.TryGetValue(path[i], out var child) && child is Dictionary<string, object> next))
                        node[path[i]] = next = new Dictionary<string, object>();
                    node = next;
                }
                value = Normalize(value);
                if (path.Length == 0)
                    root = value as Dictionary<string, object> ?? new Dictionary<string, object>();
                else if (value == null)
                    node.Remove(path[path.Length - 1]);
                else
                    node[path[path.Length - 1]] = value;
                File.WriteAllText(DatabaseFile, ToJson(root));
            }
        }

        static object Load() {
            if (!File.Exists(DatabaseFile)) {
                Directory.CreateDirectory(Folder);
                File.Copy(Path.Combine(AppContext.BaseDirectory, "firebase", "database.json"), DatabaseFile);
            }
            return FromJson(File.ReadAllText(DatabaseFile));
        }

        internal static object FromJson(string json) {
            using (var doc = JsonDocument.Parse(json))
                return Convert(doc.RootElement);
        }

        static object Convert(JsonElement e) {
            switch (e.ValueKind) {
                case JsonValueKind.Object:
                    return e.EnumerateObject().ToDictionary(p => p.Name, p => Convert(p.Value));
                case JsonValueKind.Array:
                    return e.EnumerateArray().Select(Convert).ToList();
                case JsonValueKind.Number:
                    return e.TryGetInt64(out var l) ? l : (object)e.GetDouble();
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return e.GetBoolean();
                default:
                    return null;
            }
        }

        internal static string ToJson(object value) {
            return JsonSerializer.Serialize(value, options);
        }

        // What the app hands in is stored as Firebase would give it back.
        internal static object Normalize(object value) {
            switch (value) {
                case IDictionary d:
                    var dict = new Dictionary<string, object>();
                    foreach (DictionaryEntry e in d)
                        if (e.Value != null)
                            dict[e.Key.ToString()] = Normalize(e.Value);
                    return dict;
                case string s:
                    return s;
                case bool b:
                    return b;
                case IList list:
                    return list.Cast<object>().Select(Normalize).ToList();
                case float _:
                case double _:
                    double d2 = System.Convert.ToDouble(value);
                    return Math.Floor(d2) == d2 ? (object)(long)d2 : d2;
                case null:
                    return null;
                default:
                    return System.Convert.ToInt64(value);
            }
        }
    }
}

namespace Firebase.Database {
    public sealed class FirebaseDatabase {
        public static FirebaseDatabase DefaultInstance { get; } = new FirebaseDatabase();

        public DatabaseReference RootReference {
            get { return new DatabaseReference(new string[0]); }
        }

        public DatabaseReference GetReference(string path) {
            return RootReference.Child(path);
        }
    }

    public sealed class DatabaseReference {
        static readonly char[] PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz".ToCharArray();
        static long lastPushTime;
        static readonly int[] lastRandom = new int[12];
        readonly string[] path;

        internal DatabaseReference(string[] path) {
            this.path = path;
        }

        public DatabaseReference Child(string pathString) {
            return new DatabaseReference(path.Concat(pathString.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        /// <summary>A new child with a unique key: 8 characters of time, then 12 random ones that grow within the same millisecond.</summary>
        public DatabaseReference Push() {
            var key = new char[20];
            lock (lastRandom) {
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (now == lastPushTime) {
                    int i = 11;
                    for (; i >= 0 && lastRandom[i] == 63; i--)
                        lastRandom[i] = 0;
                    if (i >= 0)
                        lastRandom[i]++;
                } else {
                    lastPushTime = now;
                    for (int i = 0; i < 12; i++)
                        lastRandom[i] = RandomNumberGenerator.GetInt32(64);
                }
                for (int i = 7; i >= 0; i--, now /= 64)
                    key[i] = PushChars[now % 64];
                for (int i = 0; i < 12; i++)
                    key[8 + i] = PushChars[lastRandom[i]];
            }
            return Child(new string(key));
        }

        public Task SetRawJsonValueAsync(string jsonValue) {
            return Engine.Background(() => {
                LocalServer.Write(path, LocalServer.FromJson(jsonValue));
                return true;
            });
        }

        public Task<DataSnapshot> GetValueAsync() {
            return Engine.Background(() => new DataSnapshot(LocalServer.Read(path)));
        }

        /// <summary>The handler gets the node's value; what it returns with Success is written.</summary>
        public Task<DataSnapshot> RunTransaction(Func<MutableData, TransactionResult> transaction) {
            return Engine.Background(() => {
                lock (LocalServer.Sync) {
                    var data = new MutableData { Value = LocalServer.Read(path) };
                    var result = transaction(data);
                    if (result.isSuccess)
                        LocalServer.Write(path, data.Value);
                    return new DataSnapshot(LocalServer.Read(path));
                }
            });
        }

        public override string ToString() {
            return "file://" + LocalServer.Folder + "/database.json#/" + string.Join("/", path);
        }
    }

    public sealed class DataSnapshot {
        public object Value { get; }

        internal DataSnapshot(object value) {
            Value = value;
        }

        public string GetRawJsonValue() {
            return Value == null ? null : LocalServer.ToJson(Value);
        }

        public bool HasChild(string path) {
            return Child(path).Value != null;
        }

        public DataSnapshot Child(string path) {
            object node = Value;
            foreach (var key in path.Split('/'))
                node = node is Dictionary<string, object> d && d.TryGetValue(key, out var child) ? child : null;
            return new DataSnapshot(node);
        }
    }

    public sealed class MutableData {
        public object Value { get; set; }

        public long ChildrenCount {
            get { return Value is IDictionary d ? d.Count : 0; }
        }
    }

    public sealed class TransactionResult {
        internal bool isSuccess;

        public static TransactionResult Success(MutableData resultData) {
            // The argument is ignored in this stub, and RunTransaction writes whatever the handler
            // left in the MutableData it was given; in the SDK the data passed to Success is the
            // result.
            return new TransactionResult { isSuccess = true };
        }
    }
}

namespace Firebase.Storage {
    public sealed class FirebaseStorage {
        public static FirebaseStorage DefaultInstance { get; } = new FirebaseStorage();

        public StorageReference RootReference {
            get { return new StorageReference(""); }
        }
    }

    public sealed class StorageReference {
        readonly string path;

        internal StorageReference(string path) {
            this.path = path;
        }

        string LocalFile {
            get { return Path.Combine(LocalServer.Folder, "storage", path); }
        }

        public StorageReference Child(string pathString) {
            return new StorageReference(path.Length == 0 ? pathString : path + "/" + pathString);
        }

        /// <summary>Copies the file to storage/&lt;path&gt;, reporting bytes sent of its size.</summary>
        public Task<StorageMetadata> PutFileAsync(string filePath, MetadataChange customMetadata, IProgress<UploadState> progressHandler, CancellationToken cancelToken) {
            // The metadata and the cancellation token are ignored in this stub, so an upload can't
            // be cancelled, unlike in the SDK.
            return Engine.Background(() => {
                var target = LocalFile;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var from = File.OpenRead(filePath))
                using (var to = File.Create(target)) {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = from.Read(buffer, 0, buffer.Length)) > 0) {
                        to.Write(buffer, 0, read);
                        progressHandler?.Report(new UploadState { BytesTransferred = to.Length, TotalByteCount = from.Length });
                    }
                }
                return new StorageMetadata { Reference = this };
            });
        }

        /// <summary>
        /// Gives a local file URI in this stub, where the SDK gives an https download URL.
        /// </summary>
        public Task<Uri> GetDownloadUrlAsync() {
            return Engine.Background(() => {
                if (!File.Exists(LocalFile))
                    throw new FileNotFoundException("Object does not exist at location.", path);
                return new Uri(LocalFile);
            });
        }

        public override string ToString() {
            return "gs://local/" + path;
        }
    }

    public sealed class MetadataChange {
        public string ContentType { get; set; }
    }

    public sealed class StorageMetadata {
        public StorageReference Reference { get; internal set; }
    }

    public sealed class UploadState {
        public long BytesTransferred { get; internal set; }
        public long TotalByteCount { get; internal set; }
    }

    public class StorageProgress<T> : IProgress<T> {
        readonly Action<T> handler;

        public StorageProgress(Action<T> handler) {
            this.handler = handler;
        }

        public void Report(T value) {
            handler(value);
        }
    }
}

namespace Firebase.Auth {
    /// <summary>Plain stand-in of the sign-in service: every anonymous sign-in gives a new user.</summary>
    public sealed class FirebaseAuth {
        public static FirebaseAuth DefaultInstance { get; } = new FirebaseAuth();
        public FirebaseUser CurrentUser { get; private set; }

        public Task<FirebaseUser> SignInAnonymouslyAsync() {
            return Engine.Background(() => CurrentUser = new FirebaseUser { UserId = Guid.NewGuid().ToString("N").Substring(0, 28) });
        }
    }

    public sealed class FirebaseUser {
        public string UserId { get; internal set; }
        public string DisplayName { get; internal set; } = "";
    }
}

namespace Firebase.Analytics {
    public static class FirebaseAnalytics {
        /// <summary>
        /// Appends only the event name to a local log in this stub; the SDK sends the event to the
        /// Analytics service.
        /// </summary>
        public static void LogEvent(string name) {
            lock (LocalServer.Sync) {
                Directory.CreateDirectory(LocalServer.Folder);
                File.AppendAllText(Path.Combine(LocalServer.Folder, "analytics.log"), name + "\n");
            }
        }
    }
}
