// Stands in for the Godot engine: the node tree, the SceneTree main loop (physics, process, timers, tweens,
// deferred calls, deletes, redraws), the root window and tweens.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Godot.Collections;

namespace Godot;

/// <summary>A node of the scene tree.</summary>
public class Node : GodotObject
{
    /// <summary>
    /// Imitates Godot's node tree and main loop in plain C#. Building a SceneTree makes it the
    /// static current tree, which takes deferred calls, deletions and new tweens. Each Frame call
    /// runs up to eight fixed 60 Hz physics steps, then timers, tweens, _Process, queued redraws
    /// and continuations posted to its synchronization context. Deferred calls and deletions are
    /// flushed between these stages. A node added under a node already in the tree enters it and
    /// gets _Ready at once.
    /// </summary>
    public enum ProcessModeEnum : long { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }
    public enum InternalMode : long { Disabled = 0 }
    public const long NotificationWMCloseRequest = 1006;

    private static int _serial;
    private readonly List<Node> _children = new();
    private Node? _parent;
    private SceneTree? _tree;
    private bool _readied, _queued;

    public event Action? TreeExited;
    public StringName Name { get; set; } = "";
    public ProcessModeEnum ProcessMode { get; set; }
    public MultiplayerApi Multiplayer => (_tree ?? SceneTree.Me)!.Multiplayer;

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    public SceneTree GetTree() => _tree!;
    /// <summary>
    /// Always gives the tree's root window, unlike Godot, which gives the nearest Viewport
    /// ancestor, such as a SubViewport.
    /// </summary>
    public Viewport GetViewport() => _tree?.Root!;
    public bool IsInsideTree() => _tree != null;
    public Node GetParent() => _parent!;
    public T GetParent<T>() where T : class => (T)(object)_parent!;
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx);
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    internal IReadOnlyList<Node> Children => _children;

    /// <summary>Adds a child; under a node in the tree it enters the tree and gets ready at once.</summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null || node == this) { GD.PushError($"Can't add child '{node.Name}' to '{Name}': it already has a parent."); return; }
        string name = node.Name;
        if (name == "" || _children.Any(c => c.Name.ToString() == name))
        {
            var t = node.GetType();
            while (t.Assembly != typeof(Node).Assembly) t = t.BaseType!;
            node.Name = "@" + (name == "" ? t.Name : name) + "@" + ++_serial;
        }
        node._parent = this;
        _children.Add(node);
        OnChildAdded(node);
        if (_tree != null) { node.Enter(_tree); node.MakeReady(); }
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        // A node that is not a child is ignored silently here, where Godot reports an error.
        if (!_children.Remove(childNode)) return;
        _children.Insert(toIndex < 0 ? Math.Max(0, _children.Count + 1 + toIndex) : Math.Min(toIndex, _children.Count), childNode);
    }

    public Node GetNode(NodePath path)
    {
        var n = Find(path);
        if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{Name}\").");
        return n!;
    }
    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
    public Node GetNodeOrNull(NodePath path) => Find(path)!;
    public T GetNodeOrNull<T>(NodePath path) where T : class => (Find(path) as T)!;

    private Node? Find(string path)
    {
        Node? n = this;
        if (path.StartsWith('/'))
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            n = _tree?.Root;
            if (n == null || parts.Length == 0 || parts[0] != n.Name.ToString()) return null;
            path = string.Join('/', parts.Skip(1));
        }
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            n = part == "." ? n : part == ".." ? n._parent : n._children.FirstOrDefault(c => c.Name.ToString() == part);
            if (n == null) return null;
        }
        return n;
    }

    /// <summary>Descendants whose name matches the pattern (* and ?) and whose class is or derives from <paramref name="type"/>.
    /// Nodes made in code have no owner, so <paramref name="owned"/> = true finds none.</summary>
    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new List<Node>();
        if (owned) return new(found);
        var re = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        void Visit(Node n)
        {
            foreach (var c in n._children)
            {
                if (re.IsMatch(c.Name) && (type == "" || IsClass(c, type))) found.Add(c);
                if (recursive) Visit(c);
            }
        }
        Visit(this);
        return new(found);
    }

    private static bool IsClass(Node n, string type)
    {
        for (var t = n.GetType(); t != null; t = t.BaseType) if (t.Name == type) return true;
        return false;
    }

    public void QueueFree()
    {
        if (_queued || Freed) return;
        _queued = true;
        SceneTree.QueueDelete(this);
    }

    /// <summary>Leaves the parent (and the tree) and is freed with all its children.</summary>
    internal override void Release()
    {
        if (Freed) return;
        Detach();
        MarkFreed();
    }

    private void MarkFreed()
    {
        Freed = true;
        foreach (var c in _children) c.MarkFreed();
    }

    private void Detach()
    {
        var p = _parent;
        if (p == null) return;
        bool inTree = _tree != null;
        if (inTree) Exit();
        p._children.Remove(this);
        _parent = null;
        if (inTree) EmitExited();
    }

    private void EmitExited()
    {
        foreach (var c in _children.ToArray()) c.EmitExited();
        if (TreeExited != null) SceneTree.Safe(TreeExited);
    }

    internal void Enter(SceneTree tree)
    {
        _tree = tree;
        OnTreeEnter();
        SceneTree.Safe(_EnterTree);
        foreach (var c in _children.ToArray()) if (c._parent == this && c._tree == null) c.Enter(tree);
    }

    internal void MakeReady()
    {
        foreach (var c in _children.ToArray()) if (c._parent == this && c._tree != null) c.MakeReady();
        if (_readied || _tree == null) return;
        _readied = true;
        SceneTree.Safe(_Ready);
    }

    internal void Exit()
    {
        foreach (var c in _children.ToArray()) if (c._tree != null) c.Exit();
        SceneTree.Safe(_ExitTree);
        OnTreeExit();
        _tree = null;
    }

    internal virtual void OnTreeEnter() { }
    internal virtual void OnTreeExit() { }
    internal virtual void OnChildAdded(Node child) { }

    /// <summary>Whether this node runs now, by its own or its nearest ancestor's ProcessMode and the pause.</summary>
    internal bool CanRun()
    {
        bool paused = _tree?.Paused ?? false;
        for (var n = this; n != null; n = n._parent)
            switch (n.ProcessMode)
            {
                case ProcessModeEnum.Always: return true;
                case ProcessModeEnum.Pausable: return !paused;
                case ProcessModeEnum.WhenPaused: return paused;
                case ProcessModeEnum.Disabled: return false;
            }
        return !paused;
    }

    public Tween CreateTween() => new(this);

    public Error Rpc(StringName method, params Variant[] args) => Multiplayer.Send(this, 0, method, args);
    public Error RpcId(long peerId, StringName method, params Variant[] args) => Multiplayer.Send(this, peerId, method, args);

    public override string ToString() => Name;
}

