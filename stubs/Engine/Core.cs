// Stand-in for the Unity engine: core objects, hierarchy, lifecycle, coroutines, the frame host,
// time, screen, display, camera, canvas, IMGUI recording and math types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace UnityEngine;

public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }

public partial class Object
{
    static int _nextId;
    internal static readonly List<Object> Live = new();
    internal static readonly List<Object> Kept = new();
    int _id;
    internal bool _destroyed;
    string _name = "";

    public Object() { _id = ++_nextId; Live.Add(this); }

    public virtual string name { get => _name; set => _name = value ?? ""; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";
    public override int GetHashCode() => _id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

    static bool IsNull(Object o) => o is null || o._destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool an = IsNull(a), bn = IsNull(b);
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (!IsNull(obj)) Host.PendingDestroy.Add((obj, Time.time + t));
    }
    public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
    /// <summary>
    /// Only adds the object to Kept: there are no scenes and no warning for a non-root object,
    /// whereas Unity moves the root into its DontDestroyOnLoad scene and warns when the object is
    /// not a root.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { if (!IsNull(target) && !Kept.Contains(target)) Kept.Add(target); }

    internal virtual void DestroyNow()
    {
        _destroyed = true;
        Live.Remove(this);
        Kept.Remove(this);
    }

    // Clone support: a shallow copy registered as a new object; subclasses fix their own state.
    internal Object RawClone()
    {
        var c = (Object)MemberwiseClone();
        c._id = ++_nextId;
        c._destroyed = false;
        Live.Add(c);
        c.OnCloned();
        return c;
    }
    internal virtual void OnCloned() { }

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
    static Object Clone(Object original, Transform parent)
    {
        if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is GameObject go) return GameObject.CloneTree(go, parent);
        if (original is Component comp)
        {
            var g = GameObject.CloneTree(comp.gameObject, parent);
            return g._comps[comp.gameObject._comps.IndexOf(comp)];
        }
        var clone = original.RawClone();
        clone.name = original.name + "(Clone)";
        return clone;
    }

    static bool Visible(Object o, bool includeInactive) =>
        includeInactive || o switch { GameObject g => g.activeInHierarchy, Component c => c.gameObject.activeInHierarchy, _ => true };
    static IEnumerable<Object> Found(Type type, bool includeInactive) =>
        Live.ToArray().Where(o => !o._destroyed && type.IsInstanceOfType(o) && Visible(o, includeInactive));

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
    /// <summary>
    /// The sort mode is ignored; results always come in the order the objects were created.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
        Found(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
    public static T FindObjectOfType<T>() where T : Object => (T)Found(typeof(T), false).FirstOrDefault();
    public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
    public static Object FindAnyObjectByType(Type type) => Found(type, false).FirstOrDefault();
}

public partial class ScriptableObject : Object
{
    /// <summary>
    /// Creates the object without calling Awake or OnEnable, which Unity's CreateInstance does call
    /// on a ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public partial class GameObject : Object
{
    internal readonly List<Component> _comps = new();
    internal Transform _t;
    internal bool _dying;
    bool _active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
        _t = rect ? new RectTransform() : new Transform();
        _t._go = this;
        _comps.Add(_t);
        foreach (var t in components)
            if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }
    GameObject(bool raw) { }

    public Transform transform => _t;
    public GameObject gameObject => this;
    public bool activeSelf => _active;
    public bool activeInHierarchy => !_destroyed && _active && (_t._parent is null || _t._parent._go.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (_active == value) return;
        _active = value;
        RefreshTree();
    }

    // Runs Awake/OnEnable/OnDisable for behaviours whose state changed with the hierarchy.
    internal void RefreshTree()
    {
        foreach (var c in _comps.ToArray()) if (c is Behaviour b) b.Refresh();
        foreach (var ch in _t._children.ToArray()) ch._go.RefreshTree();
    }

