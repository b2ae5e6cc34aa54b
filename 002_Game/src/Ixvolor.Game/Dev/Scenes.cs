using System.Collections.Generic;
using Godot;

namespace Ixvolor.Game.Dev;

/// <summary>Dev scenes (<c>--scene[=name]</c>): once the scene Main staged has settled (the title for
/// <c>title</c>, else the solo Hollow), saves one screenshot of it as user://scenes/&lt;name&gt;.png.</summary>
public partial class Scenes : Node
{
    private float _t;
    private bool _shot;

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // Waits at least 1 s and until the iris is done. _shot keeps it to one screenshot.
        if (_shot || _t < 1f || Main.I.Film.IrisBusy) return;
        _shot = true;
        string name = Main.Args.GetValueOrDefault("scene", "");
        // With no scene name, the file is hollow.png.
        _ = Shots.Capture(this, ProjectSettings.GlobalizePath($"user://scenes/{(name == "" ? "hollow" : name)}.png"));
    }
}
