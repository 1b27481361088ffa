// Stand-in for the Godot engine's C# API (no renderer, no physics solver, no sound): controls, the
// container layout that hit-testing needs, and input events.
namespace Godot;

public partial class Control : CanvasItem
{
    public enum MouseFilterEnum : long { Stop, Pass, Ignore }
    [Flags] public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public delegate void GuiInputEventHandler(InputEvent @event);
    public const long NotificationResized = 40;
    internal const float FontSize = 16, Separation = 4;
    Vector2 _size;

    public Vector2 Position { get; set; }
    /// <summary>Never below the combined minimum size, like the engine's.</summary>
    public Vector2 Size { get => _size; set => SetRect(Position, value); }
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 CustomMinimumSize { get; set; }
    public bool ClipContents { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public NodePath FocusNext { get; set; } = "";
    public NodePath FocusPrevious { get; set; } = "";
    public StringName ThemeTypeVariation { get; set; } = "";
    public event GuiInputEventHandler GuiInput;
    public virtual void _GuiInput(InputEvent @event) { }

    public Rect2 GetGlobalRect() { var transform = GetGlobalTransformWithCanvas(); return new(transform.Origin, transform.Scale * _size); }
    public Vector2 GetCombinedMinimumSize() => CustomMinimumSize.Max(ContentMinimumSize());
    /// <summary>
    /// Unlike Godot, which refuses focus when a control's focus mode is None, this stub has no
    /// focus mode and any control in the tree takes focus.
    /// </summary>
    public void GrabFocus() { if (IsInsideTree() && GetViewport() is Viewport viewport) viewport.Focus = this; }
    public bool HasFocus() => IsInsideTree() && GetViewport()?.Focus == this;
    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    /// <summary>
    /// Godot's Control also has rotation and a pivot offset; this stub has neither, so only scale
    /// and position make the transform.
    /// </summary>
    internal override Transform2D LocalTransform => new(new(Scale.X, 0), new(0, Scale.Y), Position);
    internal virtual Vector2 ContentMinimumSize() => Vector2.Zero;

    internal void SetRect(Vector2 position, Vector2 size)
    {
        Position = position;
        size = size.Max(GetCombinedMinimumSize());
        if (size == _size) return;
        _size = size;
        QueueRedraw();
        Notify((int)NotificationResized);
    }

    /// <summary>Called parents first on every frame and before input: keeps the size legal, and containers place their children.</summary>
    internal virtual void Layout() => SetRect(Position, _size);

    internal bool ClippedAway(Vector2 point)
    {
        for (var parent = GetParent() as Control; parent != null; parent = parent.GetParent() as Control)
            if (parent.ClipContents && !parent.GetGlobalRect().HasPoint(point)) return true;
        return false;
    }

    // The gui_input signal, then the script's _GuiInput, then the control's own handling, until accepted.
    internal void CallGuiInput(InputEvent @event)
    {
        var viewport = GetViewport();
        if (GuiInput != null) Loop.Guard(() => GuiInput?.Invoke(@event));
        if (!viewport.IsInputHandled()) Loop.Guard(() => _GuiInput(@event));
        if (!viewport.IsInputHandled()) OnGuiInput(@event);
    }

    internal virtual void OnGuiInput(InputEvent @event) { }

    internal override void OnNotification(int what)
    {
        base.OnNotification(what);
        if (what == NotificationExitTree && GetViewport() is Viewport viewport && viewport.Focus == this) viewport.Focus = null;
    }

    internal static Vector2 TextSize(string text, float padding)
    {
        // No font metrics here: Latin glyphs are about .55 em wide, CJK ones a full em, lines 1.4 em.
        var lines = (text ?? "").Split('\n');
        float width = lines.Max(line => line.Sum(c => c >= 0x2E80 ? FontSize : FontSize * .55f));
        return new(MathF.Ceiling(width) + padding * 2, MathF.Ceiling(lines.Length * FontSize * 1.4f) + padding);
    }
}

public partial class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;
    public string Text { get; set; } = "";
    internal override Vector2 ContentMinimumSize() => Text.Length == 0 ? new(0, FontSize * 1.4f) : TextSize(Text, 0);
}

public partial class BaseButton : Control
{
    bool _pressing;
    public bool Disabled { get; set; }
    public event Action Pressed;

    // Presses on release, when the press began on the button and the release is still inside it (or for
    // Enter/Space while focused); right clicks and canceled touches don't press.
    internal override void OnGuiInput(InputEvent @event)
    {
        if (Disabled) return;
        bool down, inside;
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button: down = button.Pressed; inside = Inside(button.Position); break;
            case InputEventScreenTouch touch: down = touch.Pressed; inside = !touch.Canceled && Inside(touch.Position); break;
            case InputEventKey { Keycode: Key.Enter or Key.Space, Echo: false } key: down = key.Pressed; inside = true; break;
            default: return;
        }
        AcceptEvent();
        if (down) { _pressing = inside; return; }
        if (!_pressing) return;
        _pressing = false;
        if (inside) { if (Pressed != null) Loop.Guard(Pressed); EmitSignal("pressed"); }
    }

    bool Inside(Vector2 local) => new Rect2(Vector2.Zero, Size).HasPoint(local);
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    internal override Vector2 ContentMinimumSize() => TextSize(Text, 8).Max(new(0, 31));
}

