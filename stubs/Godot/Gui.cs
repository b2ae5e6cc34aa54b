// Stands in for the Godot engine: 2D canvas items and the GUI controls. They hold what is set on them and draw
// nothing; _Draw still runs once in a frame after QueueRedraw. The host reads their text for `screen` and presses them.
using System;
using System.Collections.Generic;

namespace Godot;

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2 }

/// <summary>Holds the text server's enums.</summary>
public class TextServer : GodotObject
{
    public enum AutowrapMode : long { Off = 0, WordSmart = 3 }
    [Flags] public enum JustificationFlag : long { }
    public enum Direction : long { }
    public enum Orientation : long { }
}

/// <summary>Anything in 2D; its Draw* calls draw nothing, but the strings of its last _Draw are kept for `screen`.</summary>
public class CanvasItem : Node
{
    internal bool RedrawQueued;
    /// <summary>The strings the last _Draw wrote (an outline and its fill once).</summary>
    internal readonly List<string> Drawn = new();
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;
    public Material Material { get; set; } = null!;

    public virtual void _Draw() { }
    public void QueueRedraw()
    {
        if (RedrawQueued || !IsInsideTree()) return;
        RedrawQueued = true;
        GetTree().QueueRedraw(this);
    }
    internal override void OnTreeEnter() => QueueRedraw();

    /// <summary>Visible itself and through every CanvasItem ancestor.</summary>
    internal bool IsShown()
    {
        for (Node? n = this; n is CanvasItem c; n = n.GetParent()) if (!c.Visible) return false;
        return true;
    }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null!, Texture2D texture = null!) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        Color? modulate = null, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3,
        TextServer.Direction direction = 0, TextServer.Orientation orientation = 0) => Write(text);
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3,
        TextServer.Direction direction = 0, TextServer.Orientation orientation = 0) => Write(text);
    private void Write(string text) { if (Drawn.Count == 0 || Drawn[^1] != text) Drawn.Add(text); }
}

/// <summary>A 2D layer above the 3D view.</summary>
public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

/// <summary>A GUI element. No layout runs: Position and Size are what the game sets (a full-rect preset fills the parent).</summary>
public class Control : CanvasItem
{
    public enum FocusModeEnum : long { None = 0, All = 2 }
    public enum GrowDirection : long { Begin = 0, End = 1 }
    public enum LayoutPreset : long { TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterTop = 5, CenterRight = 6, CenterBottom = 7, Center = 8, FullRect = 15 }
    public enum LayoutPresetMode : long { Minsize = 0 }
    public enum MouseFilterEnum : long { Stop = 0, Ignore = 2 }
    [Flags] public enum SizeFlags : long { Fill = 1, ExpandFill = 3, ShrinkCenter = 4 }

    private readonly Dictionary<string, object> _overrides = new();
    public event Action? FocusExited;
#pragma warning disable CS0067 // there is no pointer to enter anything
    public event Action? MouseEntered;
#pragma warning restore CS0067
    public Vector2 CustomMinimumSize { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public FocusModeEnum FocusMode { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public MouseFilterEnum MouseFilter { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public Theme Theme { get; set; } = null!;
    public string TooltipText { get; set; } = "";

    public void AddThemeColorOverride(StringName name, Color color) => _overrides["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _overrides["constant/" + name] = constant;
    public void AddThemeFontOverride(StringName name, Font font) => _overrides["font/" + name] = font;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides["font_size/" + name] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _overrides["stylebox/" + name] = stylebox;

    /// <summary>
    /// Does nothing: Godot sets the anchors for the preset, but here no anchors exist and Position
    /// and Size stay as they are.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) { }
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        // Only FullRect moves anything; Godot sets anchors and offsets for every preset, whereas
        // here any other preset leaves Position and Size untouched, so a centred control keeps the
        // Position the game gives it.
        if (preset != LayoutPreset.FullRect) return;
        Position = Vector2.Zero;
        Size = GetParent() is Control c ? c.Size : Viewport.WindowSize;
    }

    /// <summary>Takes the keyboard focus; the control that had it hears FocusExited.</summary>
    public void GrabFocus()
    {
        var vp = GetViewport();
        // FocusMode is not consulted, so a control set to None still takes focus here, whereas
        // Godot warns and refuses; no focus-entered event is raised either.
        if (vp == null || vp.Focus == this) return;
        var old = vp.Focus;
        vp.Focus = this;
        if (old?.FocusExited != null) SceneTree.Safe(old.FocusExited);
    }

    internal override void OnTreeExit()
    {
        var vp = GetViewport();
        if (vp?.Focus != this) return;
        vp.Focus = null;
        if (FocusExited != null) SceneTree.Safe(FocusExited);
    }
}

public class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

/// <summary>A pressable control; the host's `click` presses it.</summary>
public class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);
    private bool _pressed;
    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    /// <summary>The toggle state; changing it fires Toggled.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            if (Toggled != null) SceneTree.Safe(() => Toggled?.Invoke(value));
        }
    }

    /// <summary>A click: takes focus, flips a toggle, fires Pressed.</summary>
    internal void Click()
    {
        // Disabled is not checked here, while in Godot a disabled button ignores clicks and emits
        // neither pressed nor toggled.
        if (FocusMode != FocusModeEnum.None) GrabFocus();
        ButtonPressed = !_pressed;
        if (Pressed != null) SceneTree.Safe(Pressed);
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
    public Button() => FocusMode = FocusModeEnum.All;
}