    internal IEnumerable<GameObject> Tree(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var ch in _t._children.ToArray())
            foreach (var g in ch._go.Tree(includeInactive)) yield return g;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (typeof(Transform).IsAssignableFrom(componentType)) return _t;
        var c = (Component)Activator.CreateInstance(componentType, true);
        c._go = this;
        _comps.Add(c);
        if (c is Behaviour b) b.Refresh();
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) => _comps.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
    public T[] GetComponents<T>() => _comps.Where(c => !c._destroyed && c is T).Cast<T>().ToArray();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) =>
        Tree(includeInactive).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (var t = _t; t is not null; t = t._parent)
            if (includeInactive || t._go.activeInHierarchy)
                if (t._go.GetComponent<T>() is { } c) return c;
        return default;
    }

    internal override void DestroyNow()
    {
        if (_destroyed || _dying) return;
        _dying = true;
        foreach (var ch in _t._children.ToArray()) ch._go.DestroyNow();
        foreach (var c in _comps.ToArray().Reverse()) c.DestroyNow();
        _t._parent?._children.Remove(_t);
        base.DestroyNow();
    }

    // Instantiate: clones the hierarchy, remaps references inside it, then runs Awake/OnEnable.
    internal static GameObject CloneTree(GameObject src, Transform parent)
    {
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var root = CloneNode(src, map);
        root.name = src.name + "(Clone)";
        foreach (var c in map.Values.OfType<Component>().ToArray()) Remap(c, map);
        root._t.SetParent(parent, false, refresh: false);
        root.RefreshTree();
        return root;
    }

    static GameObject CloneNode(GameObject src, Dictionary<object, object> map)
    {
        var g = new GameObject(true) { name = src.name, _active = src._active, hideFlags = src.hideFlags };
        map[src] = g;
        foreach (var c in src._comps.Where(c => !c._destroyed))
        {
            // MemberwiseClone copies every field, private and non-serialized ones too, where
            // Unity's Instantiate copies only serialized fields; Remap then points each field that
            // referred into the source tree at its clone.
            var n = (Component)c.RawClone();
            n._go = g;
            g._comps.Add(n);
            map[c] = n;
            if (n is Transform t) g._t = t;
        }
        foreach (var ch in src._t._children)
        {
            var cg = CloneNode(ch._go, map);
            cg._t._parent = g._t;
            g._t._children.Add(cg._t);
        }
        return g;
    }

    static void Remap(Component c, Dictionary<object, object> map)
    {
        for (var type = c.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.DeclaringType == typeof(Transform) && (f.Name == nameof(Transform._parent) || f.Name == nameof(Transform._children))) continue;
                var v = f.GetValue(c);
                if (v is null) continue;
                if (map.TryGetValue(v, out var n)) f.SetValue(c, n);
                else if (v is UnityEventBase ev) f.SetValue(c, ev.CloneEvent());
                else if (v is Object[] arr && arr.Any(x => x is not null && map.ContainsKey(x)))
                {
                    var copy = (Object[])arr.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy[i] is not null && map.TryGetValue(copy[i], out var m)) copy[i] = (Object)m;
                    f.SetValue(c, copy);
                }
            }
    }
}

public partial class Component : Object
{
    internal GameObject _go;
    public GameObject gameObject => _go;
    public Transform transform => _go?._t;
    public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; } }
    public T GetComponent<T>() => _go.GetComponent<T>();
    public Component GetComponent(Type type) => _go.GetComponent(type);
    public T[] GetComponents<T>() => _go.GetComponents<T>();
    public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);

    internal override void DestroyNow()
    {
        if (_destroyed) return;
        // Destroying a Transform destroys its whole GameObject here; Unity refuses and logs an
        // error telling the caller to destroy the GameObject instead.
        if (this is Transform && !_go._dying) { _go.DestroyNow(); return; }
        if (this is Behaviour b) b.Teardown();
        _go?._comps.Remove(this);
        base.DestroyNow();
    }
}

public partial class Behaviour : Component
{
    bool _enabled = true;
    internal bool _awoken, _live;