/// <summary>The main loop: one tree under <see cref="Root"/>, stepped a frame at a time by the host.</summary>
public class SceneTree : GodotObject
{
    public class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    internal static SceneTree? Me;
    internal const double PhysicsStep = 1.0 / 60;
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private readonly List<Action> _deferred = new();
    private readonly List<Node> _deleting = new();
    private readonly List<CanvasItem> _redraw = new();
    private readonly ConcurrentQueue<(SendOrPostCallback Call, object? State)> _posted = new();
    private double _physicsTime;

    internal ulong PhysicsFrames, ProcessFrames;
    internal bool InPhysics, InProcess, QuitRequested;
    internal int ExitCode;
    /// <summary>Game time in seconds: the sum of the frame steps.</summary>
    internal double Clock;
    /// <summary>The current process step's length.</summary>
    internal double ProcessDelta = PhysicsStep;

    public Window Root { get; }
    public Node CurrentScene { get; set; } = null!;
    public bool Paused { get; set; }
    internal MultiplayerApi Multiplayer { get; } = new();

    internal SceneTree()
    {
        Me = this;
        SynchronizationContext.SetSynchronizationContext(new LoopContext(this));
        Root = new Window { Name = "root" };
        Root.Enter(this);
        Root.MakeReady();
    }

    /// <summary>
    /// ignoreTimeScale has no effect in this stub, since this loop has no time scale.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec, Always = processAlways, InPhysics = processInPhysics };
        _timers.Add(t);
        return t;
    }

    public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }

    internal static void Safe(Action a)
    {
        try { a(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }

    internal static void Defer(Action a) { if (Me != null) Me._deferred.Add(a); else a(); }
    internal static void QueueDelete(Node n) { if (Me != null) Me._deleting.Add(n); else n.Free(); }
    internal void QueueRedraw(CanvasItem c) => _redraw.Add(c);
    internal void AddTween(Tween t) => _tweens.Add(t);

    /// <summary>One frame: the physics steps due at 60 Hz, then the process step and the draw.</summary>
    internal void Frame(double delta)
    {
        Flush();
        _physicsTime += delta;
        for (int n = 0; _physicsTime >= PhysicsStep - 1e-9 && n < 8; n++)
        {
            _physicsTime -= PhysicsStep;
            PhysicsFrame();
        }
        if (_physicsTime > PhysicsStep) _physicsTime = 0;
        ProcessFrame(delta);
    }

    private void PhysicsFrame()
    {
        PhysicsFrames++;
        InPhysics = true;
        foreach (var n in Walk()) if (n.IsInsideTree()) Safe(() => n._PhysicsProcess(PhysicsStep));
        InPhysics = false;
        Timers(PhysicsStep, true);
        Flush();
    }

    private void ProcessFrame(double delta)
    {
        ProcessFrames++;
        InProcess = true;
        Clock += delta;
        ProcessDelta = delta;
        Multiplayer.Poll();
        EmitAwaited("process_frame");
        Flush();
        Timers(delta, false);
        foreach (var t in _tweens.ToArray()) if (!t.Step(delta)) _tweens.Remove(t);
        foreach (var n in Walk()) if (n.IsInsideTree()) Safe(() => n._Process(delta));
        Flush();
        var draw = _redraw.ToArray();
        _redraw.Clear();
        foreach (var c in draw) { c.RedrawQueued = false; if (c.IsInsideTree() && c.IsShown()) { c.Drawn.Clear(); Safe(c._Draw); } }
        RenderingServer.Singleton.EmitAwaited("frame_post_draw");
        for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var p); n--) Safe(() => p.Call(p.State));
        Flush();
        InProcess = false;
    }

    /// <summary>Runs the deferred calls, then frees the nodes queued for deletion.</summary>
    private void Flush()
    {
        for (int guard = 0; _deferred.Count > 0 && guard < 100; guard++)
        {
            var calls = _deferred.ToArray();
            _deferred.Clear();
            foreach (var a in calls) Safe(a);
        }
        while (_deleting.Count > 0)
        {
            var nodes = _deleting.ToArray();
            _deleting.Clear();
            foreach (var n in nodes) n.Free();
        }
    }

    private void Timers(double delta, bool physics)
    {
        foreach (var t in _timers.ToArray())
        {
            if (t.InPhysics != physics || (Paused && !t.Always)) continue;
            t.TimeLeft -= delta;
            if (t.TimeLeft > 0) continue;
            _timers.Remove(t);
            t.Fire();
        }
    }

    /// <summary>The nodes in tree order that process now (pause and ProcessMode applied).</summary>
    internal List<Node> Walk()
    {
        var list = new List<Node>();
        void Visit(Node n, bool parentOn)
        {
            bool on = n.ProcessMode switch
            {
                Node.ProcessModeEnum.Always => true,
                Node.ProcessModeEnum.Pausable => !Paused,
                Node.ProcessModeEnum.WhenPaused => Paused,
                Node.ProcessModeEnum.Disabled => false,
                _ => parentOn,
            };
            if (on) list.Add(n);
            foreach (var c in n.Children) Visit(c, on);
        }
        Visit(Root, !Paused);
        return list;
    }

    /// <summary>Delivers an input event to _Input, then _UnhandledInput, deepest node first, until one handles it.</summary>
    internal void PushInput(InputEvent e)
    {
        Root.Handled = false;
        var order = Walk();
        order.Reverse();
        foreach (var n in order) { if (Root.Handled) return; if (n.IsInsideTree()) Safe(() => n._Input(e)); }
        foreach (var n in order) { if (Root.Handled) return; if (n.IsInsideTree()) Safe(() => n._UnhandledInput(e)); }
    }

    /// <summary>The window's close button: every node hears NotificationWMCloseRequest.</summary>
    internal void CloseRequest()
    {
        // This only sends the notification. In Godot, auto-accept-quit is on by default and the
        // game then quits, but nothing here sets QuitRequested.
        void Visit(Node n) { Safe(() => n._Notification((int)Node.NotificationWMCloseRequest)); foreach (var c in n.Children.ToArray()) Visit(c); }
        Visit(Root);
        Flush();
    }

    /// <summary>Tears the tree down at exit, so every node leaves it.</summary>
    internal void Finish()
    {
        foreach (var c in Root.Children.ToArray()) c.Free();
        Flush();
    }

    private sealed class LoopContext(SceneTree tree) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => tree._posted.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object? state) => d(state);
        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>A one-shot timer made by <see cref="SceneTree.CreateTimer"/>.</summary>
