using System.Collections.Generic;
using Godot;

namespace Ixvolor.Game.Art;

/// <summary>
/// Material factory. Building these once and sharing them is the single biggest win for
/// keeping draw calls low in the web export: shared material = shared batch.
/// </summary>
public static class Mats
{
    /// <summary>
    /// Maps a shader name to the Shader loaded for it, so each .gdshader file is read once.
    /// </summary>
    private static readonly Dictionary<string, Shader> Shaders = [];
    /// <summary>
    /// Holds both ShaderMaterial and StandardMaterial3D entries. Each factory's key prefix ("toon",
    /// "outline", "hose", "face", "flat") keeps its entries apart, so the cast on a hit matches the
    /// type that factory stored.
    /// </summary>
    private static readonly Dictionary<string, Material> Cache = [];

    public static Shader Load(string name)
    {
        if (!Shaders.TryGetValue(name, out var sh))
            Shaders[name] = sh = GD.Load<Shader>($"res://shaders/{name}.gdshader");
        return sh;
    }

    public static ShaderMaterial Toon(float outlinePx = 2.6f, bool viewmodel = false,
        float sway = 0f, float glow = 0f, float rim = 0f, float hatch = 0.55f,
        float dangerInk = 0f, bool doubleSided = false, float nearFade = 0f)
    {
        // The key has every argument, so two calls share a material only when all parameters
        // match. With the defaults it reads "toon|2.6|False|0|0|0|0.55|0|False|0".
        string key = $"toon|{outlinePx}|{viewmodel}|{sway}|{glow}|{rim}|{hatch}|{dangerInk}|{doubleSided}|{nearFade}";
        if (Cache.TryGetValue(key, out var m)) return (ShaderMaterial)m;
        // viewmodel is checked first: with both viewmodel and doubleSided true, "toon_vm" is
        // chosen.
        var mat = new ShaderMaterial { Shader = Load(viewmodel ? "toon_vm" : doubleSided ? "toon_double" : "toon") };
        mat.SetShaderParameter("sway", sway);
        mat.SetShaderParameter("glow", glow);
        mat.SetShaderParameter("rim_amount", rim);
        mat.SetShaderParameter("hatch_amount", hatch);
        mat.SetShaderParameter("near_fade", nearFade);
        // An outlinePx of zero or less adds no outline pass. Any toon materials with the same
        // width, viewmodel and dangerInk share one Outline instance.
        if (outlinePx > 0f) mat.NextPass = Outline(outlinePx, viewmodel, dangerInk);
        Cache[key] = mat;
        return mat;
    }

    public static ShaderMaterial Outline(float px, bool viewmodel = false, float dangerInk = 0f)
    {
        string key = $"outline|{px}|{viewmodel}|{dangerInk}";
        if (Cache.TryGetValue(key, out var m)) return (ShaderMaterial)m;
        var mat = new ShaderMaterial { Shader = Load("outline") };
        mat.SetShaderParameter("width_px", px);
        mat.SetShaderParameter("viewmodel", viewmodel);
        mat.SetShaderParameter("danger_ink", dangerInk);
        Cache[key] = mat;
        return mat;
    }

    public static ShaderMaterial Hose(Color albedo, bool viewmodel = false, float dangerBody = 0f,
        float outlinePx = 2.4f)
    {
        string key = $"hose|{albedo}|{viewmodel}|{dangerBody}|{outlinePx}";
        if (Cache.TryGetValue(key, out var m)) return (ShaderMaterial)m;
        var mat = new ShaderMaterial { Shader = Load(viewmodel ? "hose_vm" : "hose") };
        mat.SetShaderParameter("albedo", albedo);
        mat.SetShaderParameter("danger_body", dangerBody);
        if (outlinePx > 0f)
        {
            // This outline pass is not cached separately, but the hose material that owns it is
            // cached, so it is built once per hose key.
            var o = new ShaderMaterial { Shader = Load("hose_outline") };
            o.SetShaderParameter("width_px", outlinePx);
            o.SetShaderParameter("viewmodel", viewmodel);
            mat.NextPass = o;
        }
        Cache[key] = mat;
        return mat;
    }

    public static ShaderMaterial Face(FaceStyle f, bool viewmodel = false, float outlinePx = 2.6f)
    {
        // The key embeds f's record-struct text, so every FaceStyle field takes part in it.
        string key = $"face|{f}|{viewmodel}|{outlinePx}";
        if (Cache.TryGetValue(key, out var m)) return (ShaderMaterial)m;
        var mat = new ShaderMaterial { Shader = Load(viewmodel ? "face_vm" : "face") };
        mat.SetShaderParameter("skin", f.Skin);
        mat.SetShaderParameter("eye_pos", f.EyePos);
        mat.SetShaderParameter("eye_size", f.EyeSize);
        mat.SetShaderParameter("pupil_scale", f.PupilScale);
        mat.SetShaderParameter("mouth_y", f.MouthY);
        mat.SetShaderParameter("mouth_w", f.MouthW);
        mat.SetShaderParameter("nose", f.Nose);
        mat.SetShaderParameter("glow_eyes", f.GlowEyes);
        mat.SetShaderParameter("skin_danger", f.SkinDanger);
        if (outlinePx > 0f) mat.NextPass = Outline(outlinePx, viewmodel, f.SkinDanger > 0f ? 0f : 0f);
        Cache[key] = mat;
        return mat;
    }