    public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; Refresh(); } }
    public bool isActiveAndEnabled => _live;

    internal override void OnCloned() { _awoken = false; _live = false; }

    internal void Refresh()
    {
        if (_destroyed || _go is null) return;
        bool active = _go.activeInHierarchy;
        if (active && !_awoken)
        {
            _awoken = true;
            Call("Awake");
            if (_destroyed) return;
            active = _go.activeInHierarchy;
        }
        bool want = active && _enabled;
        if (want == _live) return;
        _live = want;
        if (!active && this is MonoBehaviour mb) mb.StopAllCoroutines();
        Call(want ? "OnEnable" : "OnDisable");
    }

    internal void Teardown()
    {
        if (_live) { _live = false; Call("OnDisable"); }
        if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        if (_awoken) Call("OnDestroy");
    }

    static readonly Dictionary<(Type, string), MethodInfo> _methods = new();
    internal static MethodInfo Method(Type type, string name)
    {
        if (_methods.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return _methods[(type, name)] = m;
    }
    internal bool Has(string name) => Method(GetType(), name) != null;

    // Calls a message method like Unity does: exceptions are logged, not thrown.
    internal void Call(string name)
    {
        var m = Method(GetType(), name);
        if (m == null) return;
        try { m.Invoke(this, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }
}

public partial class MonoBehaviour : Behaviour
{
    internal List<Coroutine> _routines = new();
    internal bool _started;

    internal override void OnCloned()
    {
        base.OnCloned();
        _started = false;
        _routines = new List<Coroutine>();
    }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!_go.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); return null; }
        var c = new Coroutine(routine);
        _routines.Add(c);
        c.Advance();
        if (c.done) _routines.Remove(c);
        return c;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; _routines.Remove(routine); } }
    public void StopAllCoroutines()
    {
        foreach (var c in _routines) c.done = true;
        _routines.Clear();
    }

    internal void TickCoroutines()
    {
        foreach (var c in _routines.ToArray())
        {
            if (c.done || !_go.activeInHierarchy) continue;
            if (c.Ready()) c.Advance();
            if (c.done) _routines.Remove(c);
        }
    }
}

public partial class YieldInstruction { }
public sealed partial class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}
public partial class CustomYieldInstruction : IEnumerator
{
    /// <summary>
    /// Virtual with a default of false, so a subclass that does not override it never waits; in
    /// Unity keepWaiting is abstract.
    /// </summary>
    public virtual bool keepWaiting => false;
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public void Reset() { }
}
public partial class WaitForSecondsRealtime : CustomYieldInstruction
{
    float _until = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting
    {
        get
        {
            if (_until < 0) _until = Time.unscaledTime + waitTime;
            if (Time.unscaledTime < _until) return true;
            _until = -1;
            return false;
        }
    }
}

// A running coroutine: a stack of enumerators, a yielded IEnumerator runs nested.
public sealed partial class Coroutine : YieldInstruction
{
    readonly Stack<IEnumerator> _stack = new();
    internal bool done;
    int _frame;
    float _until;
    Coroutine _waitFor;

    internal Coroutine(IEnumerator e) { _stack.Push(e); }
    internal bool Ready() => Time.frameCount >= _frame && Time.time >= _until && (_waitFor == null || _waitFor.done);

    internal void Advance()
    {
        _waitFor = null;
        _until = 0;
        while (!done && _stack.Count > 0)
        {
            var top = _stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); done = true; return; }
            if (done) return;
            if (!more) { _stack.Pop(); continue; }
            _frame = Time.frameCount + 1;
            switch (top.Current)
            {
                case WaitForSeconds w: _until = Time.time + w.seconds; return;
                case Coroutine c: if (!c.done) { _waitFor = c; _frame = 0; return; } continue;
                case IEnumerator ie: _stack.Push(ie); continue;
                default: return;
            }
        }
        done = true;
    }
}

public partial class Transform : Component, IEnumerable
{
    internal Transform _parent;
    internal List<Transform> _children = new();
    public Vector3 localPosition { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;

    internal override void OnCloned() { _children = new List<Transform>(); _parent = null; }

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root => _parent is null ? this : _parent.root;
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public int GetSiblingIndex() => _parent is null ? 0 : _parent._children.IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        if (_parent is null) return;
        var l = _parent._children;
        l.Remove(this);
        l.Insert(Math.Clamp(index, 0, l.Count), this);
    }
    public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
    public Vector3 position
    {
        // There is no rotation: only parents' positions and scales combine, so a parent at
        // (10,0,0) with scale (2,2,2) puts a local (1,1,0) at (12,2,0); Unity also applies each
        // parent's rotation.
        get => _parent is null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
        set => localPosition = _parent is null ? value : Vector3.Unscale(value - _parent.position, _parent.lossyScale);
    }

