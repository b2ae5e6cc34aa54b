/*
 * Drives a flying enemy that hovers near its target and lobs tar. Think keeps a horizontal
 * standoff of 9 to 15 units, strafes, adds Separation and Knock, and holds a bobbing height above
 * the floor. A Drift, Windup, Cool cycle fires one shot through Broadcast(0, ...), which Attack
 * turns into a sound and a Tar projectile. ApplyKnock scales hits up, and a hard enough hit
 * switches to Blown, which rides Knock until T passes 1. Animate swells the puffs and face from
 * the state, using the meshes BuildVisual stores.
 */
using System.Collections.Generic;
using Godot;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;

namespace Ixvolor.Game.Play;

/// <summary>Floating: drifts at altitude, puffs up, spits tar. Attack 0 fires the tar shot.</summary>
[Tool, GlobalClass]
public partial class Puffer : Enemy
{
    const byte Drift=0, Windup=1, Cool=2, Blown=3;
    MeshInstance3D _face;
    readonly List<MeshInstance3D> _puffs = new();
    public override bool Flying => true;
    public override float AimHeight => 0.2f*BodyScale;
    public override float BodyRadius => 0.95f*BodyScale;
    /// <summary>
    /// _hover is the height above the floor, rerolled to 4.2 to 6 in BuildVisual; _strafe is the
    /// sideways sign, only ever -1 or 1.
    /// </summary>
    float _cd = 2f, _strafe = 1f, _hover = 5f;

