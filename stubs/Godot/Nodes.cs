// Stand-in for the Godot engine's C# API (no renderer, no physics solver, no sound): the node tree,
// the scene tree's main loop, viewports and 2D canvas items.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
    public enum InternalMode { Disabled, Front, Back }
    public const long NotificationPredelete = 1, NotificationEnterTree = 10, NotificationExitTree = 11, NotificationReady = 13,
        NotificationWMCloseRequest = 1006, NotificationWMGoBackRequest = 1007, NotificationApplicationResumed = 2014,
        NotificationApplicationPaused = 2015, NotificationApplicationFocusIn = 2016, NotificationApplicationFocusOut = 2017;

    static readonly ConcurrentDictionary<(Type, string), bool> OverrideCache = new();
    static long _nameCounter;
    readonly List<Node> _children = new();
    readonly HashSet<string> _groups = new(StringComparer.Ordinal);
    Node _parent;
    SceneTree _tree;
    StringName _name = "";
    bool _ready, _readyDone, _queuedFree;
    bool? _processing;

    public StringName Name { get => _name; set { _name = value ?? ""; _parent?.UniqueName(this, false); } }
    public ProcessModeEnum ProcessMode { get; set; }
    /// <summary>
    /// Owner is always null and has no setter, unlike Godot, where it can be assigned. Because Find
    /// skips every child whose owner is null when owned is true, FindChild and FindChildren with
    /// their default owned=true find nothing in this stub.
    /// </summary>
    internal Node Owner => null; // nodes are made by code, never instantiated from a scene
    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public Node GetParent() => _parent;
    /// <summary>
    /// includeInternal is ignored, and AddChild ignores its internal mode. Internal children are
    /// therefore counted, indexed and listed like any other child, unlike Godot, which keeps them
    /// apart unless includeInternal is true.
    /// </summary>
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Node GetChild(int idx) => _children[idx < 0 ? _children.Count + idx : idx];
    public Array<Node> GetChildren() => new(_children);
    public Viewport GetViewport() { for (Node node = this; node != null; node = node._parent) if (node is Viewport viewport) return viewport; return null; }
    public Window GetWindow() { for (Node node = this; node != null; node = node._parent) if (node is Window window) return window; return null; }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _Notification(int what) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null) throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
        if (node == this || node.IsAncestorOf(this)) throw new InvalidOperationException("Can't add a node as a child of itself or of a descendant.");
        node._parent = this;
        UniqueName(node, forceReadableName);
        _children.Add(node);
        if (_tree != null) { node.EnterTree(_tree); node.PropagateReady(); }
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this) throw new InvalidOperationException($"Can't remove child '{node?.Name}': it is not a child of '{Name}'.");
        if (node._tree != null) node.ExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    public void QueueFree()
    {
        if (Freed || _queuedFree) return;
        _queuedFree = true;
        SceneTree.DeleteQueue.Enqueue(this);
    }

    internal void FreeNow()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        FreeSubtree();
    }

    void FreeSubtree()
    {
        Notify((int)NotificationPredelete);
        foreach (var child in _children.ToArray()) { child._parent = null; child.FreeSubtree(); }
        _children.Clear();
        Freed = true;
    }

    internal void EnterTree(SceneTree tree)
    {
        _tree = tree;
        Notify((int)NotificationEnterTree);
        Loop.Guard(_EnterTree);
        foreach (var child in _children.ToArray()) if (child._parent == this && child._tree != tree) child.EnterTree(tree);
    }

    // Children are ready before their parent, and each node only once.
    void PropagateReady()
    {
        foreach (var child in _children.ToArray()) if (child._parent == this && child._tree != null) child.PropagateReady();
        if (_ready || _tree == null) return;
        _ready = true;
        Notify((int)NotificationReady);
        Loop.Guard(_Ready);
        _readyDone = true;
    }

    /// <summary>True once the node's _Ready has run.</summary>
    public bool IsNodeReady() => _readyDone;

    void ExitTree()
    {
        for (int index = _children.Count - 1; index >= 0; index--) if (index < _children.Count && _children[index]._tree != null) _children[index].ExitTree();
        Loop.Guard(_ExitTree);
        Notify((int)NotificationExitTree);
        _tree = null;
    }

    internal void Notify(int what)
    {
        OnNotification(what);
        if (Overrides(nameof(_Notification))) Loop.Guard(() => _Notification(what));
    }

    internal virtual void OnNotification(int what) { }
    internal virtual void InternalProcess(double delta) { }

    internal bool Overrides(string method) => OverrideCache.GetOrAdd((GetType(), method), key =>
    {
        var info = key.Item1.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return info != null && info.GetBaseDefinition().DeclaringType != info.DeclaringType;
    });

    bool IsAncestorOf(Node node) { for (var up = node?._parent; up != null; up = up._parent) if (up == this) return true; return false; }

    void UniqueName(Node child, bool readable)
    {
        string name = child._name;
        bool Taken(string candidate) => _children.Any(other => other != child && other._name == candidate);
        if (name.Length > 0 && !Taken(name)) return;
        string stem = name.Length > 0 ? name : child.ClassName;
        if (readable) { name = stem; for (int number = 2; Taken(name); number++) name = stem + number; }
        else do name = $"@{stem}@{Interlocked.Increment(ref _nameCounter)}"; while (Taken(name));
        child._name = name;
    }

    /// <summary>The engine class this node is (the nearest Godot type in its hierarchy).</summary>
    internal string ClassName { get { var type = GetType(); while (type.Namespace != "Godot") type = type.BaseType; return type.Name; } }
    bool IsClass(string type) { for (var t = GetType(); t != null; t = t.BaseType) if (t.Name == type) return true; return false; }

    public bool CanProcess()
    {
        if (_tree == null) return false;
        var node = this;
        while (node.ProcessMode == ProcessModeEnum.Inherit && node._parent != null) node = node._parent;
        return node.ProcessMode switch
        {
            ProcessModeEnum.Disabled => false,
            ProcessModeEnum.Always => true,
            ProcessModeEnum.WhenPaused => _tree.Paused,
            _ => !_tree.Paused,
        };
    }

    public void SetProcess(bool enable) => _processing = enable;
    public bool IsProcessing() => _processing ?? Overrides(nameof(_Process));

    public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);
    public void RemoveFromGroup(StringName group) => _groups.Remove(group);
    public bool IsInGroup(StringName group) => _groups.Contains(group);

    List<Node> Ancestry() { var chain = new List<Node>(); for (var node = this; node != null; node = node._parent) chain.Insert(0, node); return chain; }
    public NodePath GetPath() => "/" + string.Join("/", Ancestry().Select(node => node.Name.ToString()));
    public NodePath GetPathTo(Node node, bool useUniquePath = false)
    {
        List<Node> mine = Ancestry(), theirs = node.Ancestry();
        int common = 0;
        while (common < mine.Count && common < theirs.Count && mine[common] == theirs[common]) common++;
        string path = string.Join("/", Enumerable.Repeat("..", mine.Count - common).Concat(theirs.Skip(common).Select(n => n.Name.ToString())));
        return path.Length == 0 ? "." : path;
    }

    public Node GetNode(NodePath path)
    {
        string text = path.ToString();
        Node node = this;
        if (text.StartsWith('/')) { node = Ancestry()[0]; text = text.Substring(1); if (!text.StartsWith(node.Name.ToString())) return null; text = text.Substring(node.Name.ToString().Length); }
        foreach (string part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = part == "." ? node : part == ".." ? node._parent : node._children.FirstOrDefault(child => child._name == part);
            if (node == null) return null;
        }
        return node;
    }
    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

    public Node FindChild(string pattern, bool recursive = true, bool owned = true) => Find(Wildcard(pattern), null, recursive, owned, null);
    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new Array<Node>();
        Find(Wildcard(pattern), type, recursive, owned, found);
        return found;
    }

    // Depth first, the way the engine searches: an unowned child (and its subtree) is skipped when owned is asked.
    Node Find(Regex pattern, string type, bool recursive, bool owned, List<Node> all)
    {
        foreach (var child in _children)
        {
            if (owned && child.Owner == null) continue;
            if (pattern.IsMatch(child._name) && (string.IsNullOrEmpty(type) || child.IsClass(type)))
            {
                if (all == null) return child;
                all.Add(child);
            }
            if (recursive && child.Find(pattern, type, true, owned, all) is Node found) return found;
        }
        return null;
    }

    static Regex Wildcard(string pattern) => new("^" + Regex.Escape(pattern ?? "").Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.Singleline);

    /// <summary>This node and its descendants, parents first.</summary>
    internal List<Node> Subtree(List<Node> into = null, bool stopAtViewports = false)
    {
        into ??= new();
        into.Add(this);
        foreach (var child in _children) if (!(stopAtViewports && child is Viewport)) child.Subtree(into, stopAtViewports);
        return into;
    }
}

