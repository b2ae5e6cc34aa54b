/*
 * Supplies the game's comic-book look: fixed ink and paper colors, fonts loaded on first use, a
 * Godot Theme built from flat styleboxes, and factory helpers that return labels, buttons and
 * panels already styled. BuildTheme and Panel both get their boxes from PaperBox, so a change to
 * its borders, padding or corners reaches themed controls and panels alike. Every font size is
 * multiplied by TextScale, which is read from Main.Settings when the control is built, so existing
 * controls keep their old size until they are rebuilt. Button plays click and hover sounds through
 * Sfx around the caller's action.
 */
using System;
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Audio;

namespace Ixvolor.Game.Ui;

/// <summary>
/// Comic-book UI: black ink, flat shapes, chunky outlines.
/// </summary>
public static class Kit
{
    public static readonly Color Paper = new(0.93f, 0.91f, 0.86f);       // aged "screenprint" paper
    public static readonly Color PaperDark = new(0.78f, 0.76f, 0.71f);
    public static readonly Color Ink = new(0.07f, 0.07f, 0.07f);
    public static readonly Color InkSoft = new(0.25f, 0.25f, 0.25f);
    // rarity = ink weight: the rarer the card, the heavier and darker its rule.
    public static Color RarityColor(Rarity r) => r switch
    {
        Rarity.Rare => new Color(0.55f, 0.55f, 0.55f),
        Rarity.Epic => new Color(0.3f, 0.3f, 0.3f),
        Rarity.Heroic => new Color(0.08f, 0.08f, 0.08f),
        _ => new Color(0.85f, 0.85f, 0.85f),
    };
    public static readonly Color Shade = new(0, 0, 0, 0.55f);

    /// <summary>
    /// Danger and Help read the settings on every access instead of caching, so they follow changes
    /// made at runtime.
    /// </summary>
    public static Color Danger => Main.Settings.Danger;
    public static Color Help => Main.Settings.Help;

    // Fonts in res://assets/fonts.
    static FontFile _display, _body, _spooky, _sign, _hand;
    /// <summary>
    /// Each font loads on its first access and is cached in its field; while the field is still
    /// null, the next access loads it again.
    /// </summary>
    public static FontFile Display => _display ??= Load("Limelight-Regular.ttf");
    public static FontFile Body => _body ??= Load("Fredoka.ttf");
    public static FontFile Spooky => _spooky ??= Load("MysteryQuest-Regular.ttf");
    public static FontFile Sign => _sign ??= Load("Rye-Regular.ttf");
    public static FontFile Hand => _hand ??= Load("Griffy-Regular.ttf");
    static FontFile Load(string file) => GD.Load<FontFile>("res://assets/fonts/" + file);
    public static float TextScale => Main.Settings.TextScale;

