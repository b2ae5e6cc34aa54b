/*
 * Drives a ground enemy that slides toward its target laying oil and then sets that oil alight.
 * Think cycles Slide, Windup and Burn (the default case). Slide chases at full speed and
 * broadcasts attack 0 every 1.1 units moved. When the ignite cooldown runs out, Windup slows to 30
 * percent and after 0.9 broadcasts attack 1. Burn chases at 60 percent for 1.2 before the cooldown
 * is rerolled. Attack hands both to World, keyed by Id.
 */
using Godot;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;

namespace Ixvolor.Game.Play;

/// <summary>Ground: slides at you leaving oil puddles. Attack 0 drops a puddle; attack 1 ignites them.</summary>
[Tool, GlobalClass]
public partial class Slick : Enemy
{
    const byte Slide = 0, Windup = 1, Burn = 2;
    float _igniteCd = 4f;
    MeshInstance3D _body, _stalkL, _stalkR, _eyeL, _eyeR;
    /// <summary>
    /// Starts at the zero vector, so the first puddle drops once the body is more than 1.1 from the
    /// origin.
    /// </summary>
    Vector3 _lastDrop;

    public override float AimHeight => 0.35f * BodyScale;  // half-sphere body — aim the beam at its mass
    public override float BodyRadius => 0.85f * BodyScale;

    protected override void BuildVisual()
    {
        _body = Part(MeshKit.Blob(0.9f, 0.15f, 61, 2, new Vector3(1.15f, 0.42f, 1.3f)), Mats.Face(FaceStyle.Smudge() with { EyeSize = new Vector2(0.001f, 0.001f), MouthY = 0.25f, MouthW = 0.55f }, outlinePx: 2.6f),
                     0.05f, Vis, new Vector3(0, 0.3f, 0)); // flat, wide
        _body.SetInstanceShaderParameter(Paint.Mood, 5f);
        FaceMesh = _body;
        _stalkL = Hose(Vis, 0.07f); _stalkR = Hose(Vis, 0.07f);
        var hero = FaceStyle.Hero(0.95f) with { EyePos = new Vector2(0, 0), EyeSize = new Vector2(0.38f, 0.42f), MouthY = -2f, PupilScale = 0.5f };
        _eyeL = Part(MeshKit.Sphere(0.2f, 0.4f), Mats.Face(hero, outlinePx: 2.6f), 0.95f, Vis, default);
        _eyeR = Part(MeshKit.Sphere(0.2f, 0.4f), Mats.Face(hero, outlinePx: 2.6f), 0.95f, Vis, default);
    }

    protected override void Think(float dt, float slow)
    {
        var (targetPos, _, trap) = Target();
        _igniteCd -= dt;
        switch (State)
        {
            case Slide:
                Seek(targetPos, Def.Speed * (1f - slow), dt);
                Face(targetPos, dt, 5f);
                if (GlobalPosition.DistanceTo(_lastDrop) > 1.1f)  // drop a puddle as it slides
                {
                    _lastDrop = GlobalPosition;
                    // The puddle sits 0.02 above the body position, and its size 1.3*BodyScale
                    // travels in the float argument.
                    Broadcast(0, GlobalPosition + new Vector3(0, 0.02f, 0), Vector3.Zero, 1.3f * BodyScale);
                }
                Contact = true;
                if (_igniteCd <= 0) SetState(Windup);
                break;
            case Windup:
                // Brakes while winding up
                Seek(targetPos, Def.Speed * 0.3f * (1f - slow), dt);
                // 3.2 travels as f and is passed to IgniteOil with this enemy's Id.
                if (T > 0.9f) { Broadcast(1, GlobalPosition, Vector3.Zero, 3.2f); SetState(Burn); }
                break;
            default:
                Seek(targetPos, Def.Speed * 0.6f * (1f - slow), dt);
                if (T > 1.2f) { _igniteCd = Rng.RandfRange(4.5f, 6.5f); SetState(Slide); }
                break;
        }
    }

    public override void Attack(byte attack, Vector3 a, Vector3 b, float f)
    {
        // 0: lay a puddle at the carried position. 1: ignite the puddles.
        var w = World.I;
        // Without a World there is nowhere to put puddles or fire, so both attacks do nothing.
        if (w == null) return;
        if (attack == 0) w.AddOilPuddle(Id, a, f);
        else { w.IgniteOil(Id, f); Sfx.At("ignite", a, 0, 1, 0.06f, 40f); }
    }

    protected override void Animate(float dt)
    {
        // Flat body wobbling; eye stalks swaying.
        float k = Time.GetTicksMsec() / 1000f, wob = Mathf.Sin(k * 6f) * 0.05f;
        // Wobble squashes height while widening the sides; Windup adds 0.15 to height as a visible
        // tell.
        _body.Scale = new Vector3(1f + wob, 1f - wob + (State == Windup ? 0.15f : 0), 1f - wob);
        float sway = Mathf.Sin(k * 3f) * 0.12f;
        // The right tip bobs with its own sine, so the two stalks don't move in lockstep.
        var tip1 = new Vector3(-0.35f + sway, 1.25f, -0.3f); var tip2 = new Vector3(0.35f + sway, 1.2f + Mathf.Sin(k * 4f) * 0.05f, -0.3f);
        SetHose(_stalkL, new Vector3(-0.3f, 0.45f, -0.2f), new Vector3(-0.45f, 0.9f, -0.1f), tip1);
        SetHose(_stalkR, new Vector3(0.3f, 0.45f, -0.2f), new Vector3(0.45f, 0.85f, -0.1f), tip2);
        // Eyes follow the swaying tips, 0.15 above them, so they stay on the stalk ends.
        _eyeL.Position = tip1 + new Vector3(0, 0.15f, 0); _eyeR.Position = tip2 + new Vector3(0, 0.15f, 0);
        // At a 60 percent chance per frame, Windup throws small bursts within 1 unit of the body.
        if (State == Windup && Rng.Randf() < 0.6f) Fx.Burst(GlobalPosition + new Vector3(Rng.RandfRange(-1f, 1f), 0.4f, Rng.RandfRange(-1f, 1f)), 0.6f, 2, 1, 0.2f);
    }
}
