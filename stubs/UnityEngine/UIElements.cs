// Stand-in for the Unity engine (not the engine's code): UI Toolkit elements, panels, events, manipulators, pointer capture, scheduler, queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates part of Unity's UI Toolkit so that element trees can be built, laid out, hit-tested
    /// and sent events outside the engine. A host frame loop drives HostPanel.Tick. Tick first runs
    /// every due scheduled item, then walks each registered panel's tree and raises
    /// GeometryChangedEvent wherever an element's layout rect differs from the last frame. Each
    /// element caches its layout sizes until the static s_layoutVersion counter moves, and tree
    /// edits and text changes bump that counter. Events enter through VisualElement.SendEvent,
    /// which redirects pointer events to a capturing element, then runs the trickle-down, target,
    /// bubble-up and default-action passes.
    /// </summary>
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultAction, BubbleUp }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public partial interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public partial interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement? Pick(Vector2 point);
    }

    /// <summary>host-only: a panel whose visual tree fills the screen; the frame loop lays it out and runs its scheduler.</summary>
    public sealed partial class HostPanel : IPanel
    {
        internal static readonly List<HostPanel> s_panels = new();
        public VisualElement visualTree { get; }
        // host-only
        public HostPanel()
        {
            visualTree = new VisualElement { name = "rootVisualContainer" };
            visualTree._panel = this;
            s_panels.Add(this);
        }
        public VisualElement? Pick(Vector2 point) => PickIn(visualTree, point);
        private static VisualElement? PickIn(VisualElement e, Vector2 p)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = e.childCount - 1; i >= 0; i--) { var hit = PickIn(e[i], p); if (hit is not null) return hit; }
            return e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible && e.worldBound.Contains(p) ? e : null;
        }

        static HostPanel() { HostLoop.UiTick += Tick; }
        private static void Tick()
        {
            Scheduler.RunDue();
            foreach (var p in s_panels.ToArray()) p.visualTree.CheckGeometry();
        }
    }

    public abstract partial class CallbackEventHandler : IEventHandler
    {
        private readonly record struct Cb(Type Type, Delegate Original, Action<EventBase> Invoke, TrickleDown Phase);
        private List<Cb>? _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks ??= new();
            if (_callbacks.Any(c => c.Type == typeof(TEventType) && c.Original.Equals(callback) && c.Phase == useTrickleDown)) return;
            _callbacks.Add(new Cb(typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks?.RemoveAll(c => c.Type == typeof(TEventType) && c.Original.Equals(callback) && c.Phase == useTrickleDown);
        }

        internal bool HasCallbacks(Type t) => _callbacks is not null && _callbacks.Any(c => c.Type == t);

        internal void Invoke(EventBase e, TrickleDown phase)
        {
            if (_callbacks is null) return;
            var t = e.GetType();
            foreach (var c in _callbacks.ToArray())
            {
                if (c.Type != t || c.Phase != phase) continue;
                if (e.isImmediatePropagationStopped) return;
                try { c.Invoke(e); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        public virtual void SendEvent(EventBase e)
        {
            e.target = this;
            e.currentTarget = this;
            e.propagationPhase = PropagationPhase.AtTarget;
            Invoke(e, TrickleDown.TrickleDown);
            Invoke(e, TrickleDown.NoTrickleDown);
            e.currentTarget = null;
            e.propagationPhase = PropagationPhase.None;
        }

        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        internal void DefaultAction(EventBase evt) => ExecuteDefaultAction(evt);
    }

    public abstract partial class Focusable : CallbackEventHandler
    {
        internal static Focusable? s_focused;
        public bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool isFocused => s_focused == this;
        /// <summary>
        /// In this stub any element takes focus whatever its focusable flag, and no focus or blur
        /// events are sent. Unity's Focus only succeeds for an element that can take focus and
        /// dispatches focus events. One static field holds the focused element for every panel.
        /// </summary>
        public virtual void Focus() => s_focused = this;
        public void Blur() { if (s_focused == this) s_focused = null; }
    }

    public partial class VisualElement : Focusable
    {
        internal IPanel? _panel;
        private VisualElement? _parent;
        private readonly List<VisualElement> _children = new();
        private readonly List<string> _classes = new();
        private readonly InlineStyle _style = new();
        private ResolvedStyle? _resolved;
        private Rect? _lastLayout;

        public VisualElement() { }

        public string name { get; set; } = "";
        public object? userData { get; set; }
        public string? tooltip { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (_parent?.enabledInHierarchy ?? true);
        public void SetEnabled(bool value) => enabledSelf = value;
        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public IPanel? panel => _panel ?? _parent?.panel;
        public VisualElement? parent => _parent;
        public virtual VisualElement contentContainer => this;

        // --- tree ---
        public int childCount => _children.Count;
        public VisualElement this[int index] => _children[index];
        public IEnumerable<VisualElement> Children() => _children.ToArray();
        public int IndexOf(VisualElement element) => _children.IndexOf(element);
        public bool Contains(VisualElement child) { for (var e = child; e is not null; e = e._parent) if (e == this) return true; return false; }
        public void Add(VisualElement child) => Insert(_children.Count, child);
        /// <summary>
        /// In this stub the child goes straight into this element's own children, even when
        /// contentContainer is overridden. Unity's Add and Insert forward the child to
        /// contentContainer instead.
        /// </summary>
        public void Insert(int index, VisualElement child)
        {
            if (child is null) throw new ArgumentNullException(nameof(child));
            if (child.Contains(this)) throw new ArgumentException("Cannot add an element to its own descendant");
            if (child._parent == this && _children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            _children.Insert(Math.Clamp(index, 0, _children.Count), child);
            child._parent = this;
            s_layoutVersion++;
        }
        public void Remove(VisualElement child)
        {
            if (child?._parent != this) throw new ArgumentException("This VisualElement is not my child");
            child.RemoveFromHierarchy();
        }
        public void RemoveAt(int index) => _children[index].RemoveFromHierarchy();
        public void Clear() { foreach (var c in _children.ToArray()) c.RemoveFromHierarchy(); }
        public void RemoveFromHierarchy()
        {
            if (_parent is null) return;
            PointerCaptureHelper.ReleaseWithin(this);
            _parent._children.Remove(this);
            _parent = null;
            s_layoutVersion++;
        }
        public void PlaceBehind(VisualElement sibling)
        {
            var p = sibling?._parent ?? throw new ArgumentException("sibling has no parent");
            if (sibling == this) return;
            p.Insert(p._children.IndexOf(sibling), this);
        }
        public void PlaceInFront(VisualElement sibling)
        {
            var p = sibling?._parent ?? throw new ArgumentException("sibling has no parent");
            if (sibling == this) return;
            RemoveFromHierarchy();
            p.Insert(p._children.IndexOf(sibling) + 1, this);
        }
        public void BringToFront() { var p = _parent; if (p is not null) { RemoveFromHierarchy(); p.Add(this); } }
        public void SendToBack() { var p = _parent; if (p is not null) { RemoveFromHierarchy(); p.Insert(0, this); } }

        // --- classes ---
        public void AddToClassList(string className) { if (!_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));
        public void ClearClassList() => _classes.Clear();
        public IEnumerable<string> GetClasses() => _classes.ToArray();

        // --- scheduler ---
        private Scheduler? _schedule;
        public IVisualElementScheduler schedule => _schedule ??= new Scheduler(this);

        // --- layout: computed from the element's own style values (a plain flex column/row flow) ---
        public Rect layout
        {
            // Unity computes layout in a separate flex layout pass. In this stub, reading layout
            // computes it on demand from width, height, min/max sizes, position offsets, margins,
            // padding and the parent's flexDirection. Flex grow and shrink, alignment,
            // justification, wrapping and borders have no effect on it.
            get
            {
                if (_panel is not null) return new Rect(0, 0, Screen.width, Screen.height);
                return new Rect(X(), Y(), W(), H());
            }
        }
        public Rect contentRect { get { var l = layout; return new Rect(0, 0, Math.Max(0, l.width - Pad("L") - Pad("R")), Math.Max(0, l.height - Pad("T") - Pad("B"))); } }
        public Rect worldBound
        {
            get
            {
                var l = layout;
                var a = this.LocalToWorld(Vector2.zero);
                var b = this.LocalToWorld(new Vector2(l.width, l.height));
                return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
            }
        }

        private static float Px(StyleLength s, float parentSize) =>
            s.keyword == StyleKeyword.Undefined && !s.value.IsAuto() && !s.value.IsNone() ? s.value.Resolve(parentSize) : float.NaN;
        private bool Shown => style.display.keyword != StyleKeyword.Undefined || style.display.value != DisplayStyle.None;
        private bool Absolute => style.position.keyword == StyleKeyword.Undefined && style.position.value == Position.Absolute;
        private bool InRow => _parent is not null && _parent.resolvedStyle.flexDirection is FlexDirection.Row or FlexDirection.RowReverse;
        private float Pad(string side)
        {
            var s = side switch { "L" => style.paddingLeft, "R" => style.paddingRight, "T" => style.paddingTop, _ => style.paddingBottom };
            return Side(s);
        }
        private float Mar(string side)
        {
            var s = side switch { "L" => style.marginLeft, "R" => style.marginRight, "T" => style.marginTop, _ => style.marginBottom };
            return Side(s);
        }
        // Only a percentage asks for the parent's width, so unset sides never recurse up the tree.
        private float Side(StyleLength s)
        {
            float v = Px(s, s.value.unit == LengthUnit.Percent ? ParentW : 0); return float.IsNaN(v) ? 0 : v;
        }
        private float ParentW => _parent is null ? 0 : _parent.InnerW;
        private float ParentH => _parent is null ? 0 : _parent.InnerH;
        private float InnerW => (_panel is not null ? Screen.width : W()) - Pad("L") - Pad("R");
        private float InnerH => (_panel is not null ? Screen.height : H()) - Pad("T") - Pad("B");
        private static float Clamp(float v, StyleLength min, StyleLength max, float parent)
        {
            float lo = Px(min, parent), hi = Px(max, parent);
            if (!float.IsNaN(hi) && v > hi) v = hi;
            if (!float.IsNaN(lo) && v < lo) v = lo;
            return Math.Max(0, v);
        }

        // Layout values are cached until any style, tree or screen-size change (s_layoutVersion).
        internal static int s_layoutVersion;
        private int _cv = -1;
        private float _w, _h, _x, _y, _iw, _ih;
        private void Fresh() { if (_cv != s_layoutVersion) { _cv = s_layoutVersion; _w = _h = _x = _y = _iw = _ih = float.NaN; } }
        internal float W() { Fresh(); return float.IsNaN(_w) ? _w = ComputeW() : _w; }
        internal float H() { Fresh(); return float.IsNaN(_h) ? _h = ComputeH() : _h; }
        private float X() { Fresh(); return float.IsNaN(_x) ? _x = ComputeX() : _x; }
        private float Y() { Fresh(); return float.IsNaN(_y) ? _y = ComputeY() : _y; }
        private float IntrinsicW() { Fresh(); return float.IsNaN(_iw) ? _iw = ComputeIW() : _iw; }
        private float IntrinsicH() { Fresh(); return float.IsNaN(_ih) ? _ih = ComputeIH() : _ih; }

        private float ComputeW()
        {
            if (!Shown) return 0;
            if (_panel is not null) return Screen.width;
            float pw = ParentW, v = Px(style.width, pw);
            if (float.IsNaN(v))
            {
                float l = Px(style.left, pw), r = Px(style.right, pw);
                if (Absolute && !float.IsNaN(l) && !float.IsNaN(r)) v = pw - l - r;
                else if (!Absolute && _parent is not null && !InRow) v = pw - Mar("L") - Mar("R");
                else v = IntrinsicW();
            }
            return Clamp(v, style.minWidth, style.maxWidth, pw);
        }

        private float ComputeH()
        {
            if (!Shown) return 0;
            if (_panel is not null) return Screen.height;
            float ph = ParentH, v = Px(style.height, ph);
            if (float.IsNaN(v))
            {
                float t = Px(style.top, ph), b = Px(style.bottom, ph);
                if (Absolute && !float.IsNaN(t) && !float.IsNaN(b)) v = ph - t - b;
                else if (!Absolute && _parent is not null && InRow) v = ph - Mar("T") - Mar("B");
                else v = IntrinsicH();
            }
            return Clamp(v, style.minHeight, style.maxHeight, ph);
        }

        /// <summary>The size the content asks for: fixed pixel sizes and children in the flow (no percentages).</summary>
        internal virtual Vector2 IntrinsicContentSize() => Vector2.zero;
        private float ComputeIW()
        {
            if (!Shown) return 0;
            var s = style.width;
            if (s.keyword == StyleKeyword.Undefined && s.value.unit == LengthUnit.Pixel && !s.value.IsAuto()) return s.value.value;
            bool row = resolvedStyle.flexDirection is FlexDirection.Row or FlexDirection.RowReverse;
            float acc = IntrinsicContentSize().x;
            foreach (var c in _children)
            {
                if (c.Absolute) continue;
                float cw = c.IntrinsicW() + c.Mar("L") + c.Mar("R");
                acc = row ? acc + cw : Math.Max(acc, cw);
            }
            return acc + Pad("L") + Pad("R");
        }
        private float ComputeIH()
        {
            if (!Shown) return 0;
            var s = style.height;
            if (s.keyword == StyleKeyword.Undefined && s.value.unit == LengthUnit.Pixel && !s.value.IsAuto()) return s.value.value;
            bool row = resolvedStyle.flexDirection is FlexDirection.Row or FlexDirection.RowReverse;
            float acc = IntrinsicContentSize().y;
            foreach (var c in _children)
            {
                if (c.Absolute) continue;
                float ch = c.IntrinsicH() + c.Mar("T") + c.Mar("B");
                acc = row ? Math.Max(acc, ch) : acc + ch;
            }
            return acc + Pad("T") + Pad("B");
        }

        private float ComputeX()
        {
            float pw = ParentW, l = Px(style.left, pw), r = Px(style.right, pw);
            float padL = _parent?.Pad("L") ?? 0;
            if (Absolute) return !float.IsNaN(l) ? padL + l : !float.IsNaN(r) ? padL + pw - r - W() : padL;
            float x = padL + Mar("L") + (float.IsNaN(l) ? 0 : l);
            if (InRow) foreach (var s in _parent!._children) { if (s == this) break; if (!s.Absolute) x += s.W() + s.Mar("L") + s.Mar("R"); }
            return x;
        }
        private float ComputeY()
        {
            float ph = ParentH, t = Px(style.top, ph), b = Px(style.bottom, ph);
            float padT = _parent?.Pad("T") ?? 0;
            if (Absolute) return !float.IsNaN(t) ? padT + t : !float.IsNaN(b) ? padT + ph - b - H() : padT;
            float y = padT + Mar("T") + (float.IsNaN(t) ? 0 : t);
            if (_parent is not null && !InRow) foreach (var s in _parent._children) { if (s == this) break; if (!s.Absolute) y += s.H() + s.Mar("T") + s.Mar("B"); }
            return y;
        }

        /// <summary>Maps a point in this element's local space to its parent's space (layout offset, then scale about the transform origin).</summary>
        internal Vector2 ToParent(Vector2 p)
        {
            var l = layout;
            var sc = resolvedStyle.scale.value;
            var o = Origin(l);
            return new Vector2(l.x + o.x + (p.x - o.x) * sc.x, l.y + o.y + (p.y - o.y) * sc.y);
        }
        internal Vector2 FromParent(Vector2 p)
        {
            var l = layout;
            var sc = resolvedStyle.scale.value;
            var o = Origin(l);
            return new Vector2(o.x + (sc.x == 0 ? 0 : (p.x - l.x - o.x) / sc.x), o.y + (sc.y == 0 ? 0 : (p.y - l.y - o.y) / sc.y));
        }
        private Vector2 Origin(Rect l)
        {
            var to = style.transformOrigin;
            var v = to.keyword == StyleKeyword.Undefined ? to.value : TransformOrigin.Initial();
            return new Vector2(v.x.Resolve(l.width), v.y.Resolve(l.height));
        }

        /// <summary>Sends GeometryChangedEvent to every element in this subtree whose layout changed since the last frame.</summary>
        internal void CheckGeometry()
        {
            var now = layout;
            if (_lastLayout != now)
            {
                var old = _lastLayout ?? Rect.zero;
                _lastLayout = now;
                if (HasCallbacks(typeof(GeometryChangedEvent)))
                    using (var e = GeometryChangedEvent.GetPooled(old, now)) SendEvent(e);
            }
            foreach (var c in _children.ToArray()) if (c._parent == this) c.CheckGeometry();
        }

        // --- events ---
        public override void SendEvent(EventBase e)
        {
            VisualElement target = this;
            if (e is IPointerEvent pe && PointerCaptureHelper.GetCapturer(pe.pointerId) is VisualElement cap && cap != this)
                target = cap;
            target.Dispatch(e);
        }

        private void Dispatch(EventBase e)
        {
            e.target = this;
            var path = new List<VisualElement>();
            for (var p = _parent; p is not null; p = p._parent) path.Add(p);
            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) At(path[i], e, TrickleDown.TrickleDown);
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                At(this, e, TrickleDown.TrickleDown);
                if (!e.isImmediatePropagationStopped) At(this, e, TrickleDown.NoTrickleDown);
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) At(path[i], e, TrickleDown.NoTrickleDown);
            }
            if (!e.isDefaultPrevented)
            {
                e.propagationPhase = PropagationPhase.DefaultAction;
                e.currentTarget = this;
                DefaultAction(e);
            }
            e.currentTarget = null;
            e.propagationPhase = PropagationPhase.None;
        }

        private static void At(VisualElement el, EventBase e, TrickleDown phase)
        {
            e.currentTarget = el;
            if (e is IPointerEvent pe && e is PointerEventBaseCore core) core.localPosition = el.WorldToLocal((Vector2)pe.position);
            el.Invoke(e, phase);
        }
    }

    public partial class TextElement : VisualElement
    {
        private string _text = "";
        public virtual string text { get => _text; set { if (_text == (value ?? "")) return; _text = value ?? ""; s_layoutVersion++; } }
        /// <summary>
        /// This stub estimates text size without measuring a font, unlike Unity's text generator.
        /// Width is 0.55 × fontSize per character and height is 1.2 × fontSize. For example,
        /// "Hello" at font size 20 gives 5 × 20 × 0.55 = 55 wide and 20 × 1.2 = 24 high.
        /// </summary>
        internal override Vector2 IntrinsicContentSize() { float fs = resolvedStyle.fontSize; return new Vector2(text.Length * fs * 0.55f, string.IsNullOrEmpty(text) ? 0 : fs * 1.2f); }
    }

    public partial class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    // --- events ---
    public abstract partial class EventBase : IDisposable
    {
        public IEventHandler? target { get; set; }
        public IEventHandler? currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        /// <summary>
        /// In this stub Dispose does nothing and GetPooled always allocates a new event. Unity
        /// instead returns disposed events to a pool for reuse.
        /// </summary>
        public void Dispose() { }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public partial interface IPointerEvent
    {
        int pointerId { get; }
        int button { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        int clickCount { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool altKey { get; }
    }

    internal interface PointerEventBaseCore { Vector3 localPosition { set; } }

    /// <summary>Pointer events; the setters are host-only (a host builds an event, then SendEvent on the element).</summary>
    public abstract partial class PointerEventBase<T> : EventBase<T>, IPointerEvent, PointerEventBaseCore where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public int clickCount { get; set; } = 1;
        public bool shiftKey { get; set; }
        public bool ctrlKey { get; set; }
        public bool altKey { get; set; }
        // host-only
        public static T GetPooled(Vector2 position, int button = 0, int pointerId = 0, int clickCount = 1) =>
            new T { position = position, button = button, pointerId = pointerId, clickCount = clickCount };
    }

    public sealed partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed partial class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed partial class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public sealed partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }

    public sealed partial class PointerCaptureEvent : EventBase<PointerCaptureEvent>
    {
        public PointerCaptureEvent() { bubbles = false; }
        public IEventHandler? relatedTarget { get; set; }
        public int pointerId { get; set; }
    }
    public sealed partial class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public PointerCaptureOutEvent() { bubbles = false; }
        public IEventHandler? relatedTarget { get; set; }
        public int pointerId { get; set; }
    }

    public sealed partial class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { bubbles = false; tricklesDown = false; }
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) => new() { oldRect = oldRect, newRect = newRect };
    }

    public sealed partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; } = default!;
        public T newValue { get; set; } = default!;
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new() { previousValue = previousValue, newValue = newValue };
    }

    // --- pointer capture ---
    public static partial class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> s_capture = new();
        internal static IEventHandler? GetCapturer(int pointerId) => s_capture.TryGetValue(pointerId, out var h) ? h : null;

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => GetCapturer(pointerId) == handler;
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            var old = GetCapturer(pointerId);
            if (old == handler) return;
            s_capture[pointerId] = handler;
            old?.SendEvent(new PointerCaptureOutEvent { relatedTarget = handler, pointerId = pointerId });
            handler.SendEvent(new PointerCaptureEvent { relatedTarget = old, pointerId = pointerId });
        }
        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (GetCapturer(pointerId) != handler) return;
            s_capture.Remove(pointerId);
            handler.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }
        internal static void ReleaseWithin(VisualElement root)
        {
            foreach (var kv in s_capture.ToArray())
                if (kv.Value is VisualElement ve && root.Contains(ve)) ReleasePointer(ve, kv.Key);
        }
    }

    // --- manipulators ---
    public partial interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract partial class Manipulator : IManipulator
    {
        private VisualElement _target = null!;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target is not null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target is not null) RegisterCallbacksOnTarget();
            }
        }
    }

    public abstract partial class PointerManipulator : Manipulator { }

    public static partial class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator is not null) manipulator.target = ele; }
        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator is not null && manipulator.target == ele) manipulator.target = null!; }
        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p)
        {
            for (var e = ele; e is not null && e._panel is null; e = e.parent) p = e.ToParent(p);
            return p;
        }
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p)
        {
            var chain = new List<VisualElement>();
            for (var e = ele; e is not null && e._panel is null; e = e.parent) chain.Add(e);
            for (int i = chain.Count - 1; i >= 0; i--) p = chain[i].FromParent(p);
            return p;
        }
        public static Rect LocalToWorld(this VisualElement ele, Rect r)
        {
            var a = ele.LocalToWorld(r.min); var b = ele.LocalToWorld(r.max);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }
    }

    // --- scheduler ---
    public partial interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public partial interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    /// <summary>Scheduled items run from the frame loop while their element is in a panel.</summary>
    internal sealed partial class Scheduler : IVisualElementScheduler
    {
        private static readonly List<Item> s_items = new();
        private readonly VisualElement _owner;
        internal Scheduler(VisualElement owner) { _owner = owner; }
        internal static long Now => (long)Math.Round(Time.time * 1000.0);

        public IVisualElementScheduledItem Execute(Action updateEvent) => Add(new Item(_owner, updateEvent));
        private static Item Add(Item i) { s_items.Add(i); return i; }

        internal static void RunDue()
        {
            long now = Now;
            foreach (var it in s_items.ToArray()) it.Tick(now);
            s_items.RemoveAll(i => !i.isActive);
        }

        internal sealed class Item : IVisualElementScheduledItem
        {
            private readonly Action _action;
            private long _delay, _interval, _next;
            private Func<bool>? _until;
            public VisualElement element { get; }
            public bool isActive { get; private set; } = true;

            internal Item(VisualElement e, Action a) { element = e; _action = a; _next = Now; }

            public void Resume() { if (!isActive) { isActive = true; _next = Now + _delay; if (!s_items.Contains(this)) s_items.Add(this); } }
            public void Pause() => isActive = false;
            public IVisualElementScheduledItem StartingIn(long delayMs) { _delay = delayMs; _next = Now + delayMs; return this; }
            public IVisualElementScheduledItem Every(long intervalMs) { _interval = intervalMs; return this; }
            public IVisualElementScheduledItem Until(Func<bool> stopCondition) { _until = stopCondition; return this; }

            internal void Tick(long now)
            {
                if (!isActive || element.panel is null || now < _next) return;
                if (_until is not null && _until()) { isActive = false; return; }
                try { _action(); } catch (Exception ex) { Debug.LogException(ex); }
                if (_interval > 0) _next = Math.Max(_next + _interval, now + 1);
                else isActive = false;
            }
        }
    }

    // --- queries ---
    public partial struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string? _name;
        private readonly string? _className;
        public UQueryBuilder(VisualElement root, string? name, string? className) { _root = root; _name = name; _className = className; }

        private IEnumerable<T> All()
        {
            var stack = new Stack<VisualElement>();
            stack.Push(_root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is T t && (_name is null || e.name == _name) && (_className is null || e.ClassListContains(_className))) yield return t;
                for (int i = e.childCount - 1; i >= 0; i--) stack.Push(e[i]);
            }
        }
        public void ForEach(Action<T> funcCall) { foreach (var e in All().ToList()) funcCall(e); }
        public List<T> ToList() => All().ToList();
        public T? First() => All().FirstOrDefault();
        public UQueryBuilder<T> Build() => this;
    }

    public static partial class UQueryExtensions
    {
        public static T? Q<T>(this VisualElement e, string? name = null, string? className = null) where T : VisualElement => new UQueryBuilder<T>(e, name, className).First();
        public static VisualElement? Q(this VisualElement e, string? name = null, string? className = null) => e.Q<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string? name = null, string? className = null) where T : VisualElement => new(e, name, className);
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string? name = null, string? className = null) => new(e, name, className);
    }
}
