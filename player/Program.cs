// The start: does Unity's part for the app's scripts. It sets up the stand-in device, builds the
// scenes, runs the frames, reads one command a line and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Player {
    /// <summary>
    /// App keeps no fields of its own. Everything Show prints is read again on each call from
    /// Engine.roots, UIManager.instance and AppManager.instance, so one App can be thrown away and
    /// another made after Start without losing anything.
    /// </summary>
    public sealed class App {
        /// <summary>
        /// Start and every command that reaches the end of Execute advance simulated time by this
        /// much, so coroutines, Engine.After calls and animator handlers have run before the screen
        /// is printed; show, help and an empty line advance nothing.
        /// </summary>
        const float SecondsPerCommand = 2f;

        /// <summary>
        /// Exits with 2 when Start throws ArgumentException for a bad option, and with 0 when input
        /// ends, a line reads quit, or the app itself asks to quit.
        /// </summary>
        public static int Main(string[] args) {
            App app;
            try {
                app = Start(args);
            } catch (ArgumentException e) {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: [--festival] [--platform NAME] [--cameras N] [--mics N] [--offline] [--data DIR]");
                return 2;
            }
            Console.WriteLine(app.Show());
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line.Trim() == "quit")
                    break;
                Console.WriteLine(app.Execute(line));
                // Checked after each command, because a click such as the Quit button sets
                // Application.quitRequested during the two seconds Execute runs.
                if (Application.quitRequested) {
                    Console.WriteLine("the app quit");
                    break;
                }
            }
            return 0;
        }

        /// <summary>Sets the stand-in device from the options, loads the loader scene and runs two seconds.</summary>
        public static App Start(params string[] args) {
            bool festival = false, offline = false;
            var platform = RuntimePlatform.OSXPlayer;
            int cameras = 1, mics = 1;
            string data = null;
            for (int i = 0; i < args.Length; i++) {
                // Advances i past the value it returns, so the loop's own i++ then lands on the
                // next option: for "--cameras 2", i goes 0 to 1 here and to 2 in the loop; an
                // option given last throws instead.
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i]) {
                    case "--festival": festival = true; break;
                    case "--offline": offline = true; break;
                    case "--platform":
                        // Value() has already moved i, so args[i] in the message below is the
                        // unknown platform name itself, not "--platform".
                        if (!Enum.TryParse(Value(), out platform))
                            throw new ArgumentException("unknown platform " + args[i] + "; one of " + string.Join(", ", Enum.GetNames(typeof(RuntimePlatform))));
                        break;
                    case "--cameras": cameras = int.Parse(Value()); break;
                    case "--mics": mics = int.Parse(Value()); break;
                    case "--data": data = Path.GetFullPath(Value()); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            Engine.Reset();
            Application.platform = platform;
            if (data != null)
                Application.dataPath = data;
            Application.internetReachability = offline ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
            WebCamTexture.deviceCount = cameras;
            Microphone.deviceCount = mics;
            // The build's data: the festival clips shipped beside the executable.
            Directory.CreateDirectory(Application.dataPath);
            foreach (var clip in Scenes.FestivalClips) {
                var shipped = Path.Combine(AppContext.BaseDirectory, "Data", clip);
                var target = Path.Combine(Application.dataPath, clip);
                // An existing file in the data folder is kept, and a clip missing beside the
                // executable is skipped without error.
                if (!File.Exists(target) && File.Exists(shipped))
                    File.Copy(shipped, target);
            }
            // Scenes must be registered before LoadScene asks for "Loader" by name.
            Scenes.Register(festival);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Loader");
            var app = new App();
            Engine.RunSeconds(SecondsPerCommand);
            return app;
        }

        /// <summary>Carries out one command, runs two simulated seconds and returns what the screen shows.</summary>
        public string Execute(string line) {
            // RemoveEmptyEntries collapses runs of spaces, so rest is always the words after the
            // command joined by single spaces.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return Show();
            var rest = string.Join(" ", words.Skip(1));
            string said = null;
            switch (words[0]) {
                case "click":
                    said = Click(rest);
                    break;
                case "type":
                case "submit":
                    // For "type" or "submit" with no name this searches for "", which matches only
                    // an object whose name is empty.
                    var field = Find<TMP_InputField>(words.ElementAtOrDefault(1) ?? "");
                    if (field == null) {
                        said = "no field " + words.ElementAtOrDefault(1) + " here";
                    } else if (words[0] == "type") {
                        // Typing is two engine steps, selection first and then the text. The new
                        // text replaces the old whole, for example "type Name Ana Silva" sets "Ana
                        // Silva". Deselection happens only on submit, together with onSubmit.
                        Engine.Do(() => field.onSelect.Invoke(field.text));
                        Engine.Do(() => field.text = string.Join(" ", words.Skip(2)));
                    } else {
                        Engine.Do(() => {
                            field.onSubmit.Invoke(field.text);
                            field.onDeselect.Invoke(field.text);
                        });
                    }
                    break;
                case "pick":
                    // The name is every word between the command and the last one, so names with
                    // spaces work: "pick Camera 1" selects option 1 of Camera. A last word that is
                    // not a whole number reports the dropdown as missing.
                    var dropdown = Find<TMP_Dropdown>(string.Join(" ", words.Skip(1).SkipLast(1)));
                    if (dropdown == null || !int.TryParse(words.Last(), out var index))
                        said = "no dropdown " + rest + " here";
                    else
                        Engine.Do(() => dropdown.value = index);
                    break;
                case "wait":
                    // Invariant culture so "0.5" parses the same on every machine; the usual two
                    // seconds still follow, so "wait 1" advances three in all.
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                        Engine.RunSeconds(seconds);
                    else
                        said = "wait takes seconds";
                    break;
                case "network":
                    // Any argument other than "off", including none, turns the network back on.
                    Application.internetReachability = rest == "off" ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
                    break;
                case "show":
                    return Show();
                case "help":
                    return "commands: click NAME [X] | type NAME TEXT | submit NAME | pick NAME INDEX | wait SECONDS | network on|off | show | quit\n"
                        + "names here: " + NamesHere();
                default:
                    said = "unknown command " + words[0] + " (help lists them)";
                    break;
            }
            // Time advances even when the command failed and said holds an error.
            Engine.RunSeconds(SecondsPerCommand);
            return (said == null ? "" : said + "\n") + Show();
        }

        /// <summary>
        /// The full text is tried as a name first. Only if that fails is a trailing number taken as
        /// the x position: "click Record 120" finds nothing named "Record 120", cuts at the last
        /// space, sets x to 120 and clicks Record.
        /// </summary>
        string Click(string name) {
            var target = FindObject(name);
            var x = 0f;
            if (target == null) {
                int cut = name.LastIndexOf(' ');
                if (cut > 0 && float.TryParse(name.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                    target = FindObject(name.Substring(0, cut));
            }
            if (target == null)
                return "no " + name + " here";
            var button = target.GetComponent<Button>();
            // Only a Button can refuse. Objects that are clickable through IPointerClickHandler
            // alone are always clicked.
            if (button != null && !button.interactable)
                return name + " is not interactable";
            Engine.Do(() => {
                // Set first, inside the same engine step, so handlers that read
                // Input.mousePosition see the x given in the command.
                Input.mousePosition = new Vector3(x, 0, 0);
                var tab = target.GetComponent<TabButton>();
                // A tab gets pointer-up before the generic click handler and onClick, in that
                // order.
                if (tab != null)
                    tab.OnPointerUp(new PointerEventData(null));
                target.GetComponent<IPointerClickHandler>()?.OnPointerClick(new PointerEventData(null));
                button?.onClick.Invoke();
            });
            return null;
        }

        static bool Actionable(GameObject go) {
            return go.GetComponent<Button>() != null || go.GetComponent<IPointerClickHandler>() != null
                || go.GetComponent<TMP_InputField>() != null || go.GetComponent<TMP_Dropdown>() != null;
        }

        // Every active object in hierarchy order, but those inside a hidden canvas group.
        static List<GameObject> Active() {
            var list = new List<GameObject>();
            void Walk(GameObject go) {
                if (!go.activeSelf)
                    return;
                var group = go.GetComponent<CanvasGroup>();
                // A group with alpha at or below zero hides its whole subtree, so the Toast built
                // with alpha 0 also hides ToastText.
                if (group != null && group.alpha <= 0f)
                    return;
                list.Add(go);
                foreach (var child in go.transform.children)
                    Walk(child.gameObject);
            }
            // Walks a copy of the roots taken with ToArray.
            foreach (var root in Engine.roots.ToArray())
                Walk(root);
            return list;
        }

        // NAME, or NAME#K for the K-th of several objects of that name.
        static string Label(GameObject go, List<GameObject> active) {
            // Counts only actionable objects of the same name in hierarchy order, starting at 0:
            // with two active Next buttons the second is "Next#1". A single match gives the bare
            // name.
            var same = active.Where(o => o.name == go.name && Actionable(o)).ToList();
            return same.Count > 1 ? go.name + "#" + same.IndexOf(go) : go.name;
        }

        static string NamesHere() {
            var active = Active();
            return string.Join(", ", active.Where(Actionable).Select(go => Label(go, active)));
        }

        static GameObject FindObject(string name) {
            var active = Active();
            var actionable = active.Where(Actionable).ToList();
            // An exact name wins over a numbered label, so "Next" gives the first Next even when
            // several are active.
            return actionable.FirstOrDefault(o => o.name == name) ?? actionable.FirstOrDefault(o => Label(o, active) == name);
        }

        static T Find<T>(string name) where T : Component {
            var go = FindObject(name);
            return go == null ? null : go.GetComponent<T>();
        }

        /// <summary>The area, the karaoke screen and the app's state, then what the active objects show.</summary>
        public string Show() {
            var text = new StringBuilder();
            var ui = UIManager.instance;
            var app = AppManager.instance;
            // Until MainSceneV2 has created both managers, only the active scene's name is shown.
            if (ui == null || app == null)
                return "loading " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            text.AppendLine($"== {ui.appCurrentArea} | screen {ui.currentState} | {app.appState} | t={Time.time:0.0}s");
            var buttons = new List<string>();
            var active = Active();
            foreach (var go in active) {
                var tab = go.GetComponent<TabButton>();
                if (tab != null) {
                    buttons.Add(Label(go, active) + (tab.isSelected ? "*" : ""));
                    continue;
                }
                // The children of a tab, such as its Label text, are skipped whole, so a tab
                // appears only in the buttons list, with * when selected.
                if (go.transform.parent != null && go.transform.parent.gameObject.GetComponent<TabButton>() != null)
                    continue;
                // Input fields and dropdowns are left out of the buttons list because their own
                // component lines below print them.
                if (Actionable(go) && go.GetComponent<TMP_InputField>() == null && go.GetComponent<TMP_Dropdown>() == null)
                    buttons.Add(Label(go, active) + (go.GetComponent<Button>()?.interactable == false ? " (off)" : ""));
                foreach (var c in go.components) {
                    switch (c) {
                        // Each component prints at most one line, from the first case that
                        // matches; text with alpha 0 is left out.
                        case TMP_Text t when !string.IsNullOrEmpty(t.text) && t.alpha > 0f:
                            text.AppendLine($"  {go.name}: {t.text}");
                            break;
                        case TMP_InputField f:
                            text.AppendLine($"  [{go.name}] {f.text}");
                            break;
                        case TMP_Dropdown d:
                            // The selected option is put in parentheses: options A, B, C with
                            // value 1 print "A | (B) | C".
                            text.AppendLine($"  {go.name}: " + string.Join(" | ", d.options.Select((o, i) => i == d.value ? "(" + o.text + ")" : o.text)));
                            break;
                        // Prints an image that is partly filled, or any image whose name ends in
                        // Fill even at 1.00, so bars and UploadFill show at every level.
                        case Image image when image.fillAmount < 1f || go.name.EndsWith("Fill"):
                            text.AppendLine($"  {go.name} fill {image.fillAmount:0.00}");
                            break;
                        case RawImage raw when raw.texture != null:
                            // Camera textures add the device name before their size.
                            text.AppendLine($"  {go.name} shows {(raw.texture is WebCamTexture cam ? cam.deviceName + " " : "")}{raw.texture.width}x{raw.texture.height}");
                            break;
                        case VideoPlayer video when video.isPlaying:
                            text.AppendLine($"  {go.name} playing frame {video.frame}/{video.frameCount}");
                            break;
                        case Animator anim when anim.parameters.Count > 0:
                            text.AppendLine($"  {go.name} anim " + string.Join(" ", anim.parameters.Select(p => p.Key + "=" + p.Value)));
                            break;
                    }
                }
            }
            text.Append("  buttons: " + string.Join(", ", buttons));
            return text.ToString();
        }
    }
}
