// Stands in for the Godot engine's singletons and files: printing, paths (res:// and user://), files, config files,
// resource loading from real files, time, OS, network addresses, and the silent audio and blank rendering servers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace Godot;

/// <summary>Printing and resource loading.</summary>
public static class GD
{
    private static readonly Dictionary<string, Resource> _cache = new();

    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushWarning(params object[] what) => PushWarning(string.Concat(what));
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

    /// <summary>Loads a real file under res:// by its extension (shader, font, ogg); a missing file gives null.</summary>
    public static Resource Load(string path)
    {
        if (_cache.TryGetValue(path, out var r)) return r;
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) { PushError($"Resource file not found: {path}."); return null!; }
        // Only shader, font and Ogg files load here; any other extension gives null with an error,
        // unlike Godot, which loads every resource type it knows. The shader and font come back as
        // empty objects whose file contents are not read, while Godot fills in the shader code and
        // font data.
        r = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".gdshader" => new Shader(),
            ".ttf" or ".otf" or ".woff" or ".woff2" => new FontFile(),
            ".ogg" => new AudioStreamOggVorbis { Length = AudioStreamOggVorbis.LengthOf(File.ReadAllBytes(file)) },
            _ => null,
        };
        if (r == null) { PushError($"No loader for {path}."); return null!; }
        return _cache[path] = r;
    }

    public static T Load<T>(string path) where T : class => (Load(path) as T)!;
}

/// <summary>Turns res:// and user:// into real paths.</summary>
public static class ProjectSettings
{
    private static string? _res, _user;

    /// <summary>res:// is the folder of 002_Game/project.godot, found from the working directory or the host's own folder.</summary>
    internal static string ResRoot => _res ??= FindRes();

    /// <summary>user:// is $XDG_DATA_HOME/godot/app_userdata/Ixvolor (~/.local/share when unset), as Godot does on Linux.</summary>
    internal static string UserRoot => _user ??= MakeUser();

    public static string GlobalizePath(string path) =>
        path.StartsWith("res://") ? Path.Combine(ResRoot, path[6..]) :
        path.StartsWith("user://") ? Path.Combine(UserRoot, path[7..]) : path;

    private static string FindRes()
    {
        var starts = new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory };
        foreach (bool needProject in new[] { true, false })
            foreach (var start in starts)
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    var game = Path.Combine(d.FullName, "002_Game");
                    if (needProject && File.Exists(Path.Combine(d.FullName, "project.godot"))) return d.FullName;
                    if (needProject ? File.Exists(Path.Combine(game, "project.godot")) : Directory.Exists(game)) return game;
                }
        return Directory.GetCurrentDirectory();
    }

    private static string MakeUser()
    {
        var data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(data)) data = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
        var dir = Path.Combine(data, "godot", "app_userdata", "Ixvolor");
        Directory.CreateDirectory(dir);
        return dir;
    }
}

public static class ResourceLoader
{
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));
}

/// <summary>An open file; writes go straight to disk.</summary>
public class FileAccess : GodotObject
{
    public enum ModeFlags : long { Read = 1, Write = 2 }
    private readonly FileStream _stream;
    private FileAccess(FileStream stream) => _stream = stream;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>Opens for reading, or creates/truncates for writing; null when that fails, as in Godot.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        try
        {
            var file = ProjectSettings.GlobalizePath(path);
            return new FileAccess(flags == ModeFlags.Read ? File.OpenRead(file) : File.Create(file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { GD.PushError($"Can't open {path}: {e.Message}"); return null!; }
    }

    public string GetAsText(bool skipCr = false)
    {
        _stream.Position = 0;
        var text = new StreamReader(_stream, Encoding.UTF8, true, 4096, true).ReadToEnd();
        return skipCr ? text.Replace("\r", "") : text;
    }

    public bool StoreString(string @string)
    {
        _stream.Write(Encoding.UTF8.GetBytes(@string));
        _stream.Flush();
        return true;
    }

    protected override void Dispose(bool disposing) => _stream.Dispose();
}

public class DirAccess : GodotObject
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.CantCreate; }
    }
}

