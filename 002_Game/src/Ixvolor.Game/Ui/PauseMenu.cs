using Godot;
using Ixvolor.Game.Net;
using Ixvolor.Game.Play;

namespace Ixvolor.Game.Ui;

/// <summary>The pause screen: resume, settings, go home, back to the title, the host's address and the volume.</summary>
public partial class PauseMenu : Control
{
    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Kit.BuildTheme();
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.6f) };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var col = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        col.SetAnchorsPreset(LayoutPreset.Center);
        col.Position = new Vector2(-220, -230);
        col.CustomMinimumSize = new Vector2(440, 0);
        AddChild(col);

        var box = new VBoxContainer();
        col.AddChild(Kit.Panel(box));
        box.AddChild(Kit.Label("Paused", 32, Kit.Display, Kit.Ink, HorizontalAlignment.Center));
        var resume = Kit.Button("Resume", () => Main.I.SetPaused(false), 22);
        box.AddChild(resume);
        box.AddChild(Kit.Button("Settings", () => Main.I.OpenSettings(), 20));
        if (Main.I.InRun && World.IsHost)
            box.AddChild(Kit.Button("Go home (forfeit the reel)", () => { Main.I.SetPaused(false); World.I?.ReturnHome(); }, 20));
        box.AddChild(Kit.Button("Back to the title", () => Main.I.ToTitle(), 20));

        // The host's toast promised: Esc shows the address again.
        if (Session.Online && Session.IsHost)
        {
            string ips = string.Join(" or ", Session.LocalAddresses());
            var addr = Kit.Outlined("Friends can join at " + (ips != "" ? ips : "your address"), 16);
            addr.HorizontalAlignment = HorizontalAlignment.Center;
            addr.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            addr.CustomMinimumSize = new Vector2(440, 0);
            col.AddChild(addr);
        }
        col.AddChild(QuickVolume.Make(false));

        Callable.From(() => resume.GrabFocus()).CallDeferred();
    }

    /// <summary>Main is paused with the tree, so while paused its Esc (settings first, else resume) comes through here.</summary>
    public override void _UnhandledInput(InputEvent e) { if (GetTree().Paused) Main.I._UnhandledInput(e); }
}