public partial class LineEdit : Control { }
public partial class TextEdit : Control { }
public partial class TextureRect : Control { public TextureRect() => MouseFilter = MouseFilterEnum.Pass; }

public partial class Range : Control
{
}
/// <summary>A pointer (mouse or finger) pressed on the slider sets the value under it and drags it until released.</summary>
public partial class Slider : Range
{
    bool _grabbing;
    internal override void OnGuiInput(InputEvent @event)
    {
        float? x = null;
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button: _grabbing = button.Pressed; if (button.Pressed) x = button.Position.X; break;
            case InputEventScreenTouch touch: _grabbing = touch.Pressed && !touch.Canceled; if (_grabbing) x = touch.Position.X; break;
            case InputEventMouseMotion motion when _grabbing: x = motion.Position.X; break;
            case InputEventScreenDrag drag when _grabbing: x = drag.Position.X; break;
            default: return;
        }
        AcceptEvent();
        if (x is not { } at || Size.X <= 0) return;
        double value = MinValue + Math.Clamp(at / Size.X, 0, 1) * (MaxValue - MinValue);
        Value = Step > 0 ? MinValue + Math.Round((value - MinValue) / Step) * Step : value;
    }
}
public partial class HSlider : Slider { }
public partial class ScrollBar : Range { }

/// <summary>Places its children in its own rect (a panel's content box, no theme margins here).</summary>
public partial class Container : Control
{
    public Container() => MouseFilter = MouseFilterEnum.Pass;
    internal IEnumerable<Control> Managed() => GetChildren().OfType<Control>().Where(child => child.Visible);
    internal override Vector2 ContentMinimumSize() => Managed().Aggregate(Vector2.Zero, (size, child) => size.Max(child.GetCombinedMinimumSize()));
    internal override void Layout() { base.Layout(); Sort(); }
    internal virtual void Sort() { foreach (var child in Managed()) FitChildInRect(child, new(Vector2.Zero, Size)); }

    internal static void FitChildInRect(Control child, Rect2 rect)
    {
        Vector2 minimum = child.GetCombinedMinimumSize(), position = rect.Position, size = rect.Size;
        Fit(child.SizeFlagsHorizontal, ref position.X, ref size.X, minimum.X);
        Fit(child.SizeFlagsVertical, ref position.Y, ref size.Y, minimum.Y);
        child.SetRect(position, size);
    }

    static void Fit(SizeFlags flags, ref float position, ref float size, float minimum)
    {
        if ((flags & SizeFlags.Fill) != 0) return;
        float free = Math.Max(0, size - minimum);
        position += (flags & SizeFlags.ShrinkCenter) != 0 ? MathF.Floor(free / 2) : (flags & SizeFlags.ShrinkEnd) != 0 ? free : 0;
        size = minimum;
    }
}

public partial class PanelContainer : Container { public PanelContainer() => MouseFilter = MouseFilterEnum.Stop; }

public partial class CenterContainer : Container
{
    internal override void Sort()
    {
        foreach (var child in Managed()) { var minimum = child.GetCombinedMinimumSize(); child.SetRect(((Size - minimum) / 2).Max(Vector2.Zero).Round(), minimum); }
    }
}

/// <summary>Stacks its children along one axis, 4 px apart; extra space goes to the children that expand.</summary>
public partial class BoxContainer : Container
{
    internal bool Vertical;
    static float Along(Vector2 v, bool vertical) => vertical ? v.Y : v.X;
    static Vector2 Make(float along, float across, bool vertical) => vertical ? new(across, along) : new(along, across);

    internal override Vector2 ContentMinimumSize()
    {
        var children = Managed().Select(child => child.GetCombinedMinimumSize()).ToList();
        float along = children.Sum(size => Along(size, Vertical)) + Separation * Math.Max(0, children.Count - 1);
        return Make(along, children.Select(size => Along(size, !Vertical)).DefaultIfEmpty(0).Max(), Vertical);
    }