public partial class SceneTree : GodotObject
{
    public static class SignalName { public static readonly StringName ProcessFrame = "process_frame", PhysicsFrame = "physics_frame"; }
    internal static readonly ConcurrentQueue<Node> DeleteQueue = new();
    internal static SceneTree Current;
    readonly List<SceneTreeTimer> _timers = new();
    double _physicsTime;
    internal bool QuitRequested;
    internal int ExitCode;

    public SceneTree()
    {
        Current = this;
        Root = new Window { Name = "root", ProcessMode = Node.ProcessModeEnum.Pausable };
        Root.EnterTree(this);
    }

    public Window Root { get; }
    public bool Paused { get; set; }
    public event Action ProcessFrame;
    public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways, InPhysics = processInPhysics, IgnoreTimeScale = ignoreTimeScale };
        _timers.Add(timer);
        return timer;
    }

    public Array<Node> GetNodesInGroup(StringName group) => new(Root.Subtree().Where(node => node.IsInGroup(group)));

    internal void RunOnLoop(Action action)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(Loop.Context);
        try { Loop.Guard(action); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    /// <summary>
    /// One main-loop iteration, in the engine's order: fixed physics steps (physics_frame, _PhysicsProcess,
    /// the bodies), then process_frame, _Process, timers, deferred calls, layout, drawing, frees.
    /// </summary>
    internal bool Iterate(double delta)
    {
        if (QuitRequested) return false;
        RunOnLoop(() =>
        {
            double step = 1.0 / Math.Max(1, Engine.PhysicsTicksPerSecond);
            _physicsTime += delta;
            for (int steps = 0; _physicsTime >= step - 1e-9 && steps < 8; steps++) { _physicsTime -= step; PhysicsStep(step * Engine.TimeScale, step); }
            _physicsTime = Math.Min(_physicsTime, step);
            ProcessStep(delta * Engine.TimeScale, delta);
        });
        return !QuitRequested;
    }

    void PhysicsStep(double delta, double unscaled)
    {
        Engine.PhysicsFrames++;
        EmitSignal(SignalName.PhysicsFrame);
        var nodes = Root.Subtree();
        foreach (var node in nodes) if (node.IsInsideTree() && node.CanProcess() && node.Overrides(nameof(Node._PhysicsProcess))) Loop.Guard(() => node._PhysicsProcess(delta));
        TickTimers(delta, unscaled, true);
        Loop.Flush();
        PhysicsWorld.Step(nodes, (float)delta);
        FlushDeletes();
    }

    void ProcessStep(double delta, double unscaled)
    {
        Engine.ProcessFrames++;
        Engine.Fps = unscaled > 0 ? 1 / unscaled : 0;
        if (ProcessFrame != null) Loop.Guard(ProcessFrame);
        EmitSignal(SignalName.ProcessFrame);
        foreach (var node in Root.Subtree())
        {
            if (!node.IsInsideTree() || !node.CanProcess()) continue;
            node.InternalProcess(delta);
            if (node.IsProcessing()) Loop.Guard(() => node._Process(delta));
        }
        TickTimers(delta, unscaled, false);
        Loop.Flush();
        Draw();
        FlushDeletes();
    }

    void TickTimers(double delta, double unscaled, bool physics)
    {
        foreach (var timer in _timers.ToArray())
        {
            if (timer.InPhysics != physics || Paused && !timer.ProcessAlways) continue;
            timer.TimeLeft -= timer.IgnoreTimeScale ? unscaled : delta;
            if (timer.TimeLeft > 0) continue;
            timer.TimeLeft = 0;
            _timers.Remove(timer);
            timer.Fire();
        }
    }

    /// <summary>Sorts the containers, then calls _Draw on the visible items that asked for a redraw.</summary>
    internal void Draw()
    {
        UpdateLayout();
        foreach (var node in Root.Subtree())
            if (node is CanvasItem item && item.RedrawQueued && item.IsVisibleInTree()) { item.RedrawQueued = false; item.Drawn.Clear(); Loop.Guard(item._Draw); if (item.DrawSignal != null) Loop.Guard(item.DrawSignal); }
        RenderingServer.PostDraw();
    }

    internal void UpdateLayout() { foreach (var node in Root.Subtree()) if (node is Control control && control.IsInsideTree()) control.Layout(); }

    static void FlushDeletes() { while (DeleteQueue.TryDequeue(out var node)) node.FreeNow(); }
}