public class SceneTreeTimer : GodotObject
{
    public event Action? Timeout;
    internal double TimeLeft;
    internal bool Always, InPhysics;
    internal void Fire()
    {
        if (Timeout != null) SceneTree.Safe(Timeout);
        EmitAwaited("timeout");
    }
}

/// <summary>A drawing surface with its cameras, focus and input state; here only the root window.</summary>
public class Viewport : Node
{
    internal static readonly Vector2 WindowSize = new(1280, 720);
    internal bool Handled;
    internal Control? Focus;
    internal readonly World3D World = new();
    private readonly List<Camera3D> _cameras = new();
    private Camera3D? _camera;

    public Camera3D GetCamera3D() => _camera!;
    public ViewportTexture GetTexture() => new();
    /// <summary>
    /// Always 1280 by 720 in this stub, where Godot gives the viewport's actual visible size.
    /// </summary>
    public Rect2 GetVisibleRect() => new(Vector2.Zero, WindowSize);
    public void SetInputAsHandled() => Handled = true;

    internal void AddCamera(Camera3D c, bool current)
    {
        _cameras.Add(c);
        if (current || _camera == null) _camera = c;
    }
    internal void RemoveCamera(Camera3D c)
    {
        _cameras.Remove(c);
        if (_camera == c) _camera = _cameras.FirstOrDefault();
    }
    internal void MakeCurrent(Camera3D c, bool on)
    {
        if (on) _camera = c;
        else if (_camera == c) _camera = _cameras.FirstOrDefault(x => x != c);
    }
    internal bool IsCurrent(Camera3D c) => _camera == c;
}

