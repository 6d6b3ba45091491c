// Stand-in for the Unity engine (not the engine's code): objects, game objects, components, behaviours, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        internal bool _destroyed;
        private string _name = "";

        public string name { get => GetName(); set => SetName(value ?? ""); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value;
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        internal static bool Alive(Object? o) => o is not null && !o._destroyed;
        public static implicit operator bool(Object? o) => Alive(o);
        public static bool operator ==(Object? a, Object? b)
        {
            bool aa = Alive(a), ba = Alive(b);
            if (!aa || !ba) return !aa && !ba;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => _id;

        /// <summary>Destroys at once (the stand-in has no end-of-frame queue); OnDestroy is called.</summary>
        public static void Destroy(Object? obj)
        {
            if (!Alive(obj)) return;
            obj!.DestroyNow();
        }

        internal virtual void DestroyNow() { _destroyed = true; }

        internal static readonly HashSet<Object> s_dontDestroy = new();
        /// <summary>
        /// Accepts any object; Unity applies this only to root GameObjects or components on them
        /// and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (Alive(target)) s_dontDestroy.Add(target); }

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var res = new List<Object>();
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (!Alive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) res.Add(go);
                foreach (var c in go._components) if (Alive(c) && type.IsInstanceOfType(c)) res.Add(c);
            }
            return res.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Returns the original itself; Unity returns a new clone of it.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => original;
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> _components = new();
        private bool _activeSelf = true;
        internal bool _dying;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            transform = new Transform();
            Attach(transform);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) mb.RefreshEnabled();
        }

        private void Attach(Component c) { c.gameObject = this; _components.Add(c); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true)!;
            Attach(c);
            // A text mesh comes with the renderer that draws it, holding the font's material.
            if (c is TextMesh && GetComponent<MeshRenderer>() is null)
                ((MeshRenderer)AddComponent(typeof(MeshRenderer))).material = new Material(Shader.Find("GUI/Text Shader")!);
            if (c is MonoBehaviour mb) mb.Awaken();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component? GetComponent(Type type) => _components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public T? GetComponent<T>() => (T?)(object?)_components.FirstOrDefault(c => Alive(c) && c is T);
        public T[] GetComponents<T>() => _components.Where(c => Alive(c)).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T? component) { component = GetComponent<T>(); return component is not null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var res = new List<T>();
            Collect(this, includeInactive, res);
            return res.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> res)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            res.AddRange(go.GetComponents<T>());
            foreach (var ch in go.transform._children.ToArray()) Collect(ch.gameObject, includeInactive, res);
        }

        /// <summary>
        /// Matches the whole name only; Unity reads a name containing '/' as a path through the
        /// hierarchy.
        /// </summary>
        public static GameObject? Find(string name) =>
            s_all.FirstOrDefault(g => Alive(g) && g.activeInHierarchy && g.name == name);

        internal override void DestroyNow()
        {
            if (_destroyed || _dying) return;
            _dying = true;
            foreach (var ch in transform._children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in _components.ToArray()) c.DestroyNow();
            transform.SetParent(null);
            _destroyed = true;
            s_all.Remove(this);
            s_dontDestroy.Remove(this);
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        internal override string GetName() => gameObject.name;
        internal override void SetName(string value) => gameObject.name = value;
        public T? GetComponent<T>() => gameObject.GetComponent<T>();
        public Component? GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform and logs an error.
            if (this is Transform && !gameObject._dying) { gameObject.DestroyNow(); return; }
            _destroyed = true;
            gameObject._components.Remove(this);
        }
    }

    public partial class Transform : Component
    {
        internal readonly List<Transform> _children = new();
        private Transform? _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform? parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 position
        {
            // Only the direct parent's localScale is applied, so scale on farther ancestors is
            // ignored; Unity applies every ancestor's transform.
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.localScale, localPosition);
            set => localPosition = _parent is null ? value : Vector3.InverseScale(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), _parent.localScale);
        }
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform? p) => SetParent(p, true);
        public void SetParent(Transform? p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
        }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set { _enabled = value; (this as MonoBehaviour)?.RefreshEnabled(); } }
        public bool isActiveAndEnabled => !_destroyed && _enabled && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new();
        private static readonly Dictionary<(Type, string), MethodInfo?> s_messages = new();
        internal bool _started;
        private bool _wasEnabled;
        internal readonly List<Coroutine> _coroutines = new();

        internal void Invoke(string message)
        {
            var type = GetType();
            if (!s_messages.TryGetValue((type, message), out var m))
            {
                m = null;
                for (var t = type; t is not null && t != typeof(MonoBehaviour) && m is null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m is null) return;
            try { var r = m.Invoke(this, null); if (r is IEnumerator e) StartCoroutine(e); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal void Awaken()
        {
            s_live.Add(this);
            // Awake runs even when the GameObject is inactive; Unity waits until the object is
            // first activated.
            Invoke("Awake");
            RefreshEnabled();
        }

        internal void RefreshEnabled()
        {
            bool now = isActiveAndEnabled;
            if (now == _wasEnabled) return;
            _wasEnabled = now;
            if (now) Invoke("OnEnable");
            else { _coroutines.Clear(); Invoke("OnDisable"); }
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (_wasEnabled) { _wasEnabled = false; Invoke("OnDisable"); }
            _coroutines.Clear();
            Invoke("OnDestroy");
            s_live.Remove(this);
            base.DestroyNow();
        }

        /// <summary>
        /// No check for an inactive owner; Unity refuses to start a coroutine on an inactive
        /// GameObject.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine? routine) { if (routine is not null) { routine.done = true; _coroutines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (var c in _coroutines) c.done = true; _coroutines.Clear(); }

        internal void StepCoroutines()
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (!isActiveAndEnabled) break;
                if (!co.done) co.Step();
            }
            _coroutines.RemoveAll(c => c.done);
        }
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new();
        private float _resumeAt = float.NegativeInfinity;
        private Coroutine? _waitFor;
        private int _frame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        /// <summary>Runs the routine until its next yield, unless it still waits.</summary>
        internal void Step()
        {
            if (_frame == Time.frameCount || Time.time < _resumeAt) return;
            _frame = Time.frameCount;
            if (_waitFor is not null && !_waitFor.done) return;
            _waitFor = null;
            while (_stack.Count > 0)
            {
                bool more;
                try { more = _stack.Peek().MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                switch (_stack.Peek().Current)
                {
                    case WaitForSeconds w: _resumeAt = Time.time + w.seconds; return;
                    case Coroutine c: _waitFor = c; return;
                    case IEnumerator nested: _stack.Push(nested); continue;
                    default: return;
                }
            }
            done = true;
        }
    }

    /// <summary>host-only: drives the engine's per-frame work, which the engine itself would do.</summary>
    public static partial class HostLoop
    {
        /// <summary>Runs after the UI scheduler, before OnGUI (the UIElements part hooks in here).</summary>
        internal static event Action? UiTick;

        // host-only
        public static void RunFrame(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            foreach (var mb in MonoBehaviour.s_live.ToArray())
                if (!mb._started && mb.isActiveAndEnabled) { mb._started = true; mb.Invoke("Start"); }
            ForLive(mb => mb.Invoke("Update"));
            ForLive(mb => mb.StepCoroutines());
            ForLive(mb => mb.Invoke("LateUpdate"));
            UiTick?.Invoke();
            GUI.HostLabels.Clear(); // a pass that draws nothing leaves none
            ForLive(mb => mb.Invoke("OnGUI"));
        }

        // host-only
        public static void RunFrames(int count, float dt) { for (int i = 0; i < count; i++) RunFrame(dt); }

        private static void ForLive(Action<MonoBehaviour> a)
        {
            foreach (var mb in MonoBehaviour.s_live.ToArray())
                if (mb._started && mb.isActiveAndEnabled) a(mb);
        }
    }
}