    protected override void BuildVisual()
    {
        var fur = Mats.Toon(2.6f, glow: 0.9f, rim: 0.8f);
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.Tau / 6;
            var p = Part(MeshKit.Blob(Rng.RandfRange(0.45f, 0.65f), 0.15f, i + 40), fur, 0.3f,
                         Vis, new Vector3(Mathf.Cos(a) * 0.6f, 0.15f + Mathf.Sin(a * 2) * 0.15f, Mathf.Sin(a) * 0.45f + 0.15f));
            Paint.Dangerous(p, 0.12f);
            _puffs.Add(p);
        }
        _face = Part(MeshKit.Sphere(0.62f, 1.24f), Mats.Face(FaceStyle.Smudge() with { Skin = new Color(0.32f, 0.32f, 0.32f), EyePos = new Vector2(0.24f, 0.1f), MouthW = 0.3f }, outlinePx: 2.6f),
                     0.3f, Vis, new Vector3(0, 0.15f, -0.2f));
        _face.SetInstanceShaderParameter(Paint.Mood, 5f); FaceMesh = _face;
        // Random per-instance hover height and strafe direction keep a group from stacking on one
        // path.
        _hover = Rng.RandfRange(4.2f, 6f); _strafe = Rng.Randf() < 0.5f ? -1 : 1;
    }

    protected override void AddCollider()
    {
        var cs = new CollisionShape3D { Shape = new SphereShape3D { Radius = BodyRadius }, Position = Vector3.Up * AimHeight };
        AddChild(cs);
    }

    protected override void Think(float dt, float slow)
    {
        var (targetPos, _, trap) = Target();
        _cd -= dt;
        // Flying: hover above the floor, drift near but not on top, strafe
        Vector3 to = targetPos - GlobalPosition; to.Y = 0; float dist = to.Length();
        // With the target directly above or below, dist is near zero, so a fixed forward is used
        // instead of dividing by it.
        Vector3 fwd = dist > 0.01f ? to / dist : Vector3.Forward;
        Vector3 strafeDir = fwd.Cross(Vector3.Up) * _strafe;
        float spd = Def.Speed * (1f - slow);
        Vector3 want = Vector3.Zero;
        if (State == Blown)
        {
            want = Knock;
            if (T > 1.0f) SetState(Drift);
        }
        else
        {
            if (dist < 9f) want -= fwd; else if (dist > 15f) want += fwd;  // keep ~12m standoff
            want += strafeDir * 0.6f;
            want += Separation();
            // The steering sum is capped at length 1 before scaling, so strafe plus retreat never
            // goes faster than spd.
            want = want.LimitLength(1f) * spd + Knock;
        }
        float floor = World.I?.FloorHeight(GlobalPosition, 2f) ?? 0f;
        float baseHeight = floor + _hover + Mathf.Sin(Time.GetTicksMsec() / 600f + Id) * 0.4f;  // bob
        // Vertical speed is proportional to the height error; being 1 unit low gives 2 units per
        // second upward.
        want.Y = (baseHeight - GlobalPosition.Y) * 2f;
        // Velocity changes by at most 12 per second, so at 60 fps each frame moves it by 0.2 at
        // most.
        Velocity = Velocity.MoveToward(want, 12f * dt);
        MoveAndSlide();
        Face(targetPos, dt, 4f);
        // The chance per frame is dt*0.25, so the strafe direction flips about once every four
        // seconds on average.
        if (Rng.Randf() < dt * 0.25f) _strafe = -_strafe;
        // Attack loop: puff up, then spit
        if (State == Drift && _cd <= 0f && dist < 26 && CanSee(targetPos + Vector3.Up)) SetState(Windup);
        if (State == Windup && T > 0.9f + slow * 0.5f)
        {
            // The shot: lead slightly and lob from just in front of the body
            float st = 1.15f;
            Vector3 ap = AimPoint + -GlobalBasis.Z * 0.8f;
            // st is the flight time. Aim is at target plus 0.8 up, led by 55 percent of its
            // velocity over st. The upward term 0.5*14*1.15 = 8.05 adds back the drop that a
            // downward acceleration of 14 causes over st.
            Vector3 fv = ((targetPos + Vector3.Up * 0.8f + World.I.VelocityNear(targetPos) * st * 0.55f) - ap) / st + Vector3.Up * 0.5f * 14f * st;
            Broadcast(0, ap, fv, 0);
            // The next attack waits 2.6 to 3.6 s from here, counted down even while cooling and
            // drifting.
            SetState(Cool); _cd = Rng.RandfRange(2.6f, 3.6f);
        }
        if (State == Cool && T > 0.5f) SetState(Drift);
    }

    public override void ApplyKnock(Vector3 impulse)
    {
        base.ApplyKnock(impulse * 1.6f);                       // floaters are light
        // The Blown threshold checks the raw impulse, not the 1.6 times scaled one.
        if (impulse.Length() > 6) SetState(Blown);
    }

    public override void Attack(byte attack, Vector3 a, Vector3 b, float f)
    {
        Sfx.At("puffer_spit", a, -2f, 1f, 0.06f, maxDist: 40f);
        World.I?.Projectiles.FireEnemy(ShotKind.Tar, a, b, Dmg, 14f, "a Smog Puffer");
    }

    protected override void Animate(float dt)
    {
        // During Windup the puff grows from 1 to 1.3 over 0.9 s and then holds; Blown shrinks it
        // to 0.8.
        float puff = State == Windup ? 1 + Mathf.Min(T / 0.9f, 1f) * 0.3f : State == Blown ? 0.8f : 1f;
        float breath = Mathf.Sin(Time.GetTicksMsec() / 180f) * 0.04f;
        foreach (var p in _puffs) p.Scale = Vector3.One * (puff + Mathf.Sin(Time.GetTicksMsec() / 200f + _puffs.IndexOf(p)) * 0.05f);
        _face.Scale = new Vector3(puff + breath, puff - breath, puff);
        _face.SetInstanceShaderParameter(Paint.MouthOpen, State == Windup ? 0.1f : State == Cool ? 0.9f : 0.2f);
        if (State == Windup) _face.SetInstanceShaderParameter(Paint.Flash, Mathf.Min(T / 0.9f, 1f) * 0.25f);
    }
}
