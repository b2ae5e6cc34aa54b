/*
 * Builds the title menu in code and paints an animated backdrop behind it. _Ready lays out a
 * centred column with a name field, the solo, host and join buttons, settings and quit, a volume
 * panel, a status label and a hint. The three play buttons all route through Go, which saves the
 * chosen name and join address before starting the matching mode. _Process advances a shared timer
 * every frame and requests a redraw, so _Draw can turn the rays and bob the figure. Outside code
 * can replace the status text through SetStatus.
 */
using Godot;

namespace Ixvolor.Game.Ui;

public partial class TitleScreen : Control
{
    private LineEdit _name;
    private LineEdit _addr;
    private Label _status;
    private float _t;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Kit.BuildTheme();

        var col = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        col.SetAnchorsPreset(LayoutPreset.Center);
        // The x offset of -220 is half the 440 minimum width set on the next line.
        col.Position = new Vector2(-220, -330);
        col.CustomMinimumSize = new Vector2(440, 0);
        AddChild(col);

        var nameRow = new HBoxContainer();
        nameRow.AddChild(Kit.Outlined("Your name:", 18));
        _name = new LineEdit { Text = Main.Profile.Name, MaxLength = 18, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        nameRow.AddChild(_name);
        col.AddChild(nameRow);

        var solo = Kit.Button("Play Alone", () => Go(0), 24);
        col.AddChild(solo);
        col.AddChild(Kit.Button("Host a Party", () => Go(1), 22));

        var joinRow = new HBoxContainer();
        _addr = new LineEdit { Text = Main.Settings.LastJoinAddress, PlaceholderText = "host's address (e.g. 192.168.1.20)",
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        joinRow.AddChild(_addr);
        joinRow.AddChild(Kit.Button("Join", () => Go(2), 20));
        col.AddChild(joinRow);

        var bottom = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        bottom.AddChild(Kit.Button("Settings", () => Main.I.OpenSettings(), 18));
        bottom.AddChild(Kit.Button("Quit", () => GetTree().Quit(), 18));
        col.AddChild(bottom);

        var vol = Kit.Panel(QuickVolume.Make(true));
        vol.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        col.AddChild(vol);

        _status = Kit.Outlined(Net.Session.I.Status, 16);
        _status.HorizontalAlignment = HorizontalAlignment.Center;
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _status.CustomMinimumSize = new Vector2(440, 0);
        col.AddChild(_status);

        var hint = Kit.Outlined("Friends join over your local network, or over Tailscale/ZeroTier: give them your address. " +
            "The host needs UDP port 24480 open in their firewall.", 13);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.CustomMinimumSize = new Vector2(440, 0);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(hint);

        // The focus grab is deferred until the tree finishes setting up, so keyboard or gamepad
        // input starts on Play Alone.
        Callable.From(() => solo.GrabFocus()).CallDeferred();
    }

    private void Go(int how)
    {
        // A blank or whitespace-only entry becomes "Warden", and any other entry is trimmed.
        string name = string.IsNullOrWhiteSpace(_name.Text) ? "Warden" : _name.Text.Trim();
        Main.Profile.Name = name;
        Main.Settings.PlayerName = name;
        // The address is saved whichever button was pressed, so the join field is refilled next
        // time.
        Main.Settings.LastJoinAddress = _addr.Text.Trim();
        Main.Settings.Save();
        Main.SaveProfile();
        // A value of 0 means solo and 1 means host, and any other value joins the typed address.
        if (how == 0) Main.I.StartSolo();
        else if (how == 1) Main.I.StartHost();
        else { _status.Text = "Knocking..."; Main.I.StartJoin(_addr.Text.Trim()); }
    }

    public void SetStatus(string s) => _status.Text = s;

    // Backdrop: slowly turning rays behind a sun disc that carries the title.
    public override void _Process(double delta) { _t += (float)delta; QueueRedraw(); }
    public override void _Draw()
    {
        // The sun centre sits at half the width and 30% of the height.
        var c = new Vector2(Size.X / 2, Size.Y * 0.30f);
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.07f, 0.07f, 0.07f));
        for (int i = 0; i < 32; i++)
        {
            // The 32 rays each cover half of their Tau/32 slot, so rays and gaps are equal. At
            // 0.08 rad/s a full turn takes about 78.5 s.
            float a = _t * 0.08f + i * Mathf.Tau / 32;
            var p1 = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 1800;
            var p2 = c + new Vector2(Mathf.Cos(a + Mathf.Pi / 32), Mathf.Sin(a + Mathf.Pi / 32)) * 1800;
            DrawColoredPolygon(new[] { c, p1, p2 }, new Color(0.16f, 0.16f, 0.15f));
        }
        // The radius is 36% of the width, capped at 300. A 1280-wide window gives 460.8, which is
        // capped to 300.
        float r = Mathf.Min(Size.X * 0.36f, 300f);
        DrawCircle(c, r, new Color(0.93f, 0.92f, 0.87f));
        DrawArc(c, r, 0, Mathf.Tau, 96, Kit.Ink, 10);
        DrawArc(c, r - 16, 0, Mathf.Tau, 96, Kit.Ink, 3);
        // Title stamped into the sun
        var f = Kit.Display; string title = "IXVOLOR"; int fs = (int)(r * 0.185f);
        // With r = 300 the font size is 55. The measured width is halved to centre the title, and
        // the baseline drops 30% of the font size (16 px).
        var ts = f.GetStringSize(title, HorizontalAlignment.Left, -1, fs);
        DrawString(f, c + new Vector2(-ts.X / 2, fs * 0.30f), title, HorizontalAlignment.Left, -1, fs, Kit.Ink);
        string sub = "a lost reel from the Old Wood";
        var ss = Kit.Hand.GetStringSize(sub, HorizontalAlignment.Left, -1, 26);
        // The subtitle baseline sits 48 px below the title's.
        DrawString(Kit.Hand, c + new Vector2(-ss.X / 2, fs * 0.30f + 48), sub, HorizontalAlignment.Left, -1, 26, Kit.InkSoft);
        // A bobbing figure with two eyes below the sun
        float bob = Mathf.Sin(_t * 2) * 6;
        // The body uses the Danger colour scaled by 0.4 and the eyes use it at full strength. The
        // bob swings ±6 px with a period of π seconds.
        DrawCircle(c + new Vector2(r * 0.75f, r * 0.62f + bob), 30, Main.Settings.Danger * new Color(0.4f, 0.4f, 0.4f));
        DrawCircle(c + new Vector2(r * 0.75f - 9, r * 0.62f - 5 + bob), 6, Main.Settings.Danger);
        DrawCircle(c + new Vector2(r * 0.75f + 9, r * 0.62f - 5 + bob), 6, Main.Settings.Danger);
    }
}