    /// <summary>Unlit flat material for overlays (highlights, laser lines) that should
    /// never be lit by the world.</summary>
    public static StandardMaterial3D Flat(Color c, bool noDepth = false, bool transparent = false)
    {
        string key = $"flat|{c}|{noDepth}|{transparent}";
        if (Cache.TryGetValue(key, out var m)) return (StandardMaterial3D)m;
        // Transparency turns on when it is requested or when the colour's alpha is below 1.
        // Culling is off, so both sides of the overlay draw.
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = c, NoDepthTest = noDepth,
            Transparency = transparent || c.A < 1f ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        Cache[key] = mat;
        return mat;
    }

    /// <summary>
    /// Not cached: each call returns a new material. Parameters are applied in order, so a repeated
    /// name keeps its last value.
    /// </summary>
    public static ShaderMaterial Custom(string shader, params (string, Variant)[] ps)
    {
        var mat = new ShaderMaterial { Shader = Load(shader) };
        // Each tuple is a shader parameter name and its value.
        foreach (var (k, v) in ps) mat.SetShaderParameter(k, v);
        return mat;
    }
}

/// <summary>Extension methods for per-instance shader paint.</summary>
public static class Paint
{
    /// <summary>
    /// Parameter names built once as StringName, then reused on every instance-parameter call.
    /// </summary>
    public static readonly StringName Tint = "tint", Danger = "danger_amt", Help = "help_amt",
        Flash = "flash", Hue = "hue", Blink = "blink", Look = "look", Mood = "mood",
        MouthOpen = "mouth_open";

    public static T Grey<T>(this T g, float v) where T : GeometryInstance3D
    {
        // All three channels get v and alpha stays 1, so Grey(0.8f) sets the tint to (0.8, 0.8,
        // 0.8).
        g.SetInstanceShaderParameter(Tint, new Color(v, v, v));
        // Each extension returns the node it was given, which allows chains such as
        // Grey(0.5f).Dangerous().
        return g;
    }

    public static T Tinted<T>(this T g, Color c) where T : GeometryInstance3D
    {
        g.SetInstanceShaderParameter(Tint, c);
        return g;
    }

    public static T Dangerous<T>(this T g, float amt = 1f) where T : GeometryInstance3D
    {
        // Sets the danger amount on this instance only, so objects that share a material can still
        // differ.
        g.SetInstanceShaderParameter(Danger, amt);
        return g;
    }

    public static T Helpful<T>(this T g, float amt = 1f) where T : GeometryInstance3D
    {
        g.SetInstanceShaderParameter(Help, amt);
        return g;
    }

    public static T TrueColor<T>(this T g, Color c) where T : GeometryInstance3D
    {
        // Writes to the "hue" parameter, not to "tint".
        g.SetInstanceShaderParameter(Hue, c);
        return g;
    }
}

/// <summary>What the face shader draws on a head: skin, eyes, mouth, nose. A record struct, so its
/// text (the material cache key) changes with every field.</summary>
public record struct FaceStyle
{
    /// <summary>
    /// The base skin colour. Hero uses grey channels and Smudge a fixed dark grey.
    /// </summary>
    public Color Skin;
    public Vector2 EyePos, EyeSize;
    /// <summary>
    /// Fields left unset by the factories stay at 0: Nose on both faces, and GlowEyes and
    /// SkinDanger on Hero.
    /// </summary>
    public float PupilScale, MouthY, MouthW, Nose, GlowEyes, SkinDanger;

    /// <summary>A hero's face: skin of that grey, round friendly eyes, a small smile.</summary>
    public static FaceStyle Hero(float grey) => new()
    {
        Skin = new Color(grey, grey, grey), EyePos = new Vector2(0.22f, 0.06f), EyeSize = new Vector2(0.13f, 0.18f),
        PupilScale = 0.6f, MouthY = -0.3f, MouthW = 0.36f,
    };

    /// <summary>The Smudge's face: sooty skin, narrow eyes that glow by <paramref name="glow"/>, a wide
    /// grin, and skin that reads as danger.</summary>
    public static FaceStyle Smudge(float glow = 1f) => new()
    {
        Skin = new Color(0.22f, 0.22f, 0.22f), EyePos = new Vector2(0.26f, 0.12f), EyeSize = new Vector2(0.15f, 0.12f),
        PupilScale = 0.45f, MouthY = -0.26f, MouthW = 0.45f, GlowEyes = glow, SkinDanger = 0.5f,
    };
}
