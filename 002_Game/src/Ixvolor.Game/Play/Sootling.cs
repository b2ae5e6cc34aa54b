/*
 * An enemy that hops on the music beat and lunges at its target. BuildVisual builds the body,
 * horns, arms, tail and tail tip once. Think runs a four-state cycle each tick, and Animate poses
 * the parts from the same state and the beat. Chase becomes Windup when the target is within 2.6
 * units, the body is on the floor and the cooldown has run out. Windup then fixes a flat lunge
 * direction and broadcasts a strike point; Attack plays a snap and schedules the strike at that
 * point.
 */
using Godot;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;

namespace Ixvolor.Game.Play;

/// <summary>
/// A small horned blob that hops on the beat, winds up and lunges at its target.
/// </summary>
public partial class Sootling : Enemy
{
    /// <summary>
    /// States cycle Chase, Windup, Lunge, Recover, then Chase again; Recover is handled by the
    /// default branch in both Think and Animate.
    /// </summary>
    const byte Chase = 0, Windup = 1, Lunge = 2, Recover = 3;
    MeshInstance3D _body, _tail, _armL, _armR;
    Node3D _hornL, _hornR;
    double _lastBeat;
    /// <summary>
    /// _cd is the time left before another windup is allowed; it keeps counting below zero while
    /// chasing.
    /// </summary>
    float _hopY, _hopV, _cd, _wispT;
    Vector3 _lungeDir;

    public override float AimHeight => 0.55f * BodyScale;
    public override float BodyRadius => 0.48f * BodyScale;

    protected override void BuildVisual()
    {
        _body = Part(MeshKit.Blob(0.45f, 0.2f, (int)Rng.Randi() % 50, 2), Mats.Face(FaceStyle.Smudge(1f), false, 2.6f), 0.07f, Vis, new Vector3(0, 0.55f, 0));
        _body.SetInstanceShaderParameter(Paint.Mood, 5f);
        FaceMesh = _body;

        var hornMesh = MeshKit.Lathe(new() { new(0, 0), new(0.08f, 0.01f), new(0.04f, 0.18f), new(0, 0.28f) }, 8);
        _hornL = Part(hornMesh, Mats.Toon(2f, false, 0f, 0f, 0.8f, 0.55f, 0.4f, false, 0f), 0.06f, _body, new Vector3(-0.2f, 0.32f, 0));
        _hornR = Part(hornMesh, Mats.Toon(2f, false, 0f, 0f, 0.8f, 0.55f, 0.4f, false, 0f), 0.06f, _body, new Vector3(0.2f, 0.32f, 0));
        _hornL.RotationDegrees = new Vector3(0, 0, 25);
        _hornR.RotationDegrees = new Vector3(0, 0, -25);
        Paint.Dangerous((MeshInstance3D)_hornL, 0.35f);
        Paint.Dangerous((MeshInstance3D)_hornR, 0.35f);

        _tail = Hose(Vis, 0.04f, 0.06f, 0.4f);
        _armL = Hose(Vis, 0.035f, 0.06f, 0.4f);
        _armR = Hose(Vis, 0.035f, 0.06f, 0.4f);

        // Tail tip (danger).
        var tip = MeshKit.Extrude(new[] { new Vector2(0, 0.14f), new Vector2(0.1f, 0), new Vector2(0, -0.05f), new Vector2(-0.1f, 0) }, 0.04f);
        var dot = Part(tip, Mats.Toon(2f, false, 0f, 0f, 0f, 0.55f, 0f, false, 0f), 0.06f, Vis, new Vector3(0, 0.95f, 0.75f));
        Paint.Dangerous(dot, 0.6f);
        // Animate finds this node by this name each frame, so renaming it breaks that lookup.
        dot.Name = "TailTip";
    }

