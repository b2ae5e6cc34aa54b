/*
 * Runs a boss enemy by building its mesh hierarchy and collider, then driving a state machine from
 * Think, which rolls toward the target and picks an attack whenever the cooldown runs out. Think
 * passes each attack to Broadcast as a code, a position, a direction and a number, and Attack
 * takes those same four values and switches on the code to add hazards, oil, sounds and phase
 * visuals. Health thresholds move Phase from 1 to 3, and Phase scales speed and cooldowns, opens
 * the weak point and shows the core. Animate reads State, T and Phase each frame.
 */
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using System.Collections.Generic;

namespace Ixvolor.Game.Play;

/// <summary>
/// Iron-plated mower boss. Sweeps with the saw arm, rolls logs across the
/// arena, charges, spills and ignites oil, and bares its heart once the
/// plates come off.
/// </summary>
public partial class Chopper : BossEnemy
{
    /// <summary>
    /// Values stored in State; Roll is the neutral state that every attack returns to.
    /// </summary>
    private const byte Roll = 0, SweepWind = 1, Sweeping = 2, LogsWind = 3,
        ChargeWind = 4, Charging = 5, Leak = 6;

    /// <summary>
    /// Holds the five barrel bands, which Attack hides together when phase 3 is reached.
    /// </summary>
    private readonly List<MeshInstance3D> _plates = new();
    private readonly List<Node3D> _wheels = new();
    private MeshInstance3D _boiler = null!, _face = null!, _stack = null!, _core = null!;
    private Node3D _arm = null!, _saw = null!;
    /// <summary>
    /// _cd counts down in every state but is only checked in Roll; starting it at 3 gives three
    /// seconds of rolling before the first attack.
    /// </summary>
    private float _cd = 3f, _sawSpin, _wheelSpin;
    private Vector3 _chargeDir;
    /// <summary>
    /// Counts attacks chosen from Roll; every third one is a charge.
    /// </summary>
    private int _attackCycle;

    public override float AimHeight => 3.25f;
    public override float BodyRadius => 4f;
    public override bool Iron => true;
    public override Vector3 WeakPoint => _core.GlobalPosition;
    /// <summary>
    /// True only in phase 3, which is also when Animate shows the core.
    /// </summary>
    public override bool WeakOpen => Phase >= 3;

