// Plain stand-in of the Unity engine (UnityEngine): objects, game objects, components, the
// transform hierarchy and the behaviours' life cycle. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool _destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Destroyed at the end of the running frame, or at once outside a frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            if (EngineLoop.InFrame) EngineLoop.DestroyLater(obj);
            else DestroyImmediate(obj);
        }

        /// <summary>
        /// The delay t is ignored here, so the object goes at the end of the running frame, or at
        /// once outside a frame. Unity destroys it only after t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyNow(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj._destroyed = true; break;
            }
        }

        /// <summary>
        /// This stub does nothing. Unity keeps the target's root object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored, so the clone is always placed as with false and keeps its
        /// local values under the parent. Unity with true keeps the original's world position
        /// instead.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Awake has already run inside Clone before position and rotation are set here. Unity
            // sets them on the clone before its Awake, so an Awake that reads its transform sees
            // other values than in Unity.
            var clone = (T)Clone(original, null);
            Transform t = clone is GameObject g ? g.transform : (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }

        private static Object Clone(Object original, Transform parent)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                {
                    var map = new Dictionary<Object, Object>();
                    var copy = go.CloneTree(map);
                    copy.name = go.name + "(Clone)";
                    if (parent != null) copy.transform.SetParent(parent, false);
                    GameObject.FixReferences(map);
                    copy.AwakeTree();
                    return copy;
                }
                case Component c:
                {
                    var goCopy = (GameObject)Clone(c.gameObject, parent);
                    int index = Array.IndexOf(c.gameObject.Components.ToArray(), c);
                    return goCopy.Components[index];
                }
                default:
                    var o = (Object)original.MemberwiseClone();
                    return o;
            }
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.All.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.Components.Cast<Object>().Prepend(g)).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            AttachComponent(rect ? new RectTransform() : new Transform());
            All.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) AwakeTree();
            else if (was && !now) DisableTree();
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in Components.ToArray()) (c as Behaviour)?.Activate();
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.AwakeTree();
        }

        private void DisableTree()
        {
            foreach (var c in Components.ToArray()) (c as Behaviour)?.Deactivate();
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.DisableTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type))
            {
                if (transform is RectTransform existing) return existing;
                var old = transform;
                var rt = new RectTransform();
                rt.CopyHierarchyFrom(old);
                old._destroyed = true;
                Components[0] = rt;
                rt.gameObject = this;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            AttachComponent(c);
            (c as Behaviour)?.Activate();
            return c;
        }

        private void AttachComponent(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        internal void RemoveComponent(Component c)
        {
            // Destroying a Transform destroys its whole game object in this stub. Unity refuses to
            // destroy a Transform and logs an error instead.
            if (c is Transform) { DestroyNow(); return; }
            (c as Behaviour)?.Deactivate();
            (c as Behaviour)?.CallDestroy();
            Components.Remove(c);
            c._destroyed = true;
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            if (activeInHierarchy) DisableTree();
            transform.SetParent(null);
            foreach (var c in Components.ToArray())
            {
                (c as Behaviour)?.CallDestroy();
                c._destroyed = true;
            }
            _destroyed = true;
            All.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            // includeInactive is ignored, so components of inactive parents are always included.
            // Unity leaves them out when it is false.
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        /// <summary>Finds an active object by name, or by a path of names from a root.</summary>
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var root in All.Where(g => g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy))
                {
                    var t = root.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, _activeSelf = _activeSelf, hideFlags = hideFlags };
            map[this] = copy;
            var oldT = transform;
            Transform newT = oldT is RectTransform ? copy.AddComponent<RectTransform>() : copy.transform;
            newT.CopyLocalFrom(oldT);
            map[oldT] = newT;
            foreach (var c in Components.Skip(1))
            {
                // MemberwiseClone copies every field, serialized or not, and FixReferences then
                // remaps private fields as well. Unity's Instantiate copies only serialized fields
                // and leaves the rest at their defaults.
                var cc = (Component)c.ShallowCopy();
                cc.gameObject = copy;
                cc._destroyed = c._destroyed;
                (cc as Behaviour)?.ResetLifeCycle();
                copy.Components.Add(cc);
                map[c] = cc;
            }
            // Cloned inactive, so that no Awake runs before every child is in place.
            bool active = copy._activeSelf;
            copy._activeSelf = false;
            foreach (Transform child in oldT.Children)
                child.gameObject.CloneTree(map).transform.SetParent(newT, false);
            copy._activeSelf = active;
            return copy;
        }

        /// <summary>References between the cloned objects point at their copies, as in the engine.</summary>
        internal static void FixReferences(Dictionary<Object, Object> map)
        {
            foreach (var copy in map.Values.OfType<Component>().Where(c => !(c is Transform)))
            {
                for (var type = copy.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                {
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(copy) is Object o && map.TryGetValue(o, out var mapped))
                            f.SetValue(copy, mapped);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken, Started, Active;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value) Activate(); else Deactivate();
            }
        }

        public bool isActiveAndEnabled => Active;

        internal void ResetLifeCycle() { Awoken = Started = Active = false; }

        internal void Activate()
        {
            if (_destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
            if (!Awoken)
            {
                Awoken = true;
                EngineLoop.Register(this);
                EngineLoop.Call(this, "Awake");
                if (_destroyed || !gameObject.activeInHierarchy) return;
            }
            if (_enabled && !Active)
            {
                Active = true;
                EngineLoop.Call(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!Active) return;
            Active = false;
            EngineLoop.Call(this, "OnDisable");
        }

        internal void CallDestroy()
        {
            if (!Awoken || _destroyed) return;
            Deactivate();
            EngineLoop.Call(this, "OnDestroy");
            EngineLoop.Unregister(this);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator Routine;
        internal readonly MonoBehaviour Owner;
        internal float WaitUntil = -1f;
        internal bool Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Routines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Routines.Add(co);
            EngineLoop.Step(co);
            return co;
        }

        public void Invoke(string methodName, float time) => EngineLoop.Later(this, methodName, time);
        public void CancelInvoke() => EngineLoop.CancelLater(this);

        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>The engine's frame loop, which the host (the example, a test) drives: each frame
    /// starts new behaviours, calls Update, coroutines, LateUpdate, then OnGUI for the Layout and
    /// Repaint events and any queued input event, and ends by destroying what was destroyed
    /// during it.</summary>
    public static class EngineLoop
    {
        private static readonly List<Behaviour> Live = new();
        private static readonly List<Object> DestroyQueue = new();
        private static readonly List<(MonoBehaviour Target, string Method, float At)> Invokes = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static bool InFrame { get; private set; }

        /// <summary>Exceptions thrown by behaviours' messages, which the engine logs and goes on.</summary>
        public static readonly List<Exception> Exceptions = new();

        /// <summary>Behaviours that have been awoken and not destroyed.</summary>
        public static IReadOnlyList<Behaviour> Behaviours => Live;

        internal static void Register(Behaviour b) => Live.Add(b);
        internal static void Unregister(Behaviour b) => Live.Remove(b);
        internal static void DestroyLater(Object o) { if (!DestroyQueue.Contains(o)) DestroyQueue.Add(o); }
        internal static void Later(MonoBehaviour b, string method, float delay) => Invokes.Add((b, method, Time.time + delay));
        internal static void CancelLater(MonoBehaviour b) => Invokes.RemoveAll(i => i.Target == (object)b);

        /// <summary>Calls the behaviour's own message method (Awake, Update, OnGUI, ...) if it has one.</summary>
        internal static void Call(Behaviour b, string method)
        {
            var type = b.GetType();
            if (!Methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; t != null && m == null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            if (m == null) return;
            try
            {
                var result = m.Invoke(b, null);
                if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            InFrame = true;
            try
            {
                foreach (var b in Live.ToArray())
                {
                    if (b.Active && !b.Started && !b._destroyed)
                    {
                        b.Started = true;
                        Call(b, "Start");
                    }
                }
                // FixedUpdate runs exactly once per frame here, whatever deltaTime is. Unity calls
                // it zero or more times a frame according to its fixed time step.
                ForEachActive("FixedUpdate");
                ForEachActive("Update");
                foreach (var inv in Invokes.Where(i => i.At <= Time.time).ToArray())
                {
                    Invokes.Remove(inv);
                    if (inv.Target) Call(inv.Target, inv.Method);
                }
                // Coroutines step only while their behaviour is Active, so disabling a behaviour
                // pauses them and enabling it resumes them. In Unity, disabling the behaviour
                // leaves them running, and deactivating its game object stops them for good.
                foreach (var mb in Live.OfType<MonoBehaviour>().Where(m => m.Active).ToArray())
                    foreach (var co in mb.Routines.ToArray()) Step(co);
                ForEachActive("LateUpdate");
                GUI.RunFrame(() => ForEachActive("OnGUI"));
                Physics.SyncTransforms();
            }
            finally
            {
                InFrame = false;
                foreach (var o in DestroyQueue.ToArray()) Object.DestroyImmediate(o);
                DestroyQueue.Clear();
                Input.EndFrame();
            }
        }

        /// <summary>Runs count frames of deltaTime seconds each.</summary>
        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        internal static void ForEachActive(string method)
        {
            foreach (var b in Live.ToArray())
                if (b.Active && !b._destroyed) Call(b, method);
        }

        internal static void Step(Coroutine co)
        {
            if (co.Done || !co.Owner) { co.Done = true; co.Owner?.Routines.Remove(co); return; }
            if (co.WaitUntil >= 0f && Time.time < co.WaitUntil) return;
            co.WaitUntil = -1f;
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { co.Done = true; co.Owner.Routines.Remove(co); return; }
            // Only the two WaitForSeconds kinds delay a step. WaitForEndOfFrame, a yielded
            // Coroutine and a nested IEnumerator all resume at the next frame like yield null.
            // Unity resumes the first at the end of the current frame and makes the others wait
            // until the inner routine has finished.
            switch (co.Routine.Current)
            {
                case WaitForSeconds w: co.WaitUntil = Time.time + w.Seconds; break;
                // Realtime waits are counted by Time.time here, exactly as WaitForSeconds is.
                // Unity measures them in unscaled real time.
                case WaitForSecondsRealtime w: co.WaitUntil = Time.time + w.Seconds; break;
            }
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e)
        {
            EngineLoop.Exceptions.Add(e);
            Console.Error.WriteLine("Exception: " + e);
        }
    }
}