/// <summary>The game's window, the tree's root.</summary>
public class Window : Viewport { }

/// <summary>Animates properties, waits and calls in sequence; bound to the node that made it.</summary>
public class Tween : GodotObject
{
    /// <summary>
    /// Only Linear and Back exist in this stub; Godot's other transition types are not defined.
    /// </summary>
    public enum TransitionType : long { Linear = 0, Back = 10 }
    public enum EaseType : long { In = 0, Out = 1, InOut = 2 }

    private readonly List<Tweener> _steps = new();
    private readonly Node? _bound;
    private int _at;

    internal Tween(Node? bound) { _bound = bound; SceneTree.Me?.AddTween(this); }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) => Add(new PropertyTweener(@object, property, finalVal, duration));
    public IntervalTweener TweenInterval(double time) => Add(new IntervalTweener(time));
    public CallbackTweener TweenCallback(Callable callback) => Add(new CallbackTweener(callback));
    private T Add<T>(T step) where T : Tweener { _steps.Add(step); return step; }

    /// <summary>Advances the current steps; false once done or once its node is gone.</summary>
    internal bool Step(double delta)
    {
        if (_bound != null && !IsInstanceValid(_bound)) return false;
        if (_bound != null && !_bound.CanRun()) return true;
        for (; _at < _steps.Count; _at++)
        {
            delta = _steps[_at].Run(delta);
            if (delta < 0) return true;
        }
        return false;
    }
}

