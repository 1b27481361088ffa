// Stand-in members that the game's native UI calls: themes and overrides are kept, nothing is drawn.
using System;
using System.Linq;
using System.Collections.Generic;
namespace Godot;

public partial class Theme : Resource
{
    readonly Dictionary<(string, string), Color> _colors = new();
    public void SetColor(StringName name, StringName themeType, Color color) => _colors[(name, themeType)] = color;
    /// <summary>
    /// A name and type pair that was never set gives opaque white in this stub, whereas Godot's
    /// Theme returns the default Color, which is opaque black.
    /// </summary>
    public Color GetColor(StringName name, StringName themeType) => _colors.TryGetValue((name, themeType), out var color) ? color : new Color(1, 1, 1);
}

public partial class Control
{
    readonly Dictionary<string, object> _themeOverrides = new();
    public Theme Theme { get; set; }
    public string TooltipText { get; set; } = "";
    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;
    public void AddThemeFontOverride(StringName name, Font font) => _themeOverrides["font/" + name] = font;
    public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
    public void RemoveThemeStyleboxOverride(StringName name) => _themeOverrides.Remove("stylebox/" + name);
}

public partial class CanvasItem
{
    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? default;
}

public partial class TextServer
{
    public enum AutowrapMode : long { Off, Arbitrary, Word, WordSmart }
}

public partial class Label
{
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public partial class TextureRect
{
    public enum ExpandModeEnum : long { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum : long { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public partial class Range
{
    public delegate void ValueChangedEventHandler(double value);
    double _value;
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;
    /// <summary>Set values are clamped to the range; a change raises ValueChanged.</summary>
    public double Value
    {
        get => _value;
        // Step is ignored here, whereas Godot's Range also rounds a set value to the nearest
        // multiple of Step counted from MinValue.
        set { double clamped = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue)); if (clamped == _value) return; _value = clamped; ValueChanged?.Invoke(clamped); }
    }
    public event ValueChangedEventHandler ValueChanged;
}

public partial class LineEdit
{
    public delegate void TextChangedEventHandler(string newText);
    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public event TextChangedEventHandler TextChanged;
    /// <summary>Typing: replaces the text and raises TextChanged, as the engine does for user edits.</summary>
    public void InsertTextAtCaret(string text) { Text += text; TextChanged?.Invoke(Text); }
}

public partial class TextEdit
{
    public string Text { get; set; } = "";
    public event Action TextChanged;
    public void InsertTextAtCaret(string text) { Text += text; TextChanged?.Invoke(); }
}

public partial class SubViewport
{
    public bool TransparentBg { get; set; }
}

public partial class HSeparator : Control { }

public static partial class DisplayServer
{
    static string _clipboard = "";
    /// <summary>
    /// The clipboard is a process-wide string here, whereas Godot reads and writes the operating
    /// system's clipboard.
    /// </summary>
    public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
    public static string ClipboardGet() => _clipboard;
}

public partial class Control
{
    public NodePath FocusNeighborBottom { get; set; } = "";
    public NodePath FocusNeighborTop { get; set; } = "";
}

public partial class ScrollContainer
{
    readonly ScrollBar _hBar = new(), _vBar = new();
    /// <summary>The bars' ranges follow the content: MaxValue is the content's extent, as in the engine.</summary>
    public ScrollBar GetHScrollBar() { _hBar.MaxValue = Managed().Select(child => child.Size.X).DefaultIfEmpty(Size.X).Max(); return _hBar; }
    public ScrollBar GetVScrollBar() { _vBar.MaxValue = Managed().Select(child => child.Size.Y).DefaultIfEmpty(Size.Y).Max(); return _vBar; }
}

public partial class GodotObject
{
    static ulong _nextInstanceId;
    ulong _instanceId;
    /// <summary>
    /// Ids come from a counter on the first call, starting at 1, whereas Godot gives each object
    /// its id when the object is created.
    /// </summary>
    public ulong GetInstanceId() => _instanceId == 0 ? _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId) : _instanceId;
}

public partial class Font
{
    /// <summary>Text size with the stand-in's metrics (no glyphs): the same estimate the controls use.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16)
    {
        float measured = (text ?? "").Sum(c => c >= 0x2e80 ? fontSize : fontSize * .56f);
        return new Vector2(width > 0 ? Math.Min(width, measured) : measured, fontSize * 1.4f);
    }
}