    public static Theme BuildTheme()
    {
        // The default size is truncated after scaling: with a TextScale of 1.25, 18 becomes 22.5
        // and then 22.
        var t = new Theme { DefaultFont = Body, DefaultFontSize = (int)(18 * TextScale) };
        // One stylebox instance serves both PanelContainer and Panel, so changing it at runtime
        // changes both.
        var panel = PaperBox(pad: 14);
        t.SetStylebox("panel", "PanelContainer", panel);
        t.SetStylebox("panel", "Panel", panel);
        // PaperBox sets the top and bottom margins to 0.7 of pad, so pad 8 gives margins of 8 on
        // the sides and 5.6 above and below.
        var btn = PaperBox(Paper, pad: 8);
        var hover = PaperBox(new Color(1, 1, 1), pad: 8);
        var press = PaperBox(PaperDark, pad: 8);
        // The disabled box has a thinner border of 2, so disabled buttons look lighter than active
        // ones.
        var disabled = PaperBox(new Color(0.7f, 0.7f, 0.7f), 2, 8);
        // The four control classes share the same normal, hover, pressed and disabled boxes, while
        // each class gets its own focus box.
        foreach (var cls in new[] { "Button", "OptionButton", "CheckBox", "CheckButton" })
        {
            t.SetStylebox("normal", cls, btn);
            t.SetStylebox("hover", cls, hover);
            t.SetStylebox("pressed", cls, press);
            t.SetStylebox("disabled", cls, disabled);
            t.SetStylebox("focus", cls, FocusBox());
            t.SetColor("font_color", cls, Ink);
            t.SetColor("font_hover_color", cls, Ink);
            t.SetColor("font_pressed_color", cls, Ink);
            t.SetColor("font_focus_color", cls, Ink);
            t.SetColor("font_disabled_color", cls, InkSoft);
        }
        t.SetColor("font_color", "Label", Ink);
        t.SetColor("font_color", "RichTextLabel", Ink);
        t.SetColor("default_color", "RichTextLabel", Ink);
        t.SetStylebox("normal", "LineEdit", PaperBox(new Color(1, 1, 1), 2, 6));
        t.SetColor("font_color", "LineEdit", Ink);
        // Slider: soft-ink track, ink grabber.
        t.SetStylebox("slider", "HSlider", new StyleBoxFlat { BgColor = InkSoft, ContentMarginTop = 3, ContentMarginBottom = 3,
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
        // The grabber area and its highlight are the same solid ink bar, so hovering a slider does
        // not change how it looks.
        t.SetStylebox("grabber_area", "HSlider", new StyleBoxFlat { BgColor = Ink, ContentMarginTop = 3, ContentMarginBottom = 3 });
        t.SetStylebox("grabber_area_highlight", "HSlider", new StyleBoxFlat { BgColor = Ink, ContentMarginTop = 3, ContentMarginBottom = 3 });
        t.SetConstant("separation", "VBoxContainer", 8);
        t.SetConstant("separation", "HBoxContainer", 8);
        t.SetStylebox("panel", "TabContainer", PaperBox(new Color(0.97f, 0.96f, 0.92f), 2, 10, 4));
        t.SetStylebox("tab_selected", "TabContainer", PaperBox(new Color(0.97f, 0.96f, 0.92f), 2, 8, 4));
        t.SetStylebox("tab_unselected", "TabContainer", PaperBox(PaperDark, 2, 8, 4));
        t.SetStylebox("tab_hovered", "TabContainer", PaperBox(new Color(1, 1, 1), 2, 8, 4));
        t.SetColor("font_selected_color", "TabContainer", Ink);
        t.SetColor("font_unselected_color", "TabContainer", InkSoft);
        t.SetColor("font_hovered_color", "TabContainer", Ink);
        t.SetColor("font_color", "CheckBox", Ink);
        // An empty stylebox keeps ScrollContainer from drawing a frame around content that is
        // already inside a paper panel.
        t.SetStylebox("panel", "ScrollContainer", new StyleBoxEmpty());
        var tip = PaperBox(new Color(1, 1, 1), 2, 6, 6);
        t.SetStylebox("panel", "TooltipPanel", tip);
        t.SetColor("font_color", "TooltipLabel", Ink);
        return t;
    }

    // Bold flat ink rule over a flat paper interior.
    public static StyleBoxFlat PaperBox(Color? bg = null, int border = 3, int pad = 14, int radius = 6)
        => new()
        {
            BgColor = bg ?? Paper,
            BorderColor = Ink,
            BorderWidthLeft = border, BorderWidthTop = border, BorderWidthRight = border, BorderWidthBottom = border + 1, // heavier bottom edge reads as a comic rule
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
            ContentMarginLeft = pad, ContentMarginRight = pad, ContentMarginTop = pad * 0.7f, ContentMarginBottom = pad * 0.7f,
            ShadowColor = new Color(0, 0, 0, 0.35f), ShadowSize = 0, ShadowOffset = new Vector2(4, 4),
        };

    /// <summary>
    /// Draws only an ink ring, because DrawCenter is off, and the 4-pixel expand margins place it
    /// just outside the control, so the styled box underneath stays visible.
    /// </summary>
    public static StyleBoxFlat FocusBox() => new()
    {
        DrawCenter = false, BorderColor = Ink,
        BorderWidthLeft = 3, BorderWidthTop = 3, BorderWidthRight = 3, BorderWidthBottom = 3,
        CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8, CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
        ExpandMarginLeft = 4, ExpandMarginRight = 4, ExpandMarginTop = 4, ExpandMarginBottom = 4,
    };

    /// <summary>
    /// Autowrap is off, so the text decides the label's width; Wrapped turns wrapping on afterward.
    /// </summary>
    public static Label Label(string text, int size = 18, FontFile font = null, Color? color = null,
        HorizontalAlignment align = HorizontalAlignment.Left)
    {
        var l = new Label { Text = text, HorizontalAlignment = align, AutowrapMode = TextServer.AutowrapMode.Off };
        l.AddThemeFontOverride("font", font ?? Body);
        l.AddThemeFontSizeOverride("font_size", (int)(size * TextScale));
        l.AddThemeColorOverride("font_color", color ?? Ink);
        return l;
    }

    /// <summary>
    /// Word wrapping needs a width to break at, so the minimum width is fixed and the label grows
    /// downward; this width is not scaled by TextScale.
    /// </summary>
    public static Label Wrapped(string text, int size = 16, float width = 300, FontFile font = null, Color? color = null)
    {
        var l = Label(text, size, font, color);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(width, 0);
        return l;
    }

    /// <summary>Readable heading with a dark ink outline.</summary>
    public static Label Outlined(string text, int size = 20, FontFile font = null, Color? color = null, int outline = 6)
    {
        // The fill defaults to near-white so the ink outline stands out against dark backdrops.
        var l = Label(text, size, font, color ?? new Color(0.97f, 0.97f, 0.97f));
        l.AddThemeColorOverride("font_outline_color", Ink);
        l.AddThemeConstantOverride("outline_size", outline);
        return l;
    }

    public static Button Button(string text, Action onPress, int size = 20, FontFile font = null)
    {
        // FocusMode All lets the button take focus from both clicks and the keyboard, and the
        // theme's focus box then draws its ring.
        var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.All };
        b.AddThemeFontOverride("font", font ?? Body);
        b.AddThemeFontSizeOverride("font_size", (int)(size * TextScale));
        b.Pressed += () =>
        {
            // The click sound plays before onPress runs.
            Sfx.Play("ui_click", 0, 1, 0.05f, 30);
            onPress();
        };
        // Only mouse entry plays the hover sound; moving focus with the keyboard plays nothing.
        b.MouseEntered += () => Sfx.Play("ui_hover", -10, 1, 0.05f, 60);
        return b;
    }

    public static PanelContainer Panel(Control content, Color? bg = null, int pad = 14)
    {
        var p = new PanelContainer();
        // Each panel gets its own PaperBox as an override rather than the shared theme box, so bg
        // and pad apply per panel; a null bg falls back to Paper.
        p.AddThemeStyleboxOverride("panel", PaperBox(bg, pad: pad));
        p.AddChild(content);
        return p;
    }

    /// <summary>
    /// A borderless, rounded dark backing whose opacity comes from alpha, 0.82 by default.
    /// </summary>
    public static StyleBoxFlat Plate(float alpha = 0.82f) => new()
    {
        BgColor = new Color(0.05f, 0.05f, 0.05f, alpha),
        CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
        ContentMarginLeft = 14, ContentMarginRight = 14, ContentMarginTop = 6, ContentMarginBottom = 6,
    };
}
