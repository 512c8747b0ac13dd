// Stand-in for TextMeshPro (TMPro): texts, input fields and dropdowns that hold their values and
// raise their events. FindIntersectingLink lays a text out as one line, one unit a visible
// character, and returns the <link> under the position's x.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro {
    public class TMP_Text : Graphic {
        public string text = "";

        public float alpha {
            get { return color.a; }
            set { color.a = value; }
        }

        public TMP_TextInfo textInfo {
            // A new layout is parsed from text on every read, so it never lags behind the text,
            // whereas TextMeshPro fills textInfo when the mesh updates. For example,
            // "a<link=x>bc</link>" gives one link with id x, first 1 and length 2.
            get { return new TMP_TextInfo(text); }
        }
    }

    public class TextMeshProUGUI : TMP_Text {
    }

    public class TMP_TextInfo {
        public TMP_LinkInfo[] linkInfo;

        internal TMP_TextInfo(string text) {
            var links = new List<TMP_LinkInfo>();
            int visible = 0;
            foreach (Match m in Regex.Matches(text ?? "", "<[^>]*>|[^<]+|<")) {
                var open = Regex.Match(m.Value, "^<link=\"?([^\">]*)\"?>$");
                if (open.Success) {
                    links.Add(new TMP_LinkInfo { id = open.Groups[1].Value, first = visible });
                } else if (m.Value == "</link>" && links.Count > 0) {
                    var last = links[links.Count - 1];
                    last.length = visible - last.first;
                    links[links.Count - 1] = last;
                } else if (!m.Value.StartsWith("<") || m.Value == "<") {
                    visible += m.Value.Length;
                }
            }
            linkInfo = links.ToArray();
        }
    }

    public struct TMP_LinkInfo {
        internal string id;
        internal int first, length;

        public string GetLinkID() {
            return id;
        }
    }

    public static class TMP_TextUtilities {
        /// <summary>
        /// The camera is ignored in this stub, whereas TextMeshPro projects the position through it
        /// onto the rendered characters.
        /// </summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) {
            var links = text.textInfo.linkInfo;
            for (int i = 0; i < links.Length; i++)
                if (position.x >= links[i].first && position.x < links[i].first + links[i].length)
                    return i;
            return -1;
        }
    }

    public class TMP_InputField : Selectable {
        public class SelectionEvent : UnityEvent<string> {
        }

        public class SubmitEvent : UnityEvent<string> {
        }

        public class OnChangeEvent : UnityEvent<string> {
        }

        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        string _text = "";

        public string text {
            get { return _text; }
            set {
                if (_text == (value ?? ""))
                    return;
                _text = value ?? "";
                onValueChanged.Invoke(_text);
            }
        }
    }

    public class TMP_Dropdown : Selectable {
        public class OptionData {
            public string text;
            public Sprite image;

            public OptionData(string text, Sprite image) {
                this.text = text;
                this.image = image;
            }
        }

        public class DropdownEvent : UnityEvent<int> {
        }

        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        int _value;

        public int value {
            get { return _value; }
            set {
                int v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (v == _value)
                    return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(int input) {
            _value = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
        }

        public void ClearOptions() {
            options.Clear();
            _value = 0;
        }

        public void AddOptions(List<OptionData> options) {
            this.options.AddRange(options);
        }
    }
}