public partial class SceneTreeTimer : RefCounted
{
    public static class SignalName { public static readonly StringName Timeout = "timeout"; }
    public double TimeLeft { get; set; }
    internal bool ProcessAlways, InPhysics, IgnoreTimeScale;
    public event Action Timeout;
    internal void Fire() { if (Timeout != null) Loop.Guard(Timeout); EmitSignal(SignalName.Timeout); }
}

public static class Engine
{
    internal static ulong PhysicsFrames, ProcessFrames;
    internal static double Fps;
    /// <summary>
    /// MaxFps is only stored: Iterate runs with whatever delta it is given, and nothing caps the
    /// frame rate, unlike Godot, where a nonzero MaxFps limits it.
    /// </summary>
    public static int MaxFps { get; set; }
    public static double TimeScale { get; set; } = 1;
    public static int PhysicsTicksPerSecond { get; set; } = 60;
    public static ulong GetPhysicsFrames() => PhysicsFrames;
    public static ulong GetProcessFrames() => ProcessFrames;
    public static double GetFramesPerSecond() => Fps;
}

public sealed class RenderingServerInstance : GodotObject { }

public static class RenderingServer
{
    public static class SignalName { public static readonly StringName FramePostDraw = "frame_post_draw"; }
    public static RenderingServerInstance Singleton { get; } = new();
    public static event Action FramePostDraw;
    /// <summary>Draws the pending canvas items now (nothing is rendered) and reports the frame drawn.</summary>
    public static void ForceDraw(bool swapBuffers = true, double frameStep = 0) => SceneTree.Current?.Draw();
    internal static void PostDraw()
    {
        if (FramePostDraw != null) Loop.Guard(FramePostDraw);
        Singleton.EmitSignal(SignalName.FramePostDraw);
    }
}

