using Godot;
using System.Reflection;

namespace Ixvolor.Game.Ui;

/// <summary>Settings persisted to <c>user://settings.cfg</c>. A plain class
/// so fields reflect straight into and out of a <c>ConfigFile</c>.</summary>
public sealed class Settings
{
    private const string Path = "user://settings.cfg";

    /// <summary>The film-look settings, 0&#x2013;1. <see cref="CleanPrint"/>
    /// zeroes grain, flicker, weave, scratches, dust and the gate rounding,
    /// and drops the vignette to its floor.</summary>
    public float Grain = 0.5f, Flicker = 0.4f, Weave = 0.5f;
    public float Scratches = 0.45f, Dust = 0.5f;
    public float Vignette = 0.55f,
                 GateRound = 0.6f,
                 Contrast = 0.35f;
    public float Sepia;
    public void CleanPrint() { Grain = Flicker = Weave = Scratches = Dust = 0; Vignette = 0.15f; GateRound = 0; }
    /// <summary>Pushes the two ribbon colours to the shader's globals.</summary>
    public void ApplyGlobals()
    {
        RenderingServer.GlobalShaderParameterSet("hw_danger", Danger);
        RenderingServer.GlobalShaderParameterSet("hw_help", Help);
    }
    public float ScreenShake = 1f, HeadBob = 1f;
    /// <summary>The two ribbon colours — the threat and the help.
    /// Chartreuse and dew is the default.</summary>
    public Color Danger = new(0.76f, 0.95f, 0.12f), Help = new(0.30f, 0.72f, 1f);
    /// <summary>(name, threat, help) pairs to choose from.</summary>
    public static readonly (string Name, Color Threat, Color Help)[] Palettes =
    {
        ("Chartreuse & Dew", new Color(0.76f, 0.95f, 0.12f), new Color(0.30f, 0.72f, 1f)),
        ("Ember & Dew", new Color(1f, 0.42f, 0.10f), new Color(0.30f, 0.72f, 1f)),
        ("Magenta & Teal", new Color(0.95f, 0.20f, 0.75f), new Color(0.20f, 0.90f, 0.75f)),
        ("Gold & Violet", new Color(1f, 0.78f, 0.10f), new Color(0.60f, 0.45f, 1f)),
    };
    public float Fov = 90;
    public float MouseSens = 1, PadSens = 1;
    public float TextScale = 1;
    public bool AimAssist = true, InvertY, ToggleAim;
    public float Master = 0.4f, Music = 0.74f, Effects = 0.9f, Voices = 0.9f;
    public float Vintage = 0.6f;
    public bool GentleReel;
    public bool Subtitles = true, DamageNumbers = true, PlaytestNumbers = true;
    public string PlayerName = "";
    public string LastJoinAddress = "127.0.0.1";

    public static Settings Load()
    {
        Settings s = new();
        var f = new ConfigFile();
        // A missing or unreadable file yields all defaults.
        if (f.Load(Path) != Error.Ok) return s;
        // Each public field's name is its key under "settings", so renaming a field orphans its
        // saved value and it falls back to the default.
        foreach (FieldInfo fld in typeof(Settings).GetFields())
        {
            // Keys absent from the file leave the field at its initializer, so new fields load
            // cleanly from older files.
            if (fld.IsStatic || fld.IsInitOnly || !f.HasSectionKey("settings", fld.Name)) continue;
            var v = f.GetValue("settings", fld.Name);
            try
            {
                // The file holds floats as doubles, so they are narrowed back here.
                if (fld.FieldType == typeof(float)) fld.SetValue(s, (float)v.AsDouble());
                else if (fld.FieldType == typeof(bool)) fld.SetValue(s, v.AsBool());
                else if (fld.FieldType == typeof(string)) fld.SetValue(s, v.AsString());
                else if (fld.FieldType == typeof(Color)) fld.SetValue(s, v.AsColor());
            }
            catch (System.Exception e) { GD.PushWarning($"settings: {fld.Name}: {e.Message}"); }
        }
        return s;
    }

    public void Save()
    {
        var f = new ConfigFile();
        // A fresh ConfigFile is written whole, so keys in the old file with no matching field are
        // dropped.
        foreach (FieldInfo fld in typeof(Settings).GetFields())
        {
            if (fld.IsStatic || fld.IsInitOnly) continue;
            var v = fld.GetValue(this);
            // Only float, bool, string and Color round-trip; any other field type maps to Nil and
            // is neither saved nor loaded.
            Variant vv = v switch
            {
                float x => x,
                bool b => b,
                string s => s,
                Color c => c,
                _ => default,
            };
            if (vv.VariantType != Variant.Type.Nil) f.SetValue("settings", fld.Name, vv);
        }
        f.Save(Path);
    }
}
