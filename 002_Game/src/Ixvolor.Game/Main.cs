using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvolor.Core;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Dev;
using Ixvolor.Game.Net;
using Ixvolor.Game.Play;
using Ixvolor.Game.Ui;

namespace Ixvolor.Game;

/// The game's root node. It builds audio, the film pass, the session, the
/// world and the HUD. It then runs the flows: title → Hollow (solo, host or
/// join) → Reel, plus the pause and settings menus.
///
/// Flags after Godot's `--`:
///   look             the look test only, no game
///   bot              a dev friend
///   scene[=title]    dev scenes; `title` stays on the title screen
///   host             host a session; friends walk in
///   join[=<addr>]    walk into <addr>'s Hollow. No address = 127.0.0.1.
///   solo             start a solo session
///   play             solo, then start a Reel after 1.5 s (--resume, --room <n>)
///   name <Name>      overrides the profile's name
///   profile <name>   separate save file
public partial class Main : Node
{
    public static Main I { get; private set; } = null!;
    /// Loose flags (Godot's -- tail), parsed in _Ready.
    public static Dictionary<string, string> Args { get; private set; } = new();
    public static Settings Settings { get; private set; } = new();
    public static Profile Profile { get; private set; } = Profile.New("Warden");

    public FilmPass Film { get; private set; } = null!;
    public Ui.Hud Hud { get; private set; } = null!;
    public World World { get; private set; } = null!;
    public bool Paused { get; private set; }
    public bool OnTitle { get; private set; }
    public bool InRun => World?.InRun == true;
    public bool UiBlocking => OnTitle || Paused || (Hud?.Blocking ?? false) || settings != null;

    TitleScreen? title;
    PauseMenu? pause;
    SettingsPanel? settings;
    CanvasLayer? menus;
    bool leaving;

    public override void _Ready()
    {
        I = this;
        // Parsed first: the profile path and every flag check below read Args.
        Args = Ixvolor.Game.Dev.Args.Parse(OS.GetCmdlineUserArgs());

        // Settings load before LoadProfile, which falls back to Settings.PlayerName.
        Settings = Settings.Load();
        Controls.RegisterDefaults();
        // Buses exist before the audio nodes use them and before ApplySettings sets their volumes.
        Sfx.EnsureBuses();
        AddChild(new Sfx());
        AddChild(new Music());
        AddChild(new Voice());
        AddChild(new Fx());

        // Film must exist before ApplySettings calls Film.Apply.
        Film = new FilmPass();
        AddChild(Film);
        AddChild(new Session { Name = "Session" });

        LoadProfile();
        ApplySettings();

        // Process mode Always keeps the menus working while the tree is paused.
        menus = new CanvasLayer { Layer = 30, ProcessMode = ProcessModeEnum.Always };
        AddChild(menus);

        // `look` skips the whole game: just the look test.
        if (Args.ContainsKey("look")) { AddChild(new LookTest()); return; }

        // In look mode World and Hud are never built.
        World = new World { Name = "World" };
        AddChild(World);
        Hud = new Ui.Hud { Name = "Hud" };
        AddChild(Hud);

        Session.I.Notice += msg => Hud?.Toast(msg);
        Session.I.RosterChanged += OnRoster;
        // ToTitle sets leaving around its own Leave, so that exit doesn't also rebuild a solo
        // Hollow. The rebuild is deferred, out of the session's signal.
        Session.I.Left += () => { if (leaving) return; if (OnTitle) title?.SetStatus(Session.I.Status); else Callable.From(BackToOwnHollow).CallDeferred(); };
        Multiplayer.ConnectedToServer += () => title?.SetStatus("Connected! Walking in...");
        Multiplayer.PeerConnected += id => Callable.From(() => World?.SendHollowTo((int)id)).CallDeferred();

        if (Args.ContainsKey("bot")) AddChild(new Bot());
        if (Args.ContainsKey("scene")) AddChild(new Scenes());

        if (Args.ContainsKey("host")) { StartHost(); return; }
        // An empty join value means loopback.
        if (Args.TryGetValue("join", out var addr)) { StartJoin(addr == "" ? "127.0.0.1" : addr); return; }

        if (Args.GetValueOrDefault("scene") == "title") { ShowTitle(); return; }
        // A scene flag other than title stages the solo Hollow.
        if (Args.ContainsKey("solo") || Args.ContainsKey("play") || Args.ContainsKey("scene")) { StartSolo(); return; }
        ShowTitle();
    }