public partial class Viewport : Node
{
    ViewportTexture _texture;
    Control _hovered, _mouseFocus;
    readonly Dictionary<int, Control> _touchFocus = new();
    internal Control Focus;
    bool _handled;

    internal virtual Vector2I ViewSize => default;
    public Rect2 GetVisibleRect() => new(Vector2.Zero, ViewSize);
    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);
    public Control GuiGetHoveredControl() => _hovered != null && _hovered.IsInsideTree() ? _hovered : null;
    public void SetInputAsHandled() => _handled = true;
    public bool IsInputHandled() => _handled;

    /// <summary>
    /// Routes an event like the engine: _Input on the nodes (last first), then the GUI (the control
    /// under the pointer, or the focused one for keys, bubbling up through Pass filters), then _UnhandledInput.
    /// Positions are in this viewport's coordinates.
    /// </summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false) => (GetTree() ?? SceneTree.Current)?.RunOnLoop(() =>
    {
        GetTree()?.UpdateLayout();
        _handled = false;
        var nodes = Subtree(null, true).Skip(1).ToList();
        for (int index = nodes.Count - 1; index >= 0 && !_handled; index--)
            if (nodes[index].CanProcess() && nodes[index].Overrides(nameof(_Input))) nodes[index]._Input(@event);
        if (!_handled) GuiInput(@event, nodes);
        for (int index = nodes.Count - 1; index >= 0 && !_handled; index--)
            if (nodes[index].CanProcess() && nodes[index].Overrides(nameof(_UnhandledInput))) nodes[index]._UnhandledInput(@event);
    });

    void GuiInput(InputEvent @event, List<Node> nodes)
    {
        Control target = null;
        switch (@event)
        {
            case InputEventMouseButton button:
                _hovered = ControlAt(button.Position, nodes);
                if (button.Pressed) target = _mouseFocus = _hovered;
                else { target = _mouseFocus ?? _hovered; _mouseFocus = null; }
                break;
            case InputEventMouseMotion motion:
                _hovered = ControlAt(motion.Position, nodes);
                target = _mouseFocus ?? _hovered;
                break;
            case InputEventScreenTouch touch:
                if (touch.Pressed) target = _touchFocus[touch.Index] = ControlAt(touch.Position, nodes);
                else _touchFocus.Remove(touch.Index, out target);
                break;
            case InputEventScreenDrag drag:
                _touchFocus.TryGetValue(drag.Index, out target);
                break;
            case InputEventKey:
                target = Focus;
                break;
        }
        for (var control = target; control != null && !_handled; control = control.GetParent() as Control)
        {
            if (!GodotObject.IsInstanceValid(control) || !control.IsVisibleInTree()) break;
            bool pointer = @event is not InputEventKey;
            if (pointer && control.MouseFilter == Control.MouseFilterEnum.Ignore) continue;
            control.CallGuiInput(@event.XformedBy(control.GetGlobalTransformWithCanvas().AffineInverse()));
            if (pointer && control.MouseFilter == Control.MouseFilterEnum.Stop) break;
        }
    }

    /// <summary>The topmost visible control at a point: later in tree order draws on top; clipping controls hide their children outside.</summary>
    static Control ControlAt(Vector2 point, List<Node> nodes)
    {
        Control found = null;
        foreach (var node in nodes)
        {
            if (node is not Control control || !control.IsVisibleInTree() || control.ClippedAway(point)) continue;
            if (control.MouseFilter != Control.MouseFilterEnum.Ignore && control.GetGlobalRect().HasPoint(point)) found = control;
        }
        return found;
    }

    internal override void OnNotification(int what) { if (what == NotificationExitTree) { Focus = _hovered = _mouseFocus = null; _touchFocus.Clear(); } }
}