    internal override void Sort()
    {
        var children = Managed().ToList();
        bool Expands(Control child) => ((Vertical ? child.SizeFlagsVertical : child.SizeFlagsHorizontal) & SizeFlags.Expand) != 0;
        int expanding = children.Count(Expands);
        // Godot divides extra space by each child's stretch ratio; this stub has no ratio and
        // gives expanding children equal shares, which matches Godot only when every ratio is 1.
        float extra = Math.Max(0, Along(Size, Vertical) - Along(ContentMinimumSize(), Vertical)), offset = 0;
        foreach (var child in children)
        {
            float length = Along(child.GetCombinedMinimumSize(), Vertical) + (Expands(child) ? extra / expanding : 0);
            FitChildInRect(child, new(Make(offset, 0, Vertical), Make(length, Along(Size, !Vertical), Vertical)));
            offset += length + Separation;
        }
    }
}

public partial class VBoxContainer : BoxContainer { public VBoxContainer() => Vertical = true; }
public partial class HBoxContainer : BoxContainer { }

/// <summary>Rows of Columns cells, each column as wide as its widest child and each row as tall as its tallest.</summary>
public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;
    (float[] Widths, float[] Heights, List<Control> Children) Cells()
    {
        var children = Managed().ToList();
        int columns = Math.Max(1, Columns);
        float[] widths = new float[Math.Min(columns, children.Count)], heights = new float[(children.Count + columns - 1) / columns];
        for (int index = 0; index < children.Count; index++)
        {
            var minimum = children[index].GetCombinedMinimumSize();
            widths[index % columns] = Math.Max(widths[index % columns], minimum.X);
            heights[index / columns] = Math.Max(heights[index / columns], minimum.Y);
        }
        return (widths, heights, children);
    }
    internal override Vector2 ContentMinimumSize()
    {
        var (widths, heights, _) = Cells();
        return new(widths.Sum() + Separation * Math.Max(0, widths.Length - 1), heights.Sum() + Separation * Math.Max(0, heights.Length - 1));
    }
    internal override void Sort()
    {
        var (widths, heights, children) = Cells();
        for (int index = 0; index < children.Count; index++)
        {
            int column = index % widths.Length, row = index / widths.Length;
            var position = new Vector2(widths.Take(column).Sum() + Separation * column, heights.Take(row).Sum() + Separation * row);
            FitChildInRect(children[index], new(position, new(widths[column], heights[row])));
        }
    }
}

/// <summary>Shows its child through its own rect, offset by the scroll position (which stays within the content).</summary>
public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled, Auto, ShowAlways, ShowNever }
    public ScrollContainer() { ClipContents = true; }
    public bool FollowFocus { get; set; }
    public int ScrollVertical { get; set; }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;

    internal override Vector2 ContentMinimumSize()
    {
        var content = base.ContentMinimumSize();
        return new(HorizontalScrollMode == ScrollMode.Disabled ? content.X : 0, VerticalScrollMode == ScrollMode.Disabled ? content.Y : 0);
    }

    internal override void Sort()
    {
        foreach (var child in Managed())
        {
            var minimum = child.GetCombinedMinimumSize();
            var size = new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? Size.X : Math.Max(Size.X, minimum.X),
                VerticalScrollMode == ScrollMode.Disabled ? Size.Y : Math.Max(Size.Y, minimum.Y));
            ScrollVertical = Math.Clamp(ScrollVertical, 0, (int)Math.Max(0, size.Y - Size.Y));
            child.SetRect(new(0, -ScrollVertical), size);
        }
    }
}

public enum Key : long
{
    None = 0, Space = 32, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, E = 69, Q = 81, R = 82, Z = 90,
    Escape = 4194305, Enter = 4194309, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, F1 = 4194332, F5 = 4194336, F9 = 4194340,
}

public enum MouseButton : long { None, Left, Right, Middle }

public partial class InputEvent : Resource
{
    /// <summary>A copy with positions in the space of the given transform (the engine's xformed_by).</summary>
    internal virtual InputEvent XformedBy(Transform2D transform) => this;
}

public partial class InputEventKey : InputEvent
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
}

public partial class InputEventMouse : InputEvent
{
    public Vector2 Position { get; set; }
    internal override InputEvent XformedBy(Transform2D transform) { var copy = (InputEventMouse)MemberwiseClone(); copy.Position = transform * Position; return copy; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
    internal override InputEvent XformedBy(Transform2D transform) { var copy = (InputEventMouseMotion)base.XformedBy(transform); copy.Relative = transform.BasisXform(Relative); return copy; }
}

public partial class InputEventScreenTouch : InputEvent
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }
    public bool Canceled { get; set; }
    internal override InputEvent XformedBy(Transform2D transform) { var copy = (InputEventScreenTouch)MemberwiseClone(); copy.Position = transform * Position; return copy; }
}

public partial class InputEventScreenDrag : InputEvent
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Relative { get; set; }
    internal override InputEvent XformedBy(Transform2D transform)
    {
        var copy = (InputEventScreenDrag)MemberwiseClone();
        copy.Position = transform * Position; copy.Relative = transform.BasisXform(Relative);
        return copy;
    }
}
