// Stands in for the Godot engine's executable: makes the SceneTree with /root, adds the game's Main under it and runs
// frames (60 Hz real time, or unpaced with --fixed-fps N), standing in for keyboard, mouse and screen with typed lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Godot.StandIn;

/// <summary>The host: `godot [--fixed-fps N] -- &lt;user flags&gt;`, commands from standard input.</summary>
internal static class Program
{
    /// <summary>A visible control as `screen` shows it; Row groups the items of one HBox line, Tab is a tab's index.</summary>
    private sealed record Item(Node Node, string Text, int Row, int Tab = -1);

    private static readonly BlockingCollection<string> _lines = new();
    private static SceneTree _tree = null!;
    private static double _fixedStep;
    private static int _busyFrames;
    private static double _busyUntil;
    private static ulong _busyPhysics;
    private static Action? _then;

    private static int Main(string[] args)
    {
        int split = Array.IndexOf(args, "--");
        var engine = split < 0 ? Array.Empty<string>() : args[..split];
        // With no "--", every argument becomes a user argument in this stub. Godot's
        // OS.GetCmdlineUserArgs returns only the arguments after "--" (or "++"), and is empty when
        // neither is given.
        OS.UserArgs = split < 0 ? args : args[(split + 1)..];
        // Only --fixed-fps is read here, and any other engine flag is skipped with a warning. The
        // Godot executable acts on many more command-line options.
        for (int i = 0; i < engine.Length; i++)
            if (engine[i] == "--fixed-fps" && i + 1 < engine.Length && int.TryParse(engine[++i], out int fps) && fps > 0) _fixedStep = 1.0 / fps;
            else GD.PushWarning($"host: ignored engine flag {engine[i]}");
        Time.FollowClock = _fixedStep > 0;

        _tree = new SceneTree();
        // Godot starts by loading the main scene named in the project settings. This host instead
        // creates the class Ixvolor.Game.Main by reflection and adds it directly under /root, with
        // no scene file.
        var type = typeof(Program).Assembly.GetType("Ixvolor.Game.Main") ?? throw new InvalidOperationException("no class Ixvolor.Game.Main");
        var main = (Node)Activator.CreateInstance(type)!;
        main.Name = "Main";
        _tree.CurrentScene = main;
        _tree.Root.AddChild(main);

        new Thread(() =>
        {
            for (string? line; (line = Console.In.ReadLine()) != null;) _lines.Add(line);
            _lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Run();
        _tree.Finish();
        return _tree.ExitCode;
    }

    /// <summary>Runs frames until the game quits or the input ends (then the window is closed).</summary>
    private static void Run()
    {
        var watch = Stopwatch.StartNew();
        double last = 0, next = 0;
        while (!_tree.QuitRequested)
        {
            if (!Commands()) { _tree.CloseRequest(); return; }
            double dt = _fixedStep;
            if (dt <= 0)
            {
                next += 1.0 / 60;
                double now = watch.Elapsed.TotalSeconds;
                if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
                else if (now - next > 0.25) next = now;
                now = watch.Elapsed.TotalSeconds;
                dt = Math.Clamp(now - last, 1e-4, 0.25);
                last = now;
            }
            _tree.Frame(dt);
            if (_busyFrames > 0) _busyFrames--;
            if (!Busy && _then != null) { var then = _then; _then = null; then(); }
        }
    }

    private static bool Busy => _busyFrames > 0 || _tree.Clock < _busyUntil - 1e-9 || _tree.PhysicsFrames < _busyPhysics;

    /// <summary>Runs typed lines until one takes time. Unpaced, it waits for the next line; false once input has ended.</summary>
    private static bool Commands()
    {
        while (!Busy)
        {
            string? line;
            if (_fixedStep > 0) { if (!_lines.TryTake(out line, Timeout.Infinite)) return false; }
            else if (!_lines.TryTake(out line)) return !_lines.IsCompleted;
            Execute(line.Trim());
        }
        return true;
    }

    private static void Execute(string line)
    {
        if (line == "" || line.StartsWith('#')) return;
        Console.WriteLine("> " + line);
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? line[(line.IndexOf(' ') + 1)..].Trim() : "";
        double Num(int i, double or) => words.Length > i && double.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : or;
        switch (words[0])
        {
            case "key":
                string name = words.Length > 1 ? words[1] : "";
                if (name.Length == 1 && char.IsDigit(name[0])) name = "Key" + name;
                if (!Enum.TryParse(name, true, out Key key) || !Enum.IsDefined(key)) { Console.WriteLine($"no key {name}; keys: {string.Join(' ', Enum.GetNames<Key>())}"); return; }
                Hold(new InputEventKey { PhysicalKeycode = key, Pressed = true }, new InputEventKey { PhysicalKeycode = key }, Num(2, 0));
                break;
            case "mouse":
                var button = (words.Length > 1 ? words[1] : "") switch { "left" => MouseButton.Left, "right" => MouseButton.Right, "middle" => MouseButton.Middle, _ => (MouseButton)0 };
                if (button == 0) { Console.WriteLine("mouse left|right|middle [seconds]"); return; }
                Hold(new InputEventMouseButton { ButtonIndex = button, Pressed = true }, new InputEventMouseButton { ButtonIndex = button }, Num(2, 0));
                break;
            case "look":
                Input.Feed(new InputEventMouseMotion { Relative = new Vector2((float)Num(1, 0), (float)Num(2, 0)) });
                _busyFrames = 1;
                break;
            case "wait":
                _busyFrames = 1;
                _busyUntil = _tree.Clock + Num(1, 0);
                break;
            case "click": Click(rest); break;
            case "fill":
                if (Nth<LineEdit>((int)Num(1, 0)) is { } field) { field.Submit(words.Length > 2 ? rest[(rest.IndexOf(' ') + 1)..] : ""); _busyFrames = 1; }
                break;
            case "set":
                if (Nth<Range>((int)Num(1, 0)) is { } slider) { slider.Value = Num(2, slider.Value); _busyFrames = 1; }
                break;
            case "screen": Screen(); break;
            case "where": Where(); break;
            default: Console.WriteLine("commands: key <Key> [s], mouse <left|right|middle> [s], look <dx> <dy>, wait <s>, click <text> [n], fill <n> <text>, set <n> <value>, screen, where"); break;
        }
    }

    /// <summary>Presses now, releases once the seconds (at least one frame and one physics step) have run.</summary>
    private static void Hold(InputEvent down, InputEvent up, double seconds)
    {
        Input.Feed(down);
        _busyFrames = 1;
        _busyPhysics = _tree.PhysicsFrames + 1;
        _busyUntil = _tree.Clock + seconds;
        _then = () => Input.Feed(up);
    }

    /// <summary>Presses the n-th visible button or tab with this text, quoted or not (a trailing whole number is n): exact matches first.</summary>
    private static void Click(string text)
    {
        int at = text.LastIndexOf(' ');
        if (at > 0 && int.TryParse(text[(at + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0) text = text[..at].TrimEnd();
        else n = 1;
        text = text.Trim('"');
        if (text == "") { Console.WriteLine("click <text of a visible button or tab> [n]"); return; }
        var items = Items();
        bool Hit(Item i, bool exact)
        {
            string t = i.Node is Button b ? b.Text : i.Tab >= 0 ? i.Node.GetChild(i.Tab).Name : "";
            return t != "" && (exact ? t.Trim().Equals(text, StringComparison.OrdinalIgnoreCase) : t.Contains(text, StringComparison.OrdinalIgnoreCase));
        }
        var exact = items.Where(i => Hit(i, true)).ToList();
        var item = (exact.Count > 0 ? exact : items.Where(i => Hit(i, false))).ElementAtOrDefault(n - 1);
        if (item == null) { Console.WriteLine($"no visible button \"{text}\"" + (n > 1 ? $" {n}" : "")); return; }
        if (item.Node is TabContainer tabs) tabs.CurrentTab = item.Tab;
        else if (item.Node is BaseButton { Disabled: true }) { Console.WriteLine($"\"{text}\" is disabled"); return; }
        else ((BaseButton)item.Node).Click();
        _busyFrames = 1;
    }

    private static T? Nth<T>(int n) where T : Node
    {
        var found = Items().Select(i => i.Node).OfType<T>().Distinct().ElementAtOrDefault(n - 1);
        if (found == null) Console.WriteLine($"no visible {(typeof(T) == typeof(LineEdit) ? "field" : "slider")} {n}");
        return found;
    }

    /// <summary>The visible controls with text and the strings visible items drew, in tree order; fields and sliders numbered from 1.</summary>
    private static List<Item> Items()
    {
        var items = new List<Item>();
        int fields = 0, sliders = 0, rows = 0;
        void Walk(Node n, int row)
        {
            if (n is CanvasItem { Visible: false }) return;
            switch (n)
            {
                case Label l when l.Text != "": items.Add(new(l, l.Text.Replace("\n", " / "), row)); break;
                case CheckBox c: items.Add(new(c, $"[{(c.ButtonPressed ? "x" : " ")}] {c.Text}" + (c.Disabled ? " (disabled)" : ""), row)); break;
                case Button b: items.Add(new(b, $"[{b.Text}]" + (b.Disabled ? " (disabled)" : b.ToggleMode && b.ButtonPressed ? " (on)" : ""), row)); break;
                case LineEdit e: items.Add(new(e, $"field {++fields}: \"{e.Text}\"" + (e.Text == "" && e.PlaceholderText != "" ? $" ({e.PlaceholderText})" : ""), row)); break;
                case Range r: items.Add(new(r, $"slider {++sliders}: {r.Value:0.###} ({r.MinValue:0.###} to {r.MaxValue:0.###})", row)); break;
                case TabContainer t:
                    int tabRow = row >= 0 ? row : ++rows;
                    for (int i = 0; i < t.GetChildCount(); i++) items.Add(new(t, $"tab <{t.GetChild(i).Name}>" + (i == t.CurrentTab ? "*" : ""), tabRow, i));
                    break;
            }
            if (n is CanvasItem { Drawn.Count: > 0 } drawn) items.Add(new(drawn, string.Join(" / ", drawn.Drawn), row));
            int inner = row >= 0 || n is not (HBoxContainer or HFlowContainer) ? row : ++rows;
            foreach (var c in n.Children) Walk(c, inner);
        }
        Walk(_tree.Root, -1);
        return items;
    }

    /// <summary>Prints the visible 2D text, then the Label3D texts in view with their distance.</summary>
    private static void Screen()
    {
        var items = Items();
        for (int i = 0; i < items.Count; i++)
        {
            var line = items[i].Text;
            while (items[i].Row >= 0 && i + 1 < items.Count && items[i + 1].Row == items[i].Row) line += "  " + items[++i].Text;
            Console.WriteLine(line);
        }
        var cam = _tree.Root.GetCamera3D();
        if (cam == null) return;
        var view = cam.GlobalTransform.AffineInverse();
        var labels = new List<(float Dist, string Text)>();
        void Walk(Node n)
        {
            if (n is Label3D l && l.Text != "" && l.IsShown() && (view * l.GlobalPosition).Z < -cam.Near)
            {
                var at = cam.UnprojectPosition(l.GlobalPosition);
                if (at.X >= 0 && at.Y >= 0 && at.X <= Viewport.WindowSize.X && at.Y <= Viewport.WindowSize.Y)
                    labels.Add((cam.GlobalPosition.DistanceTo(l.GlobalPosition), l.Text.Replace("\n", " / ")));
            }
            foreach (var c in n.Children) Walk(c);
        }
        Walk(_tree.Root);
        foreach (var (dist, text) in labels.OrderBy(x => x.Dist)) Console.WriteLine($"\"{text}\" {dist.ToString("0.0", CultureInfo.InvariantCulture)} m");
    }

    /// <summary>Prints the current camera's position and facing.</summary>
    private static void Where()
    {
        var cam = _tree.Root.GetCamera3D();
        if (cam == null) { Console.WriteLine("no camera"); return; }
        var p = cam.GlobalPosition;
        var f = (-cam.GlobalBasis.Z).Normalized();
        double yaw = Math.Atan2(-f.X, -f.Z) * 180 / Math.PI, pitch = Math.Asin(Math.Clamp(f.Y, -1, 1)) * 180 / Math.PI;
        static string N(double v, string format) => (Math.Round(v, 2) == 0 ? 0 : v).ToString(format, CultureInfo.InvariantCulture);
        Console.WriteLine($"camera at ({N(p.X, "0.00")}, {N(p.Y, "0.00")}, {N(p.Z, "0.00")}) facing ({N(f.X, "0.00")}, {N(f.Y, "0.00")}, {N(f.Z, "0.00")})" +
            $" yaw {N(yaw, "0")} pitch {N(pitch, "0")}");
    }
}