    public void SetParent(Transform parent) => SetParent(parent, true);
    public void SetParent(Transform parent, bool worldPositionStays) => SetParent(parent, worldPositionStays, true);
    internal void SetParent(Transform p, bool worldPositionStays, bool refresh)
    {
        if (p is not null && p.IsChildOf(this)) throw new InvalidOperationException("Can't parent a transform under its own child.");
        var world = position;
        var worldScale = lossyScale;
        _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
        if (worldPositionStays)
        {
            position = world;
            localScale = p is null ? worldScale : Vector3.Unscale(worldScale, p.lossyScale);
        }
        if (refresh) _go.RefreshTree();
    }

    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            t = t._children.FirstOrDefault(c => c.name == part);
            if (t is null) return null;
        }
        return t;
    }
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }
    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
}

public partial class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
    }
    public Rect rect
    {
        get
        {
            Vector2 ps = _parent is RectTransform prt ? prt.rect.size
                : GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : Vector2.zero;
            if (_parent is null && GetComponent<Canvas>() != null) return new Rect(-ps.x * pivot.x, -ps.y * pivot.y, ps.x, ps.y);
            float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * ps.x, h = sizeDelta.y + (anchorMax.y - anchorMin.y) * ps.y;
            return new Rect(-pivot.x * w, -pivot.y * h, w, h);
        }
    }
}

public static partial class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
    public static float timeScale { get; set; } = 1f;
}

public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

public static partial class Screen
{
    public static int width { get; internal set; } = 1920;
    public static int height { get; internal set; } = 1080;
    public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    /// <summary>
    /// The new size and mode take effect at once; Unity applies a resolution switch only after the
    /// current frame has finished.
    /// </summary>
    public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
}

public partial class Display
{
    static Display[] _displays;
    static string _env;
    // One per entry of SSP_MONITORS ("WxH+X+Y,..."), else one; re-read when the variable changes.
    public static Display[] displays
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("SSP_MONITORS");
            if (_displays == null || env != _env) { _env = env; _displays = Read(env); }
            return _displays;
        }
    }
    static Display[] Read(string env)
    {
        var parts = string.IsNullOrWhiteSpace(env) ? Array.Empty<string>() : env.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only the number of entries counts: the sizes and offsets written in them are not parsed
        // and no Display carries a resolution, unlike Unity's Display, which reports each
        // monitor's size.
        return Enumerable.Range(0, Math.Max(1, parts.Length)).Select(_ => new Display()).ToArray();
    }
}

public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }

public static partial class Application
{
    /// <summary>
    /// Returns whatever Host.Platform holds, WindowsPlayer unless a run sets it, rather than the
    /// platform actually running as in Unity.
    /// </summary>
    public static RuntimePlatform platform => Host.Platform;
    public static void Quit() => Host.Quit();
}

public static partial class Debug
{
    /// <summary>
    /// Writes straight to the console, errors and exceptions to standard error, and nothing is
    /// added to Logger.Lines; Unity sends these messages to its log handler and the player log.
    /// </summary>
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
}

public partial class Camera : Behaviour
{
    public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
    public float depth { get; set; }
    public float nearClipPlane { get; set; } = 0.3f;
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public partial class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
    public int sortingOrder { get; set; }
    public float planeDistance { get; set; } = 100;
    public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
}

public partial class Texture : Object { }
public partial class Texture2D : Texture
{
    static Texture2D _white;
    /// <summary>
    /// An empty Texture2D with no size or pixels; Unity's white texture is a small texture filled
    /// with white.
    /// </summary>
    public static Texture2D whiteTexture => _white ??= new Texture2D { name = "white" };
}

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public partial class GUIStyle
{
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public int fontSize { get; set; }
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) { alignment = other.alignment; wordWrap = other.wordWrap; fontSize = other.fontSize; }
}
public partial class GUISkin
{
    public GUIStyle label { get; set; } = new GUIStyle();
}