/// <summary>Sections of key = value, saved in Godot's text form (true, 0.5, "text", Color(r, g, b, a)).</summary>
public class ConfigFile : GodotObject
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var s)) _sections[section] = s = new();
        s[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : @default;

    public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var s) && s.ContainsKey(key);

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        foreach (var (name, keys) in _sections)
        {
            sb.Append('[').Append(name).Append("]\n\n");
            foreach (var (k, v) in keys) sb.Append(k).Append('=').Append(Encode(v)).Append('\n');
            sb.Append('\n');
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString()); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }

    public Error Load(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        _sections.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (line.IndexOf('=') is > 0 and var eq) SetValue(section, line[..eq].Trim(), Decode(line[(eq + 1)..].Trim()));
        }
        return Error.Ok;
    }

    private static string F(double d) { var s = Variant.Num(d); return s.Contains('.') || s.Contains('E') || s.Contains('N') || s.Contains('I') ? s : s + ".0"; }

    /// <summary>
    /// Types without a case here (arrays, dictionaries, other structs) are saved as quoted strings
    /// of their text form, whereas Godot writes them in their own typed syntax.
    /// </summary>
    private static string Encode(Variant v) => v.Obj switch
    {
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => F(d),
        Color c => $"Color({F(c.R)}, {F(c.G)}, {F(c.B)}, {F(c.A)})",
        Vector2 p => $"Vector2({F(p.X)}, {F(p.Y)})",
        Vector3 p => $"Vector3({F(p.X)}, {F(p.Y)}, {F(p.Z)})",
        _ => "\"" + v.AsString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
    };

    private static Variant Decode(string s)
    {
        if (s == "true" || s == "false") return s == "true";
        if (s.StartsWith('"') && s.EndsWith('"') && s.Length >= 2)
            return s[1..^1].Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
        int open = s.IndexOf('(');
        if (open > 0 && s.EndsWith(')'))
        {
            var n = s[(open + 1)..^1].Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return s[..open] switch
            {
                "Color" => new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1),
                "Vector2" => new Vector2(n[0], n[1]),
                "Vector3" => new Vector3(n[0], n[1], n[2]),
                _ => s,
            };
        }
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
        // Plain numbers with a fraction come back as single-precision floats, so a double saved
        // here loses precision on reload, unlike Godot, which keeps 64-bit floats.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return (float)d;
        return s;
    }
}

public static class OS
{
    internal static string[] UserArgs = System.Array.Empty<string>();
    public static string[] GetCmdlineUserArgs() => UserArgs;
    public static string GetKeycodeString(Key code) => (long)code is >= 48 and <= 57 ? ((char)code).ToString() : code.ToString();
}

public static class Engine
{
    public static ulong GetPhysicsFrames() => SceneTree.Me?.PhysicsFrames ?? 0;
}

/// <summary>Ticks since start: real time, or the game clock when the host runs unpaced (--fixed-fps).</summary>
public static class Time
{
    private static readonly Stopwatch _watch = Stopwatch.StartNew();
    internal static bool FollowClock;
    public static ulong GetTicksUsec() => FollowClock && SceneTree.Me != null ? (ulong)(SceneTree.Me.Clock * 1e6) : (ulong)(_watch.ElapsedTicks * 1e6 / Stopwatch.Frequency);
    public static ulong GetTicksMsec() => GetTicksUsec() / 1000;
}

public static class IP
{
    public static string[] GetLocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()).ToArray();
}

public static class Geometry2D
{
    /// <summary>A fan over the polygon's points (meshes are not drawn here, so a fan serves).</summary>
    public static int[] TriangulatePolygon(Vector2[] polygon) =>
        Enumerable.Range(1, Math.Max(0, polygon.Length - 2)).SelectMany(i => new[] { 0, i, i + 1 }).ToArray();
}

/// <summary>The audio buses and their effects; nothing is mixed.</summary>
public static class AudioServer
{
    private sealed class Bus
    {
        public string Name = "", Send = "";
        public float VolumeDb;
        public readonly List<AudioEffect> Effects = new();
    }
    private static readonly List<Bus> _buses = new() { new Bus { Name = "Master" } };

    public static int BusCount
    {
        get => _buses.Count;
        set { while (_buses.Count < value) AddBus(); if (value >= 1 && value < _buses.Count) _buses.RemoveRange(value, _buses.Count - value); }
    }
    public static void AddBus(int atPosition = -1) => _buses.Insert(atPosition < 0 || atPosition > _buses.Count ? _buses.Count : atPosition, new Bus { Name = "New Bus" });
    public static void SetBusName(int busIdx, string name) => _buses[busIdx].Name = name;
    public static void SetBusSend(int busIdx, StringName send) => _buses[busIdx].Send = send;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => _buses[busIdx].VolumeDb = volumeDb;
    public static int GetBusIndex(StringName busName) => _buses.FindIndex(b => b.Name == busName);
    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        var fx = _buses[busIdx].Effects;
        fx.Insert(atPosition < 0 || atPosition > fx.Count ? fx.Count : atPosition, effect);
    }
    public static AudioEffect GetBusEffect(int busIdx, int effectIdx) => _buses[busIdx].Effects[effectIdx];
    public static int GetBusEffectCount(int busIdx) => _buses[busIdx].Effects.Count;
    /// <summary>
    /// Both values are fixed at 0 here, unlike Godot, which reports the real output latency and the
    /// time since the last mix.
    /// </summary>
    public static double GetOutputLatency() => 0;
    public static double GetTimeSinceLastMix() => 0;
}

/// <summary>The renderer: holds global shader parameters and signals after each frame's (empty) draw.</summary>
public static class RenderingServer
{
    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }
    private static readonly Dictionary<string, Variant> _globals = new();
    public static RenderingServerInstance Singleton { get; } = new();
    public static void GlobalShaderParameterSet(StringName name, Variant value) => _globals[name] = value;
}

/// <summary>The renderer as an object, for signals.</summary>
public class RenderingServerInstance : GodotObject { }

public static class NavigationServer3D
{
    /// <summary>
    /// Always 0 here, whereas Godot's id grows each time the map is synchronized.
    /// </summary>
    public static uint MapGetIterationId(Rid map) => 0;
}
