// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour and coroutines): a plain hierarchy that the stand-in loop in StandIn.Engine runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine.Events;

namespace UnityEngine {
    public class Object {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) {
            return !(a == b);
        }

        public static implicit operator bool(Object o) {
            return o != null;
        }

        public override bool Equals(object other) {
            return other is Object o ? this == o : other == null && destroyed;
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        /// <summary>
        /// Takes effect at once, so the object compares equal to null as soon as this returns,
        /// while Unity destroys it at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) {
            if (obj == null)
                return;
            lock (Engine.Sync) {
                if (obj is GameObject go) {
                    go.SetActive(false);
                    go.transform.SetParent(null);
                    Engine.roots.Remove(go);
                    go.MarkDestroyed();
                } else if (obj is Component c) {
                    c.gameObject.components.Remove(c);
                    Engine.StopCoroutines(c as MonoBehaviour, null);
                    c.destroyed = true;
                } else {
                    obj.destroyed = true;
                }
            }
        }

        public static void DontDestroyOnLoad(Object target) {
            var go = target is Component c ? c.gameObject : target as GameObject;
            go.transform.root.gameObject.sceneName = "DontDestroyOnLoad";
        }

        /// <summary>Copies the original's whole hierarchy under parent; references inside it point at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object {
            lock (Engine.Sync) {
                var source = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
                var map = new Dictionary<object, object>();
                var copy = CloneTree(source, map);
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component from)
                        CopyFields(from, (Component)pair.Value, map);
                copy.transform.SetParent(parent);
                foreach (var go in map.Values.OfType<GameObject>())
                    go.isPrefab = false;
                Engine.HierarchyChanged(copy);
                return (T)map[original];
            }
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map) {
            var copy = new GameObject(source.name + (source.transform.parent == null ? "(Clone)" : ""), true);
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            foreach (var c in source.components) {
                var cc = c is Transform ? copy.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy;
                if (!(c is Transform))
                    copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }

        static readonly HashSet<string> engineFields = new HashSet<string> { "<gameObject>k__BackingField", "awake", "enabledState", "started", "destroyed", "children", "parent" };

        /// <summary>
        /// Copies every instance field, private or public, except the engine's own and readonly
        /// ones; Unity's Instantiate copies only serialized fields and leaves the rest at their
        /// initial values.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<object, object> map) {
            for (var t = from.GetType(); t != typeof(object); t = t.BaseType) {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (engineFields.Contains(f.Name) || f.IsInitOnly)
                        continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map) {
            if (value == null)
                return null;
            if (map.TryGetValue(value, out var mapped))
                return mapped;
            // A UnityEvent becomes a new empty one, so its listeners are not copied; Unity copies
            // the persistent listeners set in the inspector.
            if (value is UnityEventBase)
                return Activator.CreateInstance(value.GetType());
            if (value is Array array) {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType) {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            if (value is IDictionary dict && value.GetType().IsGenericType) {
                var copy = (IDictionary)Activator.CreateInstance(value.GetType());
                foreach (DictionaryEntry e in dict)
                    copy[e.Key] = CopyValue(e.Value, map);
                return copy;
            }
            // Any other reference, such as an instance of a plain class, is shared by original and
            // copy, whereas Unity copies serializable class fields by value.
            return value;
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf { get; internal set; } = true;
        internal string sceneName;
        internal bool isPrefab;

        public GameObject(string name) : this(name, false) {
        }

        internal GameObject(string name, bool detached) {
            this.name = name;
            // Every GameObject gets a RectTransform here, where Unity gives a plain Transform to
            // objects that are not UI.
            transform = new RectTransform { gameObject = this };
            components.Add(transform);
            lock (Engine.Sync) {
                isPrefab = detached;
                if (!detached) {
                    sceneName = Engine.activeScene;
                    Engine.roots.Add(this);
                }
            }
        }

        public bool activeInHierarchy {
            get { return !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) {
            lock (Engine.Sync) {
                if (activeSelf == value)
                    return;
                activeSelf = value;
                Engine.HierarchyChanged(this);
            }
        }

        public T AddComponent<T>() where T : Component, new() {
            var c = new T { gameObject = this };
            lock (Engine.Sync) {
                components.Add(c);
                Engine.HierarchyChanged(this);
            }
            return c;
        }

        public T GetComponent<T>() {
            foreach (var c in components)
                if (c is T t)
                    return t;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>() {
            var list = new List<T>();
            if (activeInHierarchy) {
                list.AddRange(components.OfType<T>());
                foreach (var child in transform.children)
                    list.AddRange(child.gameObject.GetComponentsInChildren<T>());
            }
            return list.ToArray();
        }

        internal void MarkDestroyed() {
            destroyed = true;
            foreach (var c in components)
                c.destroyed = true;
            foreach (var child in transform.children)
                child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        internal bool awake, enabledState;

        public Transform transform {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>() {
            return gameObject.GetComponentsInChildren<T>();
        }

        // Engine-side work when the component becomes active (an Animator restarts its state).
        internal virtual void StandInEnable() {
        }
    }

    public class Behaviour : Component {
    }

    public class Transform : Component {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localEulerAngles;

        public Transform root {
            get { return parent == null ? this : parent.root; }
        }

        public void SetParent(Transform newParent) {
            lock (Engine.Sync) {
                if (parent != null)
                    parent.children.Remove(this);
                else
                    Engine.roots.Remove(gameObject);
                parent = newParent;
                if (newParent != null)
                    newParent.children.Add(this);
                else if (!gameObject.isPrefab && !gameObject.destroyed)
                    Engine.roots.Add(gameObject);
            }
        }
    }

    public class RectTransform : Transform {
    }

    public class MonoBehaviour : Behaviour {
        internal bool started;

        internal bool Live {
            get { return !destroyed && enabledState && gameObject.activeInHierarchy; }
        }

        public Coroutine StartCoroutine(IEnumerator routine) {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) {
            if (routine != null)
                Engine.StopCoroutines(this, routine);
        }

        public void StopAllCoroutines() {
            Engine.StopCoroutines(this, null);
        }

        public void Invoke(string methodName, float time) {
            Engine.After(time, () => {
                if (Live)
                    Engine.Call(this, methodName);
            });
        }
    }

    public class YieldInstruction {
    }

    public sealed class Coroutine : YieldInstruction {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal volatile bool done;
        Func<bool> ready;

        internal bool Ready() {
            return ready == null || ready();
        }

        internal void Wait(object instruction) {
            int frame = Engine.Frame;
            float start = Time.time;
            switch (instruction) {
                case WaitForSeconds w:
                    ready = () => Time.time >= start + w.seconds;
                    break;
                // Counts simulated Time.time, like WaitForSeconds, not real time as Unity does.
                case WaitForSecondsRealtime w:
                    ready = () => Time.time >= start + w.waitTime;
                    break;
                case WaitUntil w:
                    ready = w.predicate;
                    break;
                case Coroutine c:
                    ready = () => c.done;
                    break;
                case AsyncOperation op:
                    ready = () => op.isDone;
                    break;
                // A WaitForEndOfFrame also lands here and resumes on the next frame, where Unity
                // resumes it at the end of the same frame.
                default:
                    ready = () => Engine.Frame > frame;
                    break;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction {
    }

    public sealed class WaitForSeconds : YieldInstruction {
        internal float seconds;

        public WaitForSeconds(float seconds) {
            this.seconds = seconds;
        }
    }

    public class WaitForSecondsRealtime {
        public float waitTime;

        public WaitForSecondsRealtime(float time) {
            waitTime = time;
        }
    }

    public sealed class WaitUntil {
        internal Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) {
            this.predicate = predicate;
        }
    }

    public class AsyncOperation : YieldInstruction {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        internal string sceneName;
    }
}
