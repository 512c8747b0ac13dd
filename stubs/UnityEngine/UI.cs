// Stand-in for Unity's uGUI (UnityEngine.UI, CanvasGroup), UnityEngine.Events,
// UnityEngine.EventSystems, UnityEngine.Android and UnityEngine.Networking: plain components that
// hold what the scripts set; the start reads them and raises their events.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine {
    public class CanvasGroup : Behaviour {
        float _alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;

        public float alpha {
            get { return _alpha; }
            set { _alpha = Mathf.Clamp(value, 0f, 1f); }
        }
    }
}

namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public Color color = Color.white;
        public Material material;
    }

    public class Image : Graphic {
        public float fillAmount = 1f;
    }

    public class RawImage : Graphic {
        public Texture texture;
    }

    public class Selectable : MonoBehaviour {
        public bool interactable = true;
    }

    public class Button : Selectable {
        public class ButtonClickedEvent : UnityEvent {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class AspectRatioFitter : MonoBehaviour {
        /// <summary>
        /// Only None and HeightControlsWidth are declared here, unlike Unity's AspectMode, which
        /// also has WidthControlsHeight, FitInParent and EnvelopeParent; the value 2 matches
        /// Unity's.
        /// </summary>
        public enum AspectMode {
            None,
            HeightControlsWidth = 2
        }

        public AspectMode aspectMode;
        public float aspectRatio = 1f;
    }
}

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase {
    }

    public class UnityEvent : UnityEventBase {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) {
            calls.Add(call);
        }

        public void RemoveAllListeners() {
            calls.Clear();
        }

        public void Invoke() {
            foreach (var call in calls.ToArray())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) {
            calls.Add(call);
        }

        public void Invoke(T0 arg0) {
            foreach (var call in calls.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems {
    public interface IEventSystemHandler {
    }

    public interface IPointerClickHandler : IEventSystemHandler {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler {
        void OnPointerUp(PointerEventData eventData);
    }

    public class EventSystem : MonoBehaviour {
    }

    public class PointerEventData {
        /// <summary>
        /// The event system argument is dropped in this stub, whereas Unity keeps it on the event
        /// data.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) {
        }
    }
}

namespace UnityEngine.Android {
    /// <summary>The stand-in user grants a permission once it is asked.</summary>
    public static class Permission {
        public const string ExternalStorageRead = "android.permission.READ_EXTERNAL_STORAGE";
        internal static readonly HashSet<string> granted = new HashSet<string>();

        public static bool HasUserAuthorizedPermission(string permission) {
            lock (granted) return granted.Contains(permission);
        }

        public static void RequestUserPermission(string permission) {
            lock (granted) granted.Add(permission);
        }
    }
}

namespace UnityEngine.Networking {
    // UIManager imports this namespace and calls nothing in it; the type lets the import resolve.
    public class UnityWebRequest {
    }
}