public class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

/// <summary>A one-line text field; the host's `fill` types into it and submits.</summary>
public class LineEdit : Control
{
    public delegate void TextSubmittedEventHandler(string newText);
    public event TextSubmittedEventHandler? TextSubmitted;
    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public LineEdit() => FocusMode = FocusModeEnum.All;

    internal void Submit(string text)
    {
        GrabFocus();
        Text = MaxLength > 0 && text.Length > MaxLength ? text[..MaxLength] : text;
        if (TextSubmitted != null) SceneTree.Safe(() => TextSubmitted?.Invoke(Text));
    }
}

/// <summary>A value between MinValue and MaxValue, snapped to Step; a change fires ValueChanged.</summary>
public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);
    private double _value;
    public event ValueChangedEventHandler? ValueChanged;
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;
    public double Value
    {
        get => _value;
        set
        {
            double v = Step > 0 ? Math.Round((value - MinValue) / Step) * Step + MinValue : value;
            v = Math.Max(MinValue, Math.Min(MaxValue, v));
            if (v == _value) return;
            _value = v;
            if (ValueChanged != null) SceneTree.Safe(() => ValueChanged?.Invoke(v));
        }
    }
}

public class HSlider : Range { }
public class HSeparator : Control { }
public class PanelContainer : Control { }
public class HFlowContainer : Control { }

public class BoxContainer : Control
{
    public enum AlignmentMode : long { Center = 1, End = 2 }
    public AlignmentMode Alignment { get; set; }
}
public class HBoxContainer : BoxContainer { }
public class VBoxContainer : BoxContainer { }

public class ScrollContainer : Control
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1 }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
}

/// <summary>Shows one child at a time; the tab titles are the children's names.</summary>
public class TabContainer : Control
{
    private int _current;
    public int CurrentTab
    {
        get => _current;
        set
        {
            _current = value;
            int i = 0;
            foreach (var c in Children) if (c is Control ctl) ctl.Visible = i++ == value;
        }
    }
    internal override void OnChildAdded(Node child) { if (child is Control c) c.Visible = GetChildCount() - 1 == _current; }
}

/// <summary>A font; text is measured by an estimate from its length and size.</summary>
public class Font : Resource
{
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = 0, TextServer.Orientation orientation = 0) =>
        new(text.Length * fontSize * 0.55f, fontSize * 1.2f);
}

public class FontFile : Font { }

/// <summary>Theme entries, held by name and type.</summary>
public class Theme : Resource
{
    private readonly Dictionary<string, object> _items = new();
    public Font DefaultFont { get; set; } = null!;
    public int DefaultFontSize { get; set; } = -1;
    public void SetColor(StringName name, StringName themeType, Color color) => _items[$"color/{themeType}/{name}"] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => _items[$"constant/{themeType}/{name}"] = constant;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _items[$"stylebox/{themeType}/{name}"] = texture;
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public class StyleBoxEmpty : StyleBox { }

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public bool DrawCenter { get; set; } = true;
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public Vector2 ShadowOffset { get; set; }
    public int ShadowSize { get; set; }
}