    protected override void Think(float dt, float slow)
    {
        var (t, _, _) = Target();
        _cd -= dt;
        switch (State)
        {
            case Chase:
            {
                // Hop on every beat.
                var beat = Music.Beat;
                var sp = Def.Speed * (1 - slow);
                // A hop fires when the whole beat number changes, e.g. from 3.9 to 4.1; at slow
                // 0.5 the jump speed is 5.2 × 0.75 = 3.9, and chase speed is 1.4× on that tick.
                if (Mathf.Floor(beat) != Mathf.Floor(_lastBeat) && IsOnFloor()) { Velocity = new Vector3(Velocity.X, 5.2f * (1 - slow * .5f), Velocity.Z); sp *= 1.4f; }
                _lastBeat = beat;
                Seek(t, sp, dt, 1.4f);
                Face(t, dt, 8f);
                if (GlobalPosition.DistanceTo(t) < 2.6f && _cd <= 0 && IsOnFloor()) SetState(Windup);
                break;
            }
            case Windup:
            {
                Face(t, dt, 14f);
                // Horizontal motion is only knockback while winding up; gravity is 24 units per
                // second squared.
                Velocity = new Vector3(Knock.X, Velocity.Y - 24f * dt, Knock.Z); MoveAndSlide();
                // The windup lengthens with slow: at slow 0.5 it lasts 0.32 + 0.15 = 0.47 s.
                if (T > 0.32f + slow * .3f)
                {
                    // If the target is within about 0.1 units horizontally, the flattened vector
                    // is near zero, so the facing direction is used instead.
                    _lungeDir = (t - GlobalPosition) with { Y = 0 }; _lungeDir = _lungeDir.LengthSquared() > .01f ? _lungeDir.Normalized() : -GlobalBasis.Z;
                    SetState(Lunge); Velocity = _lungeDir * 9f + Vector3.Up * 3.5f;
                    // The strike point is 1.5 units ahead and 0.5 up, and its size grows with
                    // BodyScale.
                    Broadcast(0, GlobalPosition + _lungeDir * 1.5f + Vector3.Up * .5f, _lungeDir, 1.25f * BodyScale);
                }
                break;
            }
            case Lunge:
            {
                // The lunge ignores knockback and keeps the fixed direction, so it cannot steer
                // toward a moving target.
                Velocity = new Vector3(_lungeDir.X * 9f * (1 - slow), Velocity.Y - 24f * dt, _lungeDir.Z * 9f * (1 - slow));
                MoveAndSlide();
                if (T > 0.28f) SetState(Recover);
                break;
            }
            default:
            {
                Velocity = new Vector3(Knock.X, Velocity.Y - 24f * dt, Knock.Z); MoveAndSlide();
                // The cooldown is randomised so that several Sootlings do not lunge in lockstep.
                if (T > 0.6f) { _cd = Rng.RandfRange(0.6f, 1.3f); SetState(Chase); }
                break;
            }
        }
    }

    public override void Attack(byte attack, Vector3 a, Vector3 b, float f)
    {
        Sfx.At("snap", a, -4f, 1.1f, .06f, 40f);
        World.I?.ScheduleStrike(a, f, Dmg, 0.14f, "a Sootling", false);
    }

    protected override void Animate(float dt)
    {
        var t = (float)Music.Beat;
        // Puppets judge airborne from the state rather than from floor contact.
        var airborne = Puppet ? State == Lunge : !IsOnFloor();
        float stretch;
        switch (State)
        {
            case Windup: stretch = -0.25f; break;
            case Lunge: stretch = 0.25f; break;
            default: stretch = airborne ? 0.18f : -0.08f * Mathf.Abs(Mathf.Sin(t * Mathf.Pi)); break;
        }
        // X and Z shrink by half as much as Y grows, e.g. stretch 0.25 gives (0.875, 1.25, 0.875).
        _body.Scale = new Vector3(1 - stretch * .5f, 1 + stretch, 1 - stretch * .5f);
        _body.SetInstanceShaderParameter(Paint.MouthOpen, State is Windup or Lunge ? 0.9f : 0.15f);

        // Tail lashes; tip is the warning.
        var sway = Mathf.Sin(t * Mathf.Pi * 2);
        SetHose(_tail, new Vector3(0, 0.4f, 0.35f), new Vector3(sway * 0.3f, 0.3f, 0.75f), new Vector3(-sway * 0.25f, 0.85f, 0.75f));
        // The tip follows the tail's last control point, sharing its x offset of -sway × 0.25.
        Vis.GetNode<Node3D>("TailTip").Position = new Vector3(-sway * 0.25f, 0.9f, 0.75f);

        var reach = State == Windup ? 0.25f : State == Lunge ? -0.35f : Mathf.Sin(t * Mathf.Pi) * 0.1f;
        SetHose(_armL, new Vector3(-0.38f, 0.55f, 0), new Vector3(-0.6f, 0.45f, -0.1f), new Vector3(-0.45f, 0.35f + reach, -0.45f + reach));
        SetHose(_armR, new Vector3(0.38f, 0.55f, 0), new Vector3(0.6f, 0.45f, -0.1f), new Vector3(0.45f, 0.35f + reach, -0.45f + reach));

        // Soot puffs while moving.
        _wispT -= dt;
        // Puffs come at most once per 0.35 s, and only while Moved is above 0.02.
        if (_wispT <= 0 && Moved > 0.02f) { _wispT = 0.35f; Fx.Puff(GlobalPosition + Vector3.Up * .5f, 0.5f, 0, 1, 0.6f, Vector3.Up); }
    }
}