    void LoadProfile()
    {
        if (FileAccess.FileExists(ProfilePath))
        {
            using var f = FileAccess.Open(ProfilePath, FileAccess.ModeFlags.Read);
            // An unreadable profile is replaced by a fresh one rather than stopping the game.
            try { Profile = Profile.FromJson(f.GetAsText()); }
            catch (Exception e) { GD.PushWarning("profile unreadable, starting fresh: " + e.Message); Profile = Profile.New(Settings.PlayerName == "" ? "Warden" : Settings.PlayerName); }
        }
        else Profile = Profile.New(Settings.PlayerName == "" ? "Warden" : Settings.PlayerName);
        // Applied after loading, so --name wins over the saved name.
        if (Args.TryGetValue("name", out var nm) && nm != "") Profile.Name = nm;
    }

    /// <summary>
    /// Each --profile name gets its own file. An empty value uses the default.
    /// </summary>
    static string ProfilePath => Args.TryGetValue("profile", out var n) && n != ""
        ? $"user://profile_{n}.json" : "user://profile.json";

    public static void SaveProfile()
    {
        using var f = FileAccess.Open(ProfilePath, FileAccess.ModeFlags.Write);
        // Open returns null when the file can't be written; then nothing is saved.
        if (f == null) return;
        f.StoreString(Profile.ToJson());
    }

    public void ApplySettings()
    {
        Settings.ApplyGlobals();
        Film.Apply(Settings);
        Sfx.SetVolumes(Settings.Master, Settings.Music, Settings.Effects, Settings.Voices);
        Music.I?.SetCrackle(Settings.Vintage);
        // Vintage narrows the music bus with a low-pass filter.
        int bus = AudioServer.GetBusIndex("Music");
        if (bus >= 0)
        {
            // The filter is added only when the bus has no effects, and only slot 0 is tuned
            // below.
            if (AudioServer.GetBusEffectCount(bus) == 0)
                AudioServer.AddBusEffect(bus, new AudioEffectLowPassFilter { CutoffHz = 20000f });
            if (AudioServer.GetBusEffect(bus, 0) is AudioEffectLowPassFilter lp)
                lp.CutoffHz = Mathf.Lerp(20000f, 4200f, Settings.Vintage);
        }
    }

    PlayerInfo MyInfo() => new()
    {
        Name = Profile.Name, Kin = Profile.Kin, Weapon = Profile.Weapon,
        Variety = Profile.VarietyOf(Profile.Weapon),
        Pattern = Profile.Pattern, Outfit = Profile.Outfit, Dish = Profile.Dish, Dish2 = Profile.SecondDish,
        CloseCompany = Profile.Talent("close_company"), LoneWarden = Profile.Talent("lone_warden"),
    };

    // --- flows ---

    void ShowTitle()
    {
        OnTitle = true;
        Input.MouseMode = Input.MouseModeEnum.Visible;
        title?.QueueFree();
        title = new TitleScreen();
        menus!.AddChild(title);
        Music.I?.Play("title", 112, false);
        Film.IrisSnap(true);
    }

    void HideTitle()
    {
        OnTitle = false;
        title?.QueueFree(); title = null;
        Input.MouseMode = Input.MouseModeEnum.Captured;
    }

    public void StartSolo()
    {
        HideTitle();
        Session.I.StartSolo(MyInfo());
        World.HostEnterHollow(false, false);
        if (Args.ContainsKey("play"))
            GetTree().CreateTimer(1.5).Timeout += () =>
            {
                World.ResumeNext = Args.ContainsKey("resume");
                // Only rooms above 1 build a checkpoint, with a fixed reel seed and an empty
                // satchel, so the Reel resumes at that room.
                if (Args.TryGetValue("room", out var rm) && int.TryParse(rm, out int ri) && ri > 1)
                {
                    Profile.Checkpoint = new RunCheckpoint { ReelSeed = 4242, Room = ri, Via = new DoorOption { Next = Reel.FixedKind(ri), Sign = default }, Satchel = new Satchel() };
                    World.ResumeNext = true;
                }
                World.HostStartReel();
            };
    }

