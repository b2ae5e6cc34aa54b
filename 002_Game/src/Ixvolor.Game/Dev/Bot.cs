using System.Linq;
using Godot;
using Ixvolor.Game.Play;

namespace Ixvolor.Game.Dev;

/// <summary>A dev friend (<c>--bot</c>): plays the local player through the game's own input on a reel.
/// It turns to and shoots the nearest enemy, walks into a bloom and takes the first card offered, and once
/// the room is clear walks to the nearest open door and knocks.</summary>
public partial class Bot : Node
{
    private int _room = -1;
    private bool _knocked;
    private float _tapT;

    /// <summary>Cards are picked in the Hud's _Process: a press made here counts in the frame that follows.</summary>
    public override void _PhysicsProcess(double delta)
    {
        var w = World.I;
        // Pressed only when not already held, so it alternates press and release each physics
        // frame. Each pick reads as a fresh press.
        Hold(Controls.Pick1, w?.Local != null && !w.InHollow && w.Satchel.Pocket.Count > 0 && !Input.IsActionPressed(Controls.Pick1));
    }

    public override void _Process(double delta)
    {
        var w = World.I;
        _tapT -= (float)delta;
        // A knock holds Interact for 0.2 s.
        Hold(Controls.Interact, _tapT > 0f);   // a knock is held a moment so the player's physics sees it
        // When the bot can't act, it lets go of Fire and Forward so neither stays held.
        if (w?.Local is not { } me || w.InHollow || w.Layout == null || w.InputBlocked || me.Life != LifeState.Alive) { Hold(Controls.Fire, false); Hold(Controls.Forward, false); return; }
        // A new room allows a new knock.
        if (w.RoomIndex != _room) { _room = w.RoomIndex; _knocked = false; }

        // Enemies still in the dictionary may already be freed, so they are filtered by
        // IsInstanceValid.
        var foe = w.Enemies.Values.Where(e => GodotObject.IsInstanceValid(e) && !e.Dead)
            .OrderBy(e => e.GlobalPosition.DistanceSquaredTo(me.GlobalPosition)).FirstOrDefault();
        Hold(Controls.Fire, foe != null);
        if (foe != null) { Walk(me, foe.AimPoint, 7f, aim: true); return; }

        var bloom = w.LevelRoot?.GetChildren().OfType<Pickup>()
            .FirstOrDefault(p => p.Kind == PickupKind.Bloom);
        // near 0 is raised to 0.5 m inside Walk.
        if (bloom != null) { Walk(me, bloom.GlobalPosition, 0f); return; }

        var door = w.Doors.Where(d => GodotObject.IsInstanceValid(d) && d.Unlocked)
            .OrderBy(d => d.GlobalPosition.DistanceSquaredTo(me.GlobalPosition)).FirstOrDefault();
        // One knock per room, and only once the room is clear.
        if (!w.RoomClear || door == null || _knocked) { Hold(Controls.Forward, false); return; }
        // It knocks only when in reach and the player's Focus is this door.
        if (Walk(me, door.GlobalPosition, 2.5f) && me.Focus == door)
        {
            _tapT = 0.2f;
            _knocked = true;
            GD.Print($"[bot] room {w.RoomIndex}: knocked on door {door.Index} ({door.Option.Label})");
        }
    }

    /// <summary>Faces the target (<paramref name="aim"/>: pitched at it too) and holds forward until
    /// within <paramref name="near"/> metres; true once there.</summary>
    private static bool Walk(PlayerController me, Vector3 to, float near, bool aim = false)
    {
        var d = to - (aim ? me.Eye : me.GlobalPosition);
        float flat = new Vector2(d.X, d.Z).Length();
        // Forward is -Z, hence Atan2(-x, -z) for yaw. Pitch stays level unless aiming.
        me.SetLook(Mathf.Atan2(-d.X, -d.Z), aim ? Mathf.Atan2(d.Y, flat) : 0f);
        bool there = flat <= Mathf.Max(near, 0.5f);
        Hold(Controls.Forward, !there);
        return there;
    }

    /// <summary>Presses or lets go of an action, as a key would.</summary>
    private static void Hold(string action, bool on)
    {
        if (on) Input.ActionPress(action);
        else Input.ActionRelease(action);
    }
}
