// Stand-in for the Unity engine's scene graph: objects, game objects, components, transforms,
// behaviours and their messages (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate,
// OnDisable, OnDestroy), coroutines, time and logging. The frame loop (EngineLoop) is what the
// engine's player loop does; it draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's scene graph in managed code: every object registers in a shared live list
    /// that the Find methods scan, and game objects own components created through AddComponent.
    /// Awake, OnEnable, OnDisable and OnDestroy are sent by reflection as objects are activated,
    /// disabled, copied or destroyed. Nothing advances by itself: a host calls EngineLoop.RunFrame
    /// to move time forward, send Start, FixedUpdate, Update and LateUpdate, and step coroutines.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId;
        internal static readonly List<Object> Live = new();
        int _id = ++s_nextId;
        internal bool Destroyed;

        public Object() { lock (Live) Live.Add(this); }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        static bool IsNull(Object o) => o is null || o.Destroyed;
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object a, Object b) => IsNull(a) && IsNull(b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored, so the copy always keeps its local position under the new
        /// parent, unlike Unity, which keeps the copy's world position when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Clone(original, parent, false);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            (t?.gameObject)?.AwakeAll();
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        /// <summary>Copies an object; a game object is copied with its children and components,
        /// references inside the copied hierarchy pointing at the copies.</summary>
        static Object Clone(Object original, Transform parent, bool awake = true)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = (Object)original.MemberwiseCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new();
            GameObject root = source.CopyHierarchy(map);
            root.name = source.name + "(Clone)";
            foreach (Object copy in map.Values)
                if (copy is Component c && c is not Transform) c.RemapReferences(map);
            if (parent != null) root.transform.SetParent(parent, false);
            if (awake) root.AwakeAll();
            return original is GameObject ? root : map[original];
        }

        internal object MemberwiseCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy._id = ++s_nextId;
            lock (Live) Live.Add(copy);
            return copy;
        }

        /// <summary>
        /// Destroys at once, while Unity defers Destroy to the end of the current frame, so here
        /// the object already compares equal to null straight after the call.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay t is ignored and the object is destroyed immediately, while Unity waits t
        /// seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            obj.OnDestroyed();
        }
        /// <summary>
        /// Empty in this stub, which has no scene loading; Unity keeps the target alive across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            lock (Live) Live.Remove(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            lock (Live) return Live.OfType<T>().Where(o => !o.Destroyed && (includeInactive || o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
        }
        public static Object[] FindObjectsOfType(Type type)
        {
            lock (Live) return Live.Where(o => type.IsInstanceOfType(o) && !o.Destroyed && (o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
        }
        /// <summary>
        /// sortMode is ignored: results come in live-list order, which is creation order, rather
        /// than Unity's sorting by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Sprite : Object { }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new();
        bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => !Destroyed && _active && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) AwakeAll();
            else if (was && !activeInHierarchy) foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true)) b.Disabled();
        }

        /// <summary>Sends Awake (once) and OnEnable to the active behaviours of this hierarchy.</summary>
        internal void AwakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in _components.ToArray()) c.Activated();
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.AwakeAll();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            Component component;
            Component.s_pendingOwner = this;
            try { component = (Component)Activator.CreateInstance(componentType, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.s_pendingOwner = null; }
            _components.Add(component);
            if (activeInHierarchy) component.Activated();
            return component;
        }

        internal void Attach(Component component) => _components.Add(component);
        internal void Detach(Component component) => _components.Remove(component);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => _components.Where(c => c is T && !c.Destroyed).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, results); }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        public static GameObject Find(string name)
        {
            lock (Live) return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal GameObject CopyHierarchy(Dictionary<Object, Object> map)
        {
            GameObject copy = new(name) { layer = layer, tag = tag, _active = _active, hideFlags = hideFlags };
            map[this] = copy;
            Transform t = copy.transform;
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            map[transform] = t;
            foreach (Component c in _components)
            {
                if (c is Transform || c.Destroyed) continue;
                Component clone = (Component)c.MemberwiseCopy();
                clone.Rebind(copy);
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.Children)
                child.gameObject.CopyHierarchy(map).transform.SetParent(t, false);
            return copy;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (Component c in _components.ToArray()) c.OnDestroyed();
            transform.parent?.Children.Remove(transform);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_pendingOwner;
        GameObject _gameObject;
        internal bool Awoken;

        public Component() { _gameObject = s_pendingOwner; }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public new string name { get => _gameObject?.name; set => _gameObject.name = value; }
        public bool CompareTag(string value) => gameObject.CompareTag(value);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => (component = gameObject.GetComponent(type)) != null;
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal void Rebind(GameObject owner) { _gameObject = owner; Awoken = false; if (this is Behaviour b) b.Reset(); }

        /// <summary>Points the fields of a copied component that name objects of the copied hierarchy at their copies.</summary>
        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly && field.DeclaringType.Namespace?.StartsWith("UnityEngine") == true) continue;
                    object value = field.GetValue(this);
                    if (value is Object o && map.TryGetValue(o, out Object copy)) field.SetValue(this, copy);
                    else if (value is Array array && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType()))
                    {
                        Array fresh = (Array)array.Clone();
                        for (int i = 0; i < fresh.Length; i++)
                            if (fresh.GetValue(i) is Object item && map.TryGetValue(item, out Object itemCopy)) fresh.SetValue(itemCopy, i);
                        field.SetValue(this, fresh);
                    }
                }
        }

        internal virtual void Activated()
        {
            if (!Awoken) { Awoken = true; EngineLoop.Send(this, "Awake"); }
        }

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            (this as Behaviour)?.Disabled();
            if (Awoken) EngineLoop.Send(this, "OnDestroy");
            gameObject?.Detach(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        bool _enableSent;
        internal bool Started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value) Activated();
                else Disabled();
            }
        }
        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal override void Activated()
        {
            if (!gameObject.activeInHierarchy) return;
            base.Activated();
            if (isActiveAndEnabled && !_enableSent) { _enableSent = true; EngineLoop.Send(this, "OnEnable"); }
        }

        internal void Reset() { Started = false; _enableSent = false; }

        internal void Disabled() { if (_enableSent) { _enableSent = false; EngineLoop.Send(this, "OnDisable"); } }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new();
        internal MonoBehaviour Owner;
        internal float WaitUntil;
        internal bool Done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds(float seconds) : YieldInstruction { internal readonly float Seconds = seconds; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new() { Owner = this };
            coroutine.Stack.Push(routine);
            EngineLoop.Step(coroutine);
            if (!coroutine.Done) EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }
        public void Invoke(string methodName, float time) => StartCoroutine(Delayed(methodName, time));
        public bool IsInvoking(string methodName) => _invoking.Contains(methodName);
        readonly List<string> _invoking = new();
        IEnumerator Delayed(string methodName, float time)
        {
            _invoking.Add(methodName);
            yield return new WaitForSeconds(time);
            _invoking.Remove(methodName);
            EngineLoop.Send(this, methodName);
        }
        public static void print(object message) => Debug.Log(message);
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)RealtimeSinceStartupAsDouble;
        public static float timeSinceLevelLoad => time;
        /// <summary>Real time since the start, plus what a caller skipped ahead with EngineLoop.SkipRealtime.</summary>
        internal static double RealtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds + Skipped;
        internal static double Skipped;
    }

    /// <summary>The engine's player loop: runs frames over every live behaviour.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        /// <summary>Runs one frame: Start where due, FixedUpdate, Update, coroutines, LateUpdate; then advances time.</summary>
        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Behaviour[] all = Object.FindObjectsOfType<Behaviour>();
            foreach (Behaviour b in all)
                if (b.isActiveAndEnabled && !b.Started) { b.Started = true; Send(b, "Start"); }
            Each(all, "FixedUpdate");
            Each(all, "Update");
            foreach (Coroutine c in Coroutines.ToArray()) Step(c);
            Coroutines.RemoveAll(c => c.Done);
            Each(all, "LateUpdate");
        }

        /// <summary>Moves Time.realtimeSinceStartup ahead, as if that much real time had passed.</summary>
        public static void SkipRealtime(double seconds) => Time.Skipped += seconds;

        static void Each(Behaviour[] all, string message)
        {
            foreach (Behaviour b in all) if (b.isActiveAndEnabled) Send(b, message);
        }

        internal static void Step(Coroutine c)
        {
            if (c.Done || !c.Owner || !c.Owner.isActiveAndEnabled) { c.Done = true; return; }
            if (Time.time < c.WaitUntil) return;
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                if (!top.MoveNext()) { c.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.Stack.Push(nested); continue;
                    case WaitForSeconds wait: c.WaitUntil = Time.time + wait.Seconds; return;
                    case Coroutine other: if (!other.Done) return; continue;
                    // WaitForEndOfFrame, WaitForFixedUpdate, null and any other value land here
                    // and resume the coroutine at the next frame's coroutine step. Unity instead
                    // resumes WaitForEndOfFrame at the end of the same frame and
                    // WaitForFixedUpdate after the fixed step.
                    default: return;
                }
            }
            c.Done = true;
        }

        /// <summary>Calls a message method (public or not, on the type or a base) if the behaviour has it.</summary>
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            MethodInfo method;
            lock (s_messages)
                if (!s_messages.TryGetValue((type, message), out method))
                {
                    for (Type t = type; t != null && method == null && t != typeof(Component); t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    s_messages[(type, message)] = method;
                }
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mono) mono.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write(BepInEx.Logging.LogLevel.Info, message);
        public static void LogWarning(object message) => Write(BepInEx.Logging.LogLevel.Warning, message);
        public static void LogError(object message) => Write(BepInEx.Logging.LogLevel.Error, message);
        public static void LogException(Exception exception) => Write(BepInEx.Logging.LogLevel.Error, exception);
        /// <summary>
        /// Messages go to the BepInEx logger under the source name Unity, not to Unity's console
        /// and log file.
        /// </summary>
        static void Write(BepInEx.Logging.LogLevel level, object message) => BepInEx.Logging.Logger.Write(level, "Unity", message?.ToString());
    }
}