    protected override void AddCollider()
    {
        // The box is scaled by 1.25 to match the Vis scale, and raised by half its height (2.5 *
        // 1.25 = 3.125) so its base sits at the origin.
        var c = new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(5, 5, 8) * 1.25f },
            Position = Vector3.Up * 2.5f * 1.25f,
        };
        AddChild(c);
    }

    protected override void BuildVisual()
    {
        Vis.Scale = Vector3.One * 1.25f;
        var panel = Mats.Toon(3f, false, 0f, 0f, 0.3f);
        // Boiler barrel lying along +Z.
        _boiler = Part(MeshKit.Lathe(new() { new(0, 0), new(1.9f, 0.01f), new(2, 0.3f), new(2, 5.5f), new(1.8f, 5.8f), new(0, 5.82f) }, 24), panel, 0.3f, Vis, new(0, 2.6f, 2.9f));
        _boiler.RotationDegrees = new Vector3(-90, 0, 0);
        for (int i = 0; i < 5; i++)
        {                           // iron circlets around the barrel
            // The bands sit at 0.6, 1.7, 2.8, 3.9 and 5.0 along the barrel's lathe axis, just
            // outside its radius of 2, and are parented to the boiler so they follow its rotation.
            var band = Part(MeshKit.Lathe(new() { new(2.02f, 0), new(2.12f, .05f), new(2.12f, .25f), new(2.02f, .3f) }, 24), Mats.Toon(1.6f, hatch: 0.55f), 0.6f, _boiler, new(0, 0.6f + i * 1.1f, 0));
            _plates.Add(band);
        }
        // Cab with grille face.
        var style = FaceStyle.Smudge();
        style.Skin = new Color(.16f, .16f, .16f);
        style.EyePos = new(.32f, .22f);
        style.EyeSize = new(.17f, .15f);
        style.MouthY = -.22f;
        style.MouthW = .55f;
        _face = Part(new SphereMesh { Radius = 2f, Height = 2.6f }, Mats.Face(style, outlinePx: 2.6f), 0.16f, Vis, new(0, 2.6f, -2.85f));
        _face.SetInstanceShaderParameter(Paint.Mood, 5f);
        // Squashing Z to 0.45 flattens the sphere into a face plate.
        _face.Scale = new Vector3(1, 1, 0.45f);
        FaceMesh = _face;
        _stack = Part(MeshKit.Lathe(new() { new(0, 0), new(0.7f, 0.01f), new(.6f, 2.6f), new(1.1f, 3.4f), new(0.9f, 3.6f), new(0, 3.55f) }, 16), panel, 0.18f, Vis, new(0, 4.4f, -1.6f));
        Part(new BoxMesh { Size = new(3.8f, 3.2f, 2.6f) }, Mats.Toon(), 0.42f, Vis, new(0, 3.2f, 4.2f));
        Part(new BoxMesh { Size = new(4.4f, 0.3f, 3.2f) }, Mats.Toon(hatch: 0.55f), 0.15f, Vis, new(0, 4.95f, 4.2f));
        _core = Part(new SphereMesh { Radius = 1.2f, Height = 1.8f }, Mats.Toon(2f, glow: 1.3f, hatch: 0.55f), 0.3f, Vis, new(0, 4.7f, 1.6f));
        Paint.Dangerous(_core, 1f);
        // Hidden until phase 3, when Animate shows it.
        _core.Visible = false;
        // Blade wheels.
        var bladeMesh = MeshKit.Extrude(MeshKit.Teeth(12, 1.6f, 1.75f, 0.6f), 0.5f);
        for (int i = 0; i < 4; i++)
        {
            // Wheels 0 and 1 are the front pair (z -1.6, height 1), wheels 2 and 3 the rear pair
            // (z 3.6, height 1.6), with even indices on the left.
            float side = i % 2 == 0 ? -1 : 1; float z = i < 2 ? -1.6f : 3.6f; float y = i < 2 ? 1f : 1.6f;
            var wheel = new Node3D { Position = new(side * 2.2f, y, z) };
            Vis.AddChild(wheel);
            var hub = Part(bladeMesh, Mats.Toon(2f, hatch: 0.8f), 0.12f, wheel);
            // Scaling by y / 1.75 makes the rear blades larger than the front; the spokes below
            // also grow with y.
            hub.Scale = Vector3.One * (y / 1.75f);
            hub.RotationDegrees = new(0, 90, 0);
            for (int s = 0; s < 6; s++)
                Part(new BoxMesh { Size = new(0.18f, y * 1.9f, 0.18f) }, Mats.Toon(hatch: 0.55f), 0.6f, wheel).RotationDegrees = new(s * 30, 0, 0);
            _wheels.Add(wheel);
        }
        // Saw arm.
        _arm = new Node3D { Position = new(2.4f, 2.6f, -2.2f) };
        Vis.AddChild(_arm);
        Part(new BoxMesh { Size = new(0.6f, 0.6f, 4.5f) }, Mats.Toon(hatch: 0.8f), 0.35f, _arm, new(0, 0, -2.2f));
        // The saw hangs at z -4.5, the far end of the 4.5-long arm box centered at -2.2.
        _saw = new Node3D { Position = new(0, 0, -4.5f) };
        _arm.AddChild(_saw);
        var sawMesh = MeshKit.Extrude(MeshKit.Teeth(24, 2f, 2.5f, 0.5f), 0.15f);
        var blade = Part(sawMesh, Mats.Toon(2.4f, glow: 0.4f, hatch: 0.55f), 0.85f, _saw);
        blade.RotationDegrees = new(0, 90, 0);
        Paint.Dangerous(blade, 0.55f);
    }

    protected override void Think(float dt, float slow)
    {
        var (tp, _, _) = Target();
        _cd -= dt;
        // Phase multiplier of 1.0, 1.2 or 1.4 for phases 1 to 3. It speeds up rolling, shortens
        // the sweep windup and divides most cooldowns.
        float pm = 1f + (Phase - 1) * .2f;
        switch (State)
        {
            case Roll:
                Seek(tp, Def.Speed * pm * (1 - slow), dt, 8f);
                Face(tp, dt, 1.6f);
                Contact = false;
                if (_cd <= 0)
                {
                    _attackCycle++;
                    // Example: cycle 1 near the target gives a sweep, cycle 2 farther than 11
                    // gives logs, and cycle 3 charges at any distance.
                    if (GlobalPosition.DistanceTo(tp) < 11f && _attackCycle % 3 != 0) SetState(SweepWind);
                    else if (_attackCycle % 3 == 0) SetState(ChargeWind);
                    else SetState(LogsWind);
                }
                break;
            case SweepWind:
                Face(tp, dt, 2.5f);
                // Horizontal velocity is zeroed during windups, and gravity of 24 per second
                // squared keeps it on the ground.
                Velocity = new(0, Velocity.Y - 24 * dt, 0);
                MoveAndSlide();
                // The windup lasts 1 / pm seconds (1.0, 0.83 or 0.71). The sweep goes out at floor
                // height along the flattened facing; without a World, height 0 is used.
                if (T > 1f / pm) { var f = -GlobalBasis.Z; f.Y = 0f; Broadcast(0, new Vector3(GlobalPosition.X, World.I?.FloorHeight(GlobalPosition) ?? 0, GlobalPosition.Z), f.Normalized(), 11f); SetState(Sweeping); }
                break;
            case Sweeping:
                // The sweep hazard is already out, so this state only waits one second.
                if (T > 1f) { _cd = Rng.RandfRange(1.2f, 2.0f) / pm; SetState(Roll); }
                break;
            case LogsWind:
                Face(tp, dt, 2f);
                if (T > .9f)
                {
                    // Example: phase 2 with Extra 1 sends 5 logs. The first aims at the target,
                    // the second at another target (falling back to the current one), and the rest
                    // land within 12 units of the target.
                    int count = 2 + Phase + Extra;
                    float arena = World.I?.ArenaRadius ?? 40f;
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 dest = i == 0 ? tp : i <= Extra ? World.I.OtherTarget(this, tp).GetValueOrDefault(tp) : tp + new Vector3(Rng.RandfRange(-12, 12), 0, Rng.RandfRange(-12, 12));
                        float ang = Rng.RandfRange(0f, Mathf.Tau);
                        // Each log starts at a random angle on a circle 2 units inside the arena
                        // edge and heads toward its destination; the value passed ranges from 5 to
                        // 8.
                        var origin = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * (arena - 2f);
                        var f = dest - origin; f.Y = 0f;
                        Broadcast(1, origin, f.Normalized(), 6f + Rng.RandfRange(-1f, 2f));
                    }
                    _cd = Rng.RandfRange(2f, 2.8f) / pm; SetState(Roll);
                }
                break;
            case ChargeWind:
                Face(tp, dt, 3f);
                Velocity = new(0, Velocity.Y - 24 * dt, 0);
                MoveAndSlide();
                if (T > 1.1f)
                {
                    // The charge direction is fixed from the facing at the end of the windup and
                    // does not steer afterwards.
                    _chargeDir = -GlobalBasis.Z; _chargeDir.Y = 0; _chargeDir = _chargeDir.Normalized();
                    Broadcast(2, GlobalPosition, _chargeDir, 0);
                    SetState(Charging);
                }
                break;
            case Charging:
                Contact = true;
                Velocity = new(_chargeDir.X * 12f, Velocity.Y - 24 * dt, _chargeDir.Z * 12f);
                MoveAndSlide();
                // The charge stops after 2 seconds, or on hitting a wall once 0.3 seconds have
                // passed.
                if (T > 2f || (GetSlideCollisionCount() > 0 && T > .3f && IsOnWall()))
                {
                    Contact = false;
                    _cd = Rng.RandfRange(1.6f, 2.4f);
                    SetState(Roll);
                }
                break;
            case Leak:
                Velocity = new(0, Velocity.Y - 24 * dt, 0);
                MoveAndSlide();
                // The leak stance holds still for 2.5 seconds, then attacks again after a
                // one-second cooldown.
                if (T > 2.5f) { _cd = 1f; SetState(Roll); }
                break;
        }
        // Without S, no phase changes or oil ignition happen.
        if (S == null) return;
        // Example: with MaxHp 300, phase 2 starts below 198 and phase 3 below 99. Because of the
        // else-if, one frame moves at most one phase.
        if (Phase == 1 && S.Hp < S.MaxHp * .66f)
        {
            Phase = 2;
            World.I?.BossPhase(2, "The Smudge Leaks Out!");
            Broadcast(8, GlobalPosition, Vector3.Zero, 2);
            SetState(Leak);
            // Oil puddles all over the track.
            for (int i = 0; i < 26; i++)
            {
                float ang = Rng.RandfRange(0f, Mathf.Tau);
                // Taking the square root of a uniform value spreads the 26 puddles evenly over the
                // area of a disc 4 units inside the arena edge.
                float r = Mathf.Sqrt(Rng.Randf()) * ((World.I?.ArenaRadius ?? 40f) - 4f);
                Broadcast(3, new Vector3(Mathf.Cos(ang) * r, .03f, Mathf.Sin(ang) * r), Vector3.Zero, Rng.RandfRange(1.6f, 2.8f));
            }
            for (int i = 0; i < 4 + Extra * 2; i++)
                World.I?.HostSpawn(EnemyKind.Sootling, GlobalPosition + new Vector3(Rng.RandfRange(-4, 4), 1, Rng.RandfRange(-4, 4)), false);
        }
        else if (Phase == 2 && S.Hp < S.MaxHp * .33f)
        {
            Phase = 3;
            World.I?.BossPhase(3, "Bare Engine! Hit the Heart!");
            Broadcast(8, GlobalPosition, Vector3.Zero, 3);
        }
        // A chance of dt / 7 per frame averages about one ignition every 7 seconds from phase 2
        // on.
        if (Phase >= 2 && Rng.Randf() < dt / 7f) Broadcast(4, GlobalPosition, Vector3.Zero, 3.5f);
    }

    /// <summary>
    /// Carries out each broadcast code. Code 8 also sets Phase from f, so Phase follows the
    /// broadcast value.
    /// </summary>
    public override void Attack(byte attack, Vector3 a, Vector3 b, float f)
    {
        switch (attack)
        {
            case 0: AddHazard(1, a, b, f, Dmg); Sfx.At("saw_sweep", a, 4f); break;
            // Logs are hazard kind 2 and deal 80% of the sweep's damage.
            case 1: AddHazard(2, a, b, f, Dmg * .8f); Sfx.At("log_roll", a, 0f); break;
            // The charge itself moves in Think; this code only plays the rev sound and a bark.
            case 2: Sfx.At("engine_rev", a, 4f); Bark(Rng.Randf() < .5f ? "TIMBERRRR!" : "Clear the track!"); break;
            case 3: World.I?.AddOilPuddle(Id, a, f); break;
            case 4: World.I?.IgniteOil(Id, f); Sfx.At("ignite", a, 2f); break;
            case 8:
                // Any f below 3 is treated as the phase 2 leak.
                if (f >= 3f)
                {
                    Phase = 3;
                    foreach (var p in _plates) { Fx.Puff(p.GlobalPosition, 2f, kind: 0, life: .8f); p.Visible = false; }
                    Fx.Word(GlobalPosition + Vector3.Up * 7, "CLANG-CLANG-CLANG!", 1.5f, life: 0.7f);
                    Sfx.At("plates_fall", GlobalPosition, 4f); Bark("You'll pay for that paintwork!");
                }
                else { Phase = 2; for (int i = 0; i < 8; i++) Fx.Puff(GlobalPosition + Vector3.Up * 4 + new Vector3(Rng.RandfRange(-2, 2), 0, Rng.RandfRange(-2, 2)), 3f, 0, 1, 1.2f, Vector3.Up * 4f); Bark("Oh, I'm leaking. I'm LEAKING!"); Sfx.At("leak", GlobalPosition, 4f); }
                break;
        }
    }

    protected override void Animate(float dt)
    {
        // The saw spins at 60 rad/s while sweeping, 40 in the sweep windup, 20 in the charge
        // windup and 12 otherwise.
        _sawSpin += dt * (State == Sweeping ? 60f : State == SweepWind ? 40f : State == ChargeWind ? 20f : 12f); _saw.Rotation = new Vector3(0, 0, _sawSpin);
        // The arm swings back to -1.1 rad over the first second of the windup. While sweeping, the
        // angle runs from -1.1 to 1.1 over 0.8 seconds.
        float armA = State == Sweeping ? Mathf.Lerp(-1.1f, 1.1f, Mathf.Clamp(T / .8f, 0f, 1f)) : State == SweepWind ? -1.1f * Mathf.Min(1f, T) : 0f;
        _arm.Rotation = new Vector3(State == SweepWind ? 0.3f : 0, -armA, 0); _arm.Visible = State != Sweeping;
        // Wheels spin at 8 while charging, 3 whenever the boss moved more than 0.01, and stop
        // otherwise.
        _wheelSpin += dt * (State == Charging ? 8 : Moved > .01f ? 3 : 0);
        foreach (var w in _wheels) w.Rotation = new Vector3(_wheelSpin, 0, 0);
        _core.Visible = Phase >= 3;
        // The core pulses by ±6%, repeating about every 754 ms (2π × 120).
        if (Phase >= 3) _core.Scale = Vector3.One * (1f + Mathf.Sin(Time.GetTicksMsec() / 120f) * .06f);
        _face.SetInstanceShaderParameter(Paint.MouthOpen, State is ChargeWind or Charging or Leak ? 1f : .2f);
        // Smoke puffs on about half of all frames and grows by 0.4 per phase.
        if (Rng.Randf() < .5f) Fx.Puff(_stack.GlobalPosition + Vector3.Up * 3.6f, 2.2f + Phase * .4f, 0, 1, 1.4f, Vector3.Up * 5f + new Vector3(Rng.RandfRange(-1, 1), 0, Rng.RandfRange(-1, 1)));
        // The boiler shakes ±0.08 in X during the charge windup and snaps back to its rest
        // position otherwise.
        if (State == ChargeWind) _boiler.Position = new Vector3(Mathf.Sin(Time.GetTicksMsec() / 25f) * .08f, 2.6f, 2.9f);
        else _boiler.Position = new Vector3(0, 2.6f, 2.9f);
    }
}
