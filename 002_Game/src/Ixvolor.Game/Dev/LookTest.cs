using System;
using System.Threading.Tasks;
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Art;
using Ixvolor.Game.Play;
using Ixvolor.Game.Scenery;

namespace Ixvolor.Game.Dev;

/// <summary>The look test (<c>--look</c>): the game's art on a stage of its own, one screenshot per piece
/// under user://look/, then quit.</summary>
public partial class LookTest : Node
{
    private Node3D _stage = null!;
    private Camera3D _cam = null!;

    public override void _Ready()
    {
        // A stage of its own, with the game's environment and sun, so every shot is lit the same
        // way.
        _stage = new Node3D { Name = "LookStage" };
        AddChild(_stage);
        _stage.AddChild(Stage.MakeEnvironment());
        _stage.AddChild(Stage.MakeSun());
        _cam = new Camera3D { Fov = 50f, Current = true };
        _stage.AddChild(_cam);
        Run();
    }

    /// <summary>
    /// Each Shoot is awaited in turn, so only one piece stands on the stage at a time.
    /// </summary>
    private async void Run()
    {
        foreach (var kin in Enum.GetValues<Kin>())
            await Shoot("rig_" + kin, p => { var r = new Rig(); p.AddChild(r); r.Build(kin, "stripes"); return (new Vector3(0, 0.8f, 0), 3.4f); });
        foreach (var kind in Enum.GetValues<EnemyKind>())
            await Shoot("enemy_" + kind, p =>
            {
                var e = Enemy.Make(kind);
                p.AddChild(e);
                // A puppet with a fixed seed, so each run builds the same enemy.
                e.Init(0, kind, false, e.Def.Hp, puppet: true, seed: 1);
                e.OnSnapshot(Vector3.Zero, 0f, 0, false, 0, 1f, 0);
                // Distance grows with size: a body radius of 1 frames from 6.5 m.
                return (e.AimPoint, 2.5f + e.BodyRadius * 4f);
            });
        foreach (var id in Enum.GetValues<WeaponId>())
            await Shoot("weapon_" + id, p => { p.AddChild(WeaponModels.Build(id, "", false).Root); return (new Vector3(0, 0, -0.3f), 1.6f); }, new Vector3(1f, 0.35f, -0.3f));
        await Shoot("setpiece_pocketwatch", p => { p.AddChild(SetPieces.PocketWatch(p, Vector3.Zero, 0f)); return (Vector3.Zero, 14f); });
        // Quits once every piece is saved.
        GetTree().Quit();
    }

    /// <summary>Builds one piece at the origin, frames what it returns (look-at point, distance) from the
    /// front (−Z) or from <paramref name="from"/>, saves the shot and clears the piece.</summary>
    private async Task Shoot(string name, Func<Node3D, (Vector3 At, float Dist)> build, Vector3? from = null)
    {
        var piece = new Node3D { Name = name };
        _stage.AddChild(piece);
        var (at, dist) = build(piece);
        // The direction is normalized, so only its direction matters and dist sets the range.
        _cam.Position = at + (from ?? new Vector3(0.5f, 0.35f, -1f)).Normalized() * dist;
        _cam.LookAt(at);
        await Shots.Capture(this, ProjectSettings.GlobalizePath($"user://look/{name.ToLowerInvariant()}.png"));
        // Cleared after the capture completes, so the piece is in the shot.
        piece.QueueFree();
    }
}