    public void StartHost()
    {
        // A failed host leaves the title up with the reason.
        if (Session.I.Host(MyInfo()) != Error.Ok) { ShowStatus(); return; }
        HideTitle();
        World.HostEnterHollow(false, false);
        var ips = Session.LocalAddresses().ToList();
        Hud?.Toast("Hosting! Friends can join at " + (ips.Count > 0 ? string.Join(" or ", ips) : "your address") + " (Esc shows it again).");
    }

    public void StartJoin(string address)
    {
        if (Session.I.Join(MyInfo(), address) != Error.Ok) ShowStatus();
    }

    /// A failed start reads on the title screen, shown for it when a flag skipped it.
    void ShowStatus() { if (title == null) ShowTitle(); else title.SetStatus(Session.I.Status); }

    void OnRoster()
    {
        // A joining client leaves the title only once the host's roster includes it.
        if (!Session.IsHost && OnTitle && Session.I.Me != null) HideTitle();
        World?.RefreshBlanket();
    }

    /// Back to the title: leave the session, tear the world down.
    public void ToTitle()
    {
        leaving = true;
        SetPaused(false);
        Hud?.CloseModal();
        if (Session.Online) Session.I.Leave();
        leaving = false;
        World?.QueueFree();
        World = new World { Name = "World" };
        AddChild(World);
        // Keeps the Hud as the last child, after the new World.
        MoveChild(Hud, -1);
        // Saved before the title, so a run's changes survive quitting from it.
        SaveProfile();
        ShowTitle();
    }

    void BackToOwnHollow()
    {
        SetPaused(false);
        Hud?.CloseModal();
        World?.QueueFree();
        World = new World { Name = "World" };
        AddChild(World);
        MoveChild(Hud, -1);
        // A fresh offline session, so the player is host of their own Hollow again.
        Session.I.StartSolo(MyInfo());
        World.HostEnterHollow(false, false);
        Hud?.Toast(Profile.Checkpoint != null
            ? "The host has gone. Your reel is saved: knock on the door to pick it up."
            : "The host has gone home. So have you.");
    }

    public void SetPaused(bool on)
    {
        Paused = on;
        pause?.QueueFree(); pause = null;
        if (on) { pause = new PauseMenu(); menus!.AddChild(pause); Input.MouseMode = Input.MouseModeEnum.Visible; }
        else if (!OnTitle && !(Hud?.Blocking ?? false)) Input.MouseMode = Input.MouseModeEnum.Captured;
        // The tree pauses only offline. Online, the world keeps running for the others.
        if (!Session.Online) GetTree().Paused = on;
    }

    public void OpenSettings()
    {
        settings?.QueueFree();
        var panel = settings = new SettingsPanel();
        // Clears the field only if it still holds this panel, so an older panel exiting late
        // doesn't null a newer one.
        panel.TreeExited += () => { if (settings == panel) settings = null; };
        menus!.AddChild(panel);
    }

    // Esc closes the settings first, else toggles the pause menu.
    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("hw_menu") && !OnTitle)
        {
            // Closing settings with Esc also saves them.
            if (settings != null) { Settings.Save(); settings.QueueFree(); settings = null; }
            else SetPaused(!Paused);
            GetViewport().SetInputAsHandled();
        }
        // Panned the camera, walked off, clicked away: grab the mouse back.
        if (e is InputEventMouseButton mb && mb.Pressed && !UiBlocking && Input.MouseMode != Input.MouseModeEnum.Captured)
            Input.MouseMode = Input.MouseModeEnum.Captured;
        // A pad button or a real stick push switches to pad controls.
        if (e is InputEventJoypadButton ||
            (e is InputEventJoypadMotion jm && (jm.AxisValue > 0.3f || jm.AxisValue < -0.3f)))
            Controls.UsingPad = true;
    }

    // Save when the window is asked to close.
    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest) SaveProfile();
    }

    public override void _Process(double delta)
    {
        // Feed the shaders' "hw_twos" uniform: time stepped at 12 fps.
        double t = Time.GetTicksMsec() / 1000.0;
        // Time stepped at 12 fps: 1.23 s gives floor(14.76)/12 = 1.1667. The % 10000 keeps the
        // float small enough to stay precise.
        RenderingServer.GlobalShaderParameterSet("hw_twos", (float)(Math.Floor(t * 12.0) / 12.0 % 10000.0));
    }
}
