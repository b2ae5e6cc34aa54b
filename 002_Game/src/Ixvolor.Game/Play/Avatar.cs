/*
 * Shows a remote player's body: Setup builds the rig, held weapon and a floating name-tag, Push
 * stores each incoming network state, and _Process eases the body toward that state every frame.
 * Push writes to Rig, so it needs Setup first. The first Push, or Snap, places the body directly;
 * later Pushes only move the target, so motion is smoothed instead of jumping.
 */
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Art;
using Ixvolor.Game.Ui;

namespace Ixvolor.Game.Play;

/// <summary>A networked body: the same Rig your solo hero uses, plus a name-tag.
/// Runtime-built so the scene tree never trips over what's been generated.</summary>
public partial class Avatar : Node3D
{
    public int Peer;
    public int Slot;
    public string PlayerName = "";
    public Kin Kin;
    public LifeState Life;
    public float HpFrac = 1f;
    public Rig Rig;
    public Vector3 Vel;
    public float Yaw, Pitch;
    public bool Firing;
    Label3D _plate;
    Vector3 _target;
    bool _init;
    public double LastHeard;
    MeshInstance3D _outline;

    public Vector3 Center => GlobalPosition + Vector3.Up * 0.8f;

    public void Setup(int peer, int slot, string name, Kin kin, string pattern, string outfit, WeaponId weapon, string variety)
    {
        Peer = peer; Slot = slot; PlayerName = name; Kin = kin;
        Rig = new Rig(); AddChild(Rig);
        Rig.Build(kin, pattern, outfit, false);
        var wm = WeaponModels.Build(weapon, variety, false);
        wm.Root.Scale = Vector3.One * 0.9f;
        // sit in the palm
        wm.Root.Position = new Vector3(0f, 0.05f, -0.05f);
        Rig.Hold(wm.Root);
        _plate = new Label3D
        {
            Text = name, Font = Kit.Body, FontSize = 40, PixelSize = 0.0007f,
            OutlineSize = 12, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, FixedSize = true,
            Modulate = new Color(1, 1, 1, 1), OutlineModulate = Kit.Ink,
            Position = new Vector3(0, 2.25f, 0),
        };
        AddChild(_plate);
    }

    public void Push(Vector3 pos, float yaw, float pitch, Vector3 vel, LifeState life, float hpFrac, bool firing, bool gliding)
    {
        _target = pos;
        // Without this, the first frames would slide the body in from wherever it sat before any
        // state arrived.
        if (!_init) { GlobalPosition = pos; _init = true; }
        Yaw = yaw; Pitch = pitch; Vel = vel; Firing = firing; HpFrac = hpFrac;
        Rig.Gliding = gliding ? 1 : 0;
        // Rig flags and mood are reapplied only when the life state changes, not on every packet.
        if (life != Life)
        {
            Life = life;
            Rig.Downed = life == LifeState.Down;
            Rig.GhostMode = life == LifeState.Ghost;
            Rig.SetMood(life == LifeState.Ghost ? 4 : life == LifeState.Down ? 3 : 0, 999);
        }
        // Kept in seconds of engine uptime.
        LastHeard = Time.GetTicksMsec() / 1000.0;
    }

    /// <summary>Hard-set (join / respawn) so nobody streaks across the map.</summary>
    public void Snap(Vector3 pos, float yaw) { GlobalPosition = pos; _target = pos; Yaw = yaw; }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // Aims 0.05 s ahead along velocity and closes a capped share of the gap: at 60 fps, 14/60
        // is about 0.23 per frame; below about 14 fps the share is 1 and the body lands on the
        // target.
        GlobalPosition = GlobalPosition.Lerp(_target + Vel * 0.05f, Mathf.Min(1, dt * 14));
        Rotation = new Vector3(0, Mathf.LerpAngle(Rotation.Y, Yaw, Mathf.Min(1, dt * 14)), 0);
        // Vertical speed under 0.5 counts as grounded.
        Rig.Velocity = Vel; Rig.Grounded = Mathf.Abs(Vel.Y) < 0.5f;
        Rig.AimPitch = Pitch;
        _plate.Text = PlayerName + (Life == LifeState.Down ? "  (seeing stars!)" : Life == LifeState.Ghost ? "  (ghost)" : "");
        _plate.Modulate = Life == LifeState.Down ? Main.Settings.Help : new Color(1, 1, 1, Life == LifeState.Ghost ? 0.6f : 1);
        // The tag drops lower while downed.
        _plate.Position = new Vector3(0, Life == LifeState.Down ? 1.6f : 2.25f, 0);
    }
}