/// <summary>One step of a tween.</summary>
public abstract class Tweener : GodotObject
{
    /// <summary>Runs for <paramref name="delta"/> seconds; returns the time left over once finished, or -1 while running.</summary>
    internal abstract double Run(double delta);
}

/// <summary>Moves a property (or one component of it, "modulate:a") to a final value.</summary>
public class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly PropertyInfo? _prop;
    private readonly FieldInfo? _part;
    private readonly Variant _final;
    private readonly double _duration;
    private double _elapsed;
    private object? _from;
    private Tween.TransitionType _trans;
    private Tween.EaseType _ease = Tween.EaseType.InOut;

    internal PropertyTweener(GodotObject target, string path, Variant final, double duration)
    {
        _target = target; _final = final; _duration = duration;
        var parts = path.Split(':');
        _prop = target.GetType().GetProperty(string.Concat(parts[0].Split('_').Select(w => w.Length > 0 ? char.ToUpperInvariant(w[0]) + w[1..] : w)));
        if (_prop == null) GD.PushError($"Tween: no property '{path}' on {target.GetType().Name}.");
        else if (parts.Length > 1) _part = _prop.PropertyType.GetField(parts[1].ToUpperInvariant());
    }

    public PropertyTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }

    internal override double Run(double delta)
    {
        if (_prop == null || !IsInstanceValid(_target)) return delta;
        var whole = _prop.GetValue(_target)!;
        _from ??= _part != null ? _part.GetValue(whole) : whole;
        _elapsed += delta;
        double k = _duration <= 0 ? 1 : Math.Min(1, _elapsed / _duration);
        var value = Lerp(_from!, _final.To(_from!.GetType())!, Ease(k));
        if (_part != null) { _part.SetValue(whole, value); value = whole; }
        _prop.SetValue(_target, value);
        return _elapsed >= _duration ? _elapsed - _duration : -1;
    }

    private double Ease(double k)
    {
        double F(double x) => _trans == Tween.TransitionType.Back ? x * x * (2.70158 * x - 1.70158) : x;
        return _ease switch
        {
            Tween.EaseType.In => F(k),
            Tween.EaseType.Out => 1 - F(1 - k),
            _ => k < 0.5 ? F(2 * k) / 2 : 1 - F(2 - 2 * k) / 2,
        };
    }

    /// <summary>
    /// Values of any other type, ints included, keep the start value and jump to the final value
    /// once the step ends. Godot also interpolates ints and its other math types.
    /// </summary>
    private static object Lerp(object a, object b, double t) => a switch
    {
        float f => (float)(f + ((float)b - f) * t),
        double d => d + ((double)b - d) * t,
        Vector2 v => v.Lerp((Vector2)b, (float)t),
        Vector3 v => v.Lerp((Vector3)b, (float)t),
        Color c => c.Lerp((Color)b, (float)t),
        _ => t >= 1 ? b : a,
    };
}

/// <summary>A pause in a tween.</summary>
public class IntervalTweener : Tweener
{
    private double _left;
    internal IntervalTweener(double time) => _left = time;
    internal override double Run(double delta) { _left -= delta; return _left <= 0 ? -_left : -1; }
}

/// <summary>A call in a tween.</summary>
public class CallbackTweener : Tweener
{
    private readonly Callable _callback;
    internal CallbackTweener(Callable callback) => _callback = callback;
    internal override double Run(double delta) { if (_callback.Action != null) SceneTree.Safe(_callback.Action); return delta; }
}
