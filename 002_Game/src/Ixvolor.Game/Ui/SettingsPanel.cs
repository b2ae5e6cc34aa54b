/*
 * Builds a full-screen settings overlay and a compact master volume row, both driven by the shared
 * Main.Settings object. Each slider and checkbox writes through a setter delegate and then calls
 * Main.I.ApplySettings, so changes take effect while the player watches. The panel saves settings
 * only when Done is pressed, and it frees itself at the same time. The quick volume row saves on
 * every change. Controls read their current values only once, when they are built.
 */
using System;
using Godot;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;

namespace Ixvolor.Game.Ui;

/// <summary>Settings screen for screen effects, colours, controls, text, sound and assists.</summary>
public partial class SettingsPanel : Control
{
    public override void _Ready()
    {
        // Always lets the panel keep handling input and updates while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Kit.BuildTheme();
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.6f) };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var box = new VBoxContainer();
        var frame = Kit.Panel(box);
        // The offset of -430, -340 is half of the 860 by 680 minimum size, so the frame sits
        // centred on the anchor point.
        frame.SetAnchorsPreset(LayoutPreset.Center);
        frame.Position = new Vector2(-430, -340);
        frame.CustomMinimumSize = new Vector2(860, 680);
        AddChild(frame);
        box.AddChild(Kit.Label("Settings", 32, Kit.Display, Kit.Ink, HorizontalAlignment.Center));

        var tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        box.AddChild(tabs);
        // Every lambda below captures this same settings object, so all controls write into one
        // shared instance.
        var S = Main.Settings;

        var video = Tab(tabs, "Screen");
        video.AddChild(Kit.Label("Screen effects intensity (each on its own slider):", 16));
        Slider(video, "Film grain", () => S.Grain, v => S.Grain = v);
        Slider(video, "Flicker (always under a 6% swing)", () => S.Flicker, v => S.Flicker = v);
        Slider(video, "Gate weave", () => S.Weave, v => S.Weave = v);
        Slider(video, "Scratches", () => S.Scratches, v => S.Scratches = v);
        Slider(video, "Dust and hairs", () => S.Dust, v => S.Dust = v);
        Slider(video, "Vignette", () => S.Vignette, v => S.Vignette = v);
        Slider(video, "Rounded film gate", () => S.GateRound, v => S.GateRound = v);
        Slider(video, "Film contrast", () => S.Contrast, v => S.Contrast = v);
        Slider(video, "Sepia", () => S.Sepia, v => S.Sepia = v);
        Slider(video, "Screen shake", () => S.ScreenShake, v => S.ScreenShake = v);
        Slider(video, "Head bob", () => S.HeadBob, v => S.HeadBob = v);
        // Sliders only read their values when they are built, so after CleanPrint changes many
        // fields at once, the panel reapplies the settings and calls OpenSettings.
        video.AddChild(Kit.Button("Clean Print (all film effects off)", () =>
        {
            S.CleanPrint(); Main.I.ApplySettings(); Main.I.OpenSettings();
        }, 16));

        var colours = Tab(tabs, "Colour");
        colours.AddChild(Kit.Wrapped(
            "The world is black and white. One colour means danger (the Smudge), one means help (heals, pickups, revives). Pick a pair that reads well for your eyes; every colour cue also has a shape.", 15, 780));
        // Each palette is a name with a danger colour and a help colour. The pair that
        // approximately equals the current colours gets a "> " prefix as a marker.
        foreach (var (name, danger, help) in Settings.Palettes)
        {
            var row = new HBoxContainer();
            row.AddChild(new ColorRect { Color = danger, CustomMinimumSize = new Vector2(40, 28) });
            row.AddChild(new ColorRect { Color = help, CustomMinimumSize = new Vector2(40, 28) });
            // IsEqualApprox tolerates small float differences, so a stored colour still matches
            // its palette entry.
            row.AddChild(Kit.Button((S.Danger.IsEqualApprox(danger) && S.Help.IsEqualApprox(help) ? "> " : "") + name, () =>
            {
                S.Danger = danger; S.Help = help; Main.I.ApplySettings(); Main.I.OpenSettings();
            }, 16));
            colours.AddChild(row);
        }

        var controls = Tab(tabs, "Controls");
        // The slider's 0..1 range maps linearly onto 70..120, and the getter inverts that mapping.
        // For example, 0.5 becomes 70 + 25 = 95.
        Slider(controls, "Field of view", () => (S.Fov - 70f) / 50f, v => S.Fov = 70f + v * 50f,
            () => $"{Mathf.RoundToInt(S.Fov)}");
        // The range is 0..3 with a floor of 0.05. A slider pushed to 0 stores 0.05, which shows as
        // "0.05" and reopens at about 0.017.
        Slider(controls, "Mouse sensitivity", () => S.MouseSens / 3f, v => S.MouseSens = Mathf.Max(0.05f, v * 3f),
            () => S.MouseSens.ToString("0.00"));
        Slider(controls, "Stick sensitivity", () => S.PadSens / 3f, v => S.PadSens = Mathf.Max(0.05f, v * 3f),
            () => S.PadSens.ToString("0.00"));
        Check(controls, "Invert look up/down", () => S.InvertY, v => S.InvertY = v);
        Check(controls, "Aim assist (gamepad)", () => S.AimAssist, v => S.AimAssist = v);
        controls.AddChild(Kit.Wrapped("Keys: WASD move · Space jump (hold to glide as Pip) · Shift Skedaddle · Ctrl/C crouch (ground-pound, slide) · LMB fire · RMB alt · V Bonk · Q Knack · E interact/knock · R reload · Tab pocket · 1/2/3 pick · F let the Wood decide · hold Alt for numbers · X reroll · Z ping · Esc menu",
            14, 780, Kit.Body, Kit.InkSoft));

        var textAndSound = Tab(tabs, "Text & Sound");
        // The range maps to 0.8..1.6, so a slider at 0.5 gives a scale of 1.2.
        Slider(textAndSound, "Text size (takes effect on new screens)", () => (S.TextScale - 0.8f) / 0.8f,
            v => S.TextScale = 0.8f + v * 0.8f, () => S.TextScale.ToString("0.0"));
        Check(textAndSound, "Subtitles", () => S.Subtitles, v => S.Subtitles = v);
        Check(textAndSound, "Damage numbers", () => S.DamageNumbers, v => S.DamageNumbers = v);
        Slider(textAndSound, "Master volume", () => S.Master, v => S.Master = v);
        Slider(textAndSound, "Music", () => S.Music, v => S.Music = v);
        Slider(textAndSound, "Effects", () => S.Effects, v => S.Effects = v);
        Slider(textAndSound, "Voices", () => S.Voices, v => S.Voices = v);
        Slider(textAndSound, "Vintage crackle", () => S.Vintage, v => S.Vintage = v);

        var comfort = Tab(tabs, "Assists");
        Check(comfort, "Gentle Reel: take less damage, a little less each time you pop",
            () => S.GentleReel, v => S.GentleReel = v);
        comfort.AddChild(Kit.Wrapped(
            "Gentle Reel starts at 20% damage resistance and adds 2% every time you pop, up to 80%.",
            14, 780, Kit.Body, Kit.InkSoft));
        comfort.AddChild(new HSeparator());
        comfort.AddChild(Kit.Label("Playtesting", 20, Kit.Display));
        Check(comfort, "Show playtest numbers on the end card (also saved to playtest.jsonl)",
            () => S.PlaytestNumbers, v => S.PlaytestNumbers = v);
        comfort.AddChild(Kit.Wrapped(
            "For trying everything quickly: grants Seeds, Scrap and Glimmer and unlocks every weapon, variety, shrine, dish and cosmetic. It only changes this save.", 14, 780, null, null));
        // Adds currencies and unlock keys to the profile, then saves the profile. Varieties,
        // dishes and cosmetics use the prefixes "variety:", "dish:" and "cos:", while renovations
        // use their bare Id.
        comfort.AddChild(Kit.Button("Unlock everything (playtest)", () =>
        {
            var p = Main.Profile;
            p.Glimmer += 1000; p.Scrap += 1000; p.Seeds += 20;
            foreach (var w in Weapons.All)
            {
                p.Unlocks.Add(Profile.WeaponKey(w.Id));
                foreach (var v in w.Varieties) p.Unlocks.Add("variety:" + v.Id);
            }
            // Every renovation is unlocked except the one whose Id is "smog_gauge".
            foreach (var r in Home.Renovations) if (r.Id != "smog_gauge") p.Unlocks.Add(r.Id);
            foreach (var d in Home.Dishes) p.Unlocks.Add("dish:" + d.Id);
            foreach (var c in Home.Cosmetics) p.Unlocks.Add("cos:" + c.Id);
            Main.SaveProfile();
            // The toast is shown only when a HUD exists. Without one, the unlock still happens and
            // is saved.
            Main.I.Hud?.Toast("Everything unlocked for this save.");
        }, 16));

        // This is the only place the panel saves settings. Changes made on the panel apply live
        // but are written out only here.
        var done = Kit.Button("Done", () => { S.Save(); Main.I.ApplySettings(); QueueFree(); }, 20);
        done.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        box.AddChild(done);
    }

    /// <summary>
    /// The ScrollContainer's Name becomes the tab title in the TabContainer. Horizontal scrolling
    /// is disabled, so the column fits the tab's width and wrapped text is not pushed sideways.
    /// </summary>
    private static VBoxContainer Tab(TabContainer tabs, string name)
    {
        var scroll = new ScrollContainer { Name = name, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(col);
        tabs.AddChild(scroll);
        return col;
    }

    /// <summary>
    /// The HSlider always runs from 0 to 1 in steps of 0.01. The get and set delegates convert
    /// between that range and the setting's own units. Without a show delegate, the reading is the
    /// slider value as a percentage.
    /// </summary>
    private static void Slider(VBoxContainer parent, string label, Func<float> get,
        Action<float> set, Func<string>? show = null)
    {
        var row = new HBoxContainer();
        var name = Kit.Label(label, 15);
        name.CustomMinimumSize = new Vector2(330, 0);
        row.AddChild(name);
        // The initial value is clamped to 0..1, so a stored setting outside the mapped range puts
        // the knob at the nearest end.
        var slider = new HSlider
        {
            MinValue = 0, MaxValue = 1, Step = 0.01, Value = Mathf.Clamp(get(), 0f, 1f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(300, 24),
        };
        // This uses get() unclamped, so the first reading can differ from the knob position until
        // the slider moves.
        var reading = Kit.Label(show?.Invoke() ?? $"{Mathf.RoundToInt(get() * 100)}%", 15);
        reading.CustomMinimumSize = new Vector2(60, 0);
        // On each change the handler stores the value, refreshes the reading and reapplies the
        // settings, but does not save.
        slider.ValueChanged += v =>
        {
            set((float)v);
            reading.Text = show?.Invoke() ?? $"{Mathf.RoundToInt((float)v * 100)}%";
            Main.I.ApplySettings();
        };
        row.AddChild(slider);
        row.AddChild(reading);
        parent.AddChild(row);
    }

    /// <summary>
    /// The font size is fixed from Kit.TextScale when the box is built, so a text size change shows
    /// only on newly built screens.
    /// </summary>
    private static void Check(VBoxContainer parent, string label, Func<bool> get, Action<bool> set)
    {
        var box = new CheckBox { Text = label, ButtonPressed = get() };
        box.AddThemeFontSizeOverride("font_size", (int)(15 * Kit.TextScale));
        box.Toggled += v => { set(v); Main.I.ApplySettings(); };
        parent.AddChild(box);
    }
}

/// <summary>A quick master volume slider for a pause screen.</summary>
public static class QuickVolume
{
    /// <summary>
    /// onPaper selects a plain label or an outlined one for both the title and the reading. The
    /// slider maps directly onto the master volume in 0..1.
    /// </summary>
    public static HBoxContainer Make(bool onPaper)
    {
        var S = Main.Settings;
        var row = new HBoxContainer();
        row.Alignment = BoxContainer.AlignmentMode.Center;
        row.AddChild(onPaper ? Kit.Label("Volume", 16) : Kit.Outlined("Volume", 16));
        var slider = new HSlider
        {
            MinValue = 0, MaxValue = 1, Step = 0.01, Value = S.Master,
            CustomMinimumSize = new Vector2(180, 24), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        var reading = onPaper ? Kit.Label(Pct(S.Master), 16) : Kit.Outlined(Pct(S.Master), 16);
        reading.CustomMinimumSize = new Vector2(48, 0);
        // Unlike the settings panel, each change saves immediately, so the pause-screen volume
        // persists without a Done step.
        slider.ValueChanged += v =>
        {
            S.Master = (float)v;
            reading.Text = Pct(S.Master);
            Main.I.ApplySettings();
            S.Save();
        };
        row.AddChild(slider);
        row.AddChild(reading);
        return row;
    }

    /// <summary>
    /// Rounds a 0..1 value to a whole percentage. For example, 0.456 becomes 45.6 and then "46%".
    /// </summary>
    private static string Pct(float v) => $"{Mathf.RoundToInt(v * 100)}%";
}