// IMGUI: nothing is rendered; the label texts drawn this frame are recorded in Drawn.
public static partial class GUI
{
    public static readonly List<string> Drawn = new();
    public static GUISkin skin { get; set; } = new GUISkin();
    public static Color color { get; set; } = Color.white;
    public static void DrawTexture(Rect position, Texture image) { }
    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
}

// The IMGUI event being handled: one repaint pass a frame.
public enum EventType { Repaint }
public partial class Event
{
    public static Event current { get; } = new Event();
    public EventType type => EventType.Repaint;
}

// Host side: drives frames, input, screen, platform and quitting.
public static partial class Host
{
    internal static readonly List<(Object obj, float at)> PendingDestroy = new();
    public static RuntimePlatform Platform { get; set; } = RuntimePlatform.WindowsPlayer;

    static IEnumerable<MonoBehaviour> LiveBehaviours() =>
        Object.Live.OfType<MonoBehaviour>().Where(b => b._live).ToArray();

    public static void Step(float dt = 1f / 60f)
    {
        GUI.Drawn.Clear();
        Time.frameCount++;
        Time.unscaledDeltaTime = dt;
        Time.unscaledTime += dt;
        Time.deltaTime = dt * Time.timeScale;
        Time.time += Time.deltaTime;
        InputSystem.InputSystem.Update();
        var all = LiveBehaviours();
        foreach (var b in all)
            if (b._live && !b._started) { b._started = true; b.Call("Start"); }
        foreach (var b in all) if (b._live && b._started) b.Call("Update");
        foreach (var b in Object.Live.OfType<MonoBehaviour>().Where(b => b._routines.Count > 0).ToArray()) b.TickCoroutines();
        foreach (var b in all) if (b._live && b._started) b.Call("LateUpdate");
        // OnGUI runs once a frame, after LateUpdate, with Event.current always a Repaint event;
        // Unity calls it at least twice a frame, for Layout and Repaint, and again for each input
        // event.
        foreach (var b in all) if (b._live && b.Has("OnGUI")) b.Call("OnGUI");
        EndOfFrame();
    }

    internal static void EndOfFrame()
    {
        while (PendingDestroy.Any(p => p.at <= Time.time))
        {
            var due = PendingDestroy.Where(p => p.at <= Time.time).ToArray();
            PendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) if (!p.obj._destroyed) p.obj.DestroyNow();
        }
    }

    public static void Frames(int n, float dt = 1f / 60f)
    {
        for (int i = 0; i < n; i++) Step(dt);
    }

    public static void Press(Key k) => Keyboard.Queue(k, true);
    public static void Release(Key k) => Keyboard.Queue(k, false);
    public static void Press(Gamepad pad, GamepadButton b) => pad.QueueHost(b, true);
    public static void Release(Gamepad pad, GamepadButton b) => pad.QueueHost(b, false);

    public static void SetScreen(int w, int h) { Screen.width = w; Screen.height = h; }

    public static void Quit()
    {
        // Only sends OnApplicationQuit to each awoken MonoBehaviour that is not destroyed; the
        // process keeps running and frames can still be stepped, whereas Unity's Quit shuts the
        // player down.
        foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray()) if (!b._destroyed && b._awoken) b.Call("OnApplicationQuit");
    }
}

// Math value types; == is exact (record structs), which is all the callers compare.
public record struct Vector2(float x, float y)
{
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
}

/// <summary>
/// Unity's Vector2 and Vector3 == count two vectors as equal when the squared length of their
/// difference is below about 1e-10; here only identical components compare equal.
/// </summary>
public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    internal static Vector3 Unscale(Vector3 a, Vector3 b) => new(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
}

public record struct Vector2Int(int x, int y);

public record struct Rect(float x, float y, float width, float height)
{
    public Vector2 size => new(width, height);
}

public record struct Color(float r, float g, float b, float a)
{
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new(1, 1, 1, 1);
    public static Color black => new(0, 0, 0, 1);
}

public static partial class Mathf
{
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Log(float f, float p) => MathF.Log(f, p);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
    public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1E-06f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
}