public partial class Window : Viewport
{
    public Vector2I Size { get; set; } = new(
        (int)ProjectSettings.GetSetting("display/window/size/viewport_width", 1152), (int)ProjectSettings.GetSetting("display/window/size/viewport_height", 648));
    internal override Vector2I ViewSize => Size;
}

public partial class SubViewport : Viewport
{
    public Vector2I Size { get; set; } = new(512, 512);
    internal override Vector2I ViewSize => Size;
}

public partial class CanvasItem : Node
{
    public enum TextureFilterEnum { ParentNode, Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic }
    bool _visible = true;
    internal bool RedrawQueued = true;
    public bool Visible { get => _visible; set { _visible = value; RedrawQueued = true; } }
    public bool ShowBehindParent { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public void Hide() => Visible = false;
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node node = this; node is CanvasItem item; node = node.GetParent()) if (!item._visible) return false;
        return true;
    }
    public void QueueRedraw() => RedrawQueued = true;
    public virtual void _Draw() { }
    /// <summary>The draw signal, emitted after _Draw.</summary>
    public event Action Draw { add => DrawSignal += value; remove => DrawSignal -= value; }
    internal Action DrawSignal;
    internal virtual Transform2D LocalTransform => Transform2D.Identity;
    /// <summary>The item's transform up through its canvas-item parents (the canvas transform is identity).</summary>
    public Transform2D GetGlobalTransformWithCanvas()
    {
        var transform = LocalTransform;
        for (var parent = GetParent() as CanvasItem; parent != null; parent = parent.GetParent() as CanvasItem) transform = parent.LocalTransform * transform;
        return transform;
    }
    internal override void OnNotification(int what) { if (what == NotificationEnterTree) RedrawQueued = true; }

    /// <summary>One thing a _Draw drew: a string at its position and font size, or a texture in its rect.</summary>
    public sealed record DrawnItem(string Text, Vector2 Position, int FontSize, Texture2D Texture, Rect2 Rect);
    internal readonly List<DrawnItem> Drawn = new();
    /// <summary>What the last _Draw drew (strings and textures); nothing is rendered.</summary>
    public IReadOnlyList<DrawnItem> LastDrawn => Drawn;

    // Drawing renders nothing (there is no renderer); strings and textures are kept in LastDrawn.
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null)
    {
        if (texture == null) return;
        var min = points.Aggregate((a, b) => a.Min(b));
        Drawn.Add(new(null, default, 0, texture, new Rect2(min, points.Aggregate((a, b) => a.Max(b)) - min)));
    }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    /// <summary>
    /// The transform given here is dropped, so positions and rects kept in LastDrawn are the raw
    /// arguments of later draw calls, unlike Godot, where this transform moves them.
    /// </summary>
    public void DrawSetTransform(Vector2 position, float rotation = 0, Vector2? scale = null) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) => Drawn.Add(new(text, pos, fontSize, null, default));
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) => Drawn.Add(new(null, default, 0, texture, rect));
}

public partial class TextServer : GodotObject
{
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8 }
    public enum Direction : long { Auto, Ltr, Rtl, Inherited }
    public enum Orientation : long { Horizontal, Vertical }
}

public enum HorizontalAlignment : long { Left, Center, Right, Fill }

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    /// <summary>
    /// Only scale and position make up this transform; this stub has no rotation or skew, both of
    /// which Godot's Node2D also applies.
    /// </summary>
    internal override Transform2D LocalTransform => new(new(Scale.X, 0), new(0, Scale.Y), Position);
}
