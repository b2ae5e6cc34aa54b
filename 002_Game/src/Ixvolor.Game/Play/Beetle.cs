/*
 * An armoured enemy that closes on its target, revs a saw, charges in a straight line and is
 * stunned when the charge hits a wall. Think runs a state machine keyed by the State byte and the
 * timer T, switching phases through SetState. Animate reads the same State to set saw spin, leg
 * gait, shell shudder and face mood. Attack turns the two broadcast event codes into sound and
 * effects: 0 when a charge starts, any other code when it hits a wall. ArmourMult scales incoming
 * damage by the hit's direction and by stun.
 */
using Godot;
using System.Collections.Generic;
using Ixvolor.Core;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;

namespace Ixvolor.Game.Play
{
    // Beetle. A dome of chunky segmented shell with a saw on its back. Stand face-on and volleys
    // mostly clang off; get behind it and they land. It revs the saw and rams in a straight line,
    // and if it hits a wall it is left dazed and open.
    public partial class Beetle : Enemy
    {
        /// <summary>
        /// Recover is entered only from Charge and is handled by the default branch of Think.
        /// </summary>
        const byte Approach = 0, Windup = 1, Charge = 2, Stunned = 3, Recover = 4;

        MeshInstance3D _shell, _head, _saw;
        readonly List<MeshInstance3D> _legs = new();
        Vector3 _chargeDir;
        /// <summary>
        /// Cooldown before the next windup; it drops every Think in every state, so a new beetle
        /// waits 1.5 s.
        /// </summary>
        float _cd = 1.5f, _sawSpin;
        public override bool Iron => true;
        public override float AimHeight => 0.7f * BodyScale;
        public override float BodyRadius => 0.95f * BodyScale;

        protected override void AddCollider()
        {
            // The 90° X rotation lays the capsule's 2.4 height along the body's length, centred at
            // aim height.
            AddChild(new CollisionShape3D
            {
                Shape = new CapsuleShape3D { Radius = 0.8f * BodyScale, Height = 2.4f * BodyScale },
                Position = Vector3.Up * AimHeight, RotationDegrees = new Vector3(90, 0, 0),
            });
        }

        protected override void BuildVisual()
        {
            var shell = Mats.Toon(2.6f, false, 0, 0, 0, 0.9f);
            // The profile goes out from the centre to the rim and back to x=0 at the top, so
            // lathing it gives a closed dome.
            _shell = Part(MeshKit.Lathe(new List<Vector2>
            {
                new(0, 0), new(0.9f, 0.02f), new(1.0f, 0.25f), new(0.85f, 0.65f), new(0.45f, 0.95f), new(0, 1.02f)
            }, 20, 0.95f, 1.3f), shell, 0.58f, Vis, new Vector3(0, 0.35f, 0.15f));
            for (int i = 0; i < 10; i++)
            {
                // Ten studs on an ellipse with radii 0.82 and 1.05: stud 0 sits at (0.82, 0.45,
                // 0).
                float a = i * Mathf.Tau / 10;
                Part(MeshKit.Sphere(0.06f, 0.12f), Mats.Toon(1.6f, false, 0, 0, 0, 0.55f), 0.85f, _shell,
                    new Vector3(Mathf.Cos(a) * 0.82f, 0.45f, Mathf.Sin(a) * 1.05f));
            }
            Part(MeshKit.Extrude(new Vector2[] { new(-0.03f, 0), new(0.03f, 0), new(0.03f, 1), new(-0.03f, 1) }, 0.1f), shell, 0.2f, _shell, new Vector3(0, 0.95f, -0.6f))
                .RotationDegrees = new Vector3(-72, 0, 0);

            _head = Part(MeshKit.Sphere(0.42f, 0.84f), Mats.Face(FaceStyle.Smudge() with { Skin = new Color(0.12f, 0.12f, 0.12f), EyePos = new Vector2(0.28f, 0.18f) }, false, 2.6f),
                0.12f, Vis, new Vector3(0, 0.6f, -1.15f));
            _head.SetInstanceShaderParameter(Paint.Mood, 5f);
            FaceMesh = _head;

            _saw = Part(MeshKit.Extrude(MeshKit.Teeth(14, 0.36f, 0.55f, 0.5f), 0.06f), Mats.Toon(0, false, 0, 0.4f, 0, 0.55f), 0.8f, Vis, new Vector3(0, 1.05f, -1.45f));
            // Animate overwrites Rotation every frame with the same Y turn plus the spin on Z.
            _saw.RotationDegrees = new Vector3(0, 90, 0);
            Paint.Dangerous(_saw, 0.55f);

            // Six legs: Animate puts indices 0–2 on the −X side and 3–5 on +X.
            for (int i = 0; i < 6; i++) _legs.Add(Hose(Vis, 0.045f, 0.1f));
        }

        protected override void Think(float dt, float slow)
        {
            var (tp, _, _) = Target();
            _cd -= dt;
            switch (State)
            {
                case Approach:
                    Seek(tp, Def.Speed * (1 - slow), dt, 6);
                    Face(tp, dt, 4);
                    Contact = false;
                    float d = GlobalPosition.DistanceTo(tp);
                    // Windup needs the cooldown spent, a distance between 3 and 16, and a clear
                    // line to a point one unit above the target.
                    if (_cd <= 0 && d < 16 && d > 3 && CanSee(tp + Vector3.Up)) SetState(Windup);
                    break;
                case Windup:                                     // saw revs up
                    // Only knockback moves it sideways while it revs; gravity keeps adding 24 per
                    // second downward.
                    Velocity = new Vector3(Knock.X, Velocity.Y - 24 * dt, Knock.Z);
                    MoveAndSlide();
                    Face(tp, dt, 6);
                    // The windup lasts 0.95 s and grows when slowed: slow 0.5 gives 1.25 s.
                    if (T > 0.95f + slow * 0.6f)
                    {
                        // The direction is locked at launch and flattened before normalising, so
                        // the charge is all horizontal whatever the facing.
                        _chargeDir = -GlobalBasis.Z; _chargeDir.Y = 0; _chargeDir = _chargeDir.Normalized();
                        Broadcast(0, GlobalPosition, _chargeDir, 0);
                        SetState(Charge);
                    }
                    break;
                case Charge:
                    Contact = true;
                    float sp = 18f * (1 - slow);
                    Velocity = new Vector3(_chargeDir.X * sp, Velocity.Y - 24 * dt, _chargeDir.Z * sp);
                    MoveAndSlide();
                    bool hitWall = false;
                    for (int i = 0; i < GetSlideCollisionCount(); i++)
                    {
                        var col = GetSlideCollision(i);
                        // A contact counts as a wall when its normal is mostly horizontal (|Y| <
                        // 0.5) and it is not an Enemy, so floors and other enemies don't stun.
                        if (Mathf.Abs(col.GetNormal().Y) < 0.5f && col.GetCollider() is not Enemy) hitWall = true;
                    }
                    // A charge that hits no wall for 1.4 s ends in Recover instead.
                    if (hitWall)
                    {
                        SetState(Stunned);
                        // Event code 1 at a point 1.5 units ahead, which Attack plays as a clang.
                        World.I?.BroadcastAttack(this, 1, GlobalPosition + _chargeDir * 1.5f, Vector3.Zero, 0f);
                    }
                    else if (T > 1.4f) SetState(Recover);
                    break;
                case Stunned:
                    Contact = false;
                    Velocity = new Vector3(Knock.X, Velocity.Y - 24 * dt, Knock.Z);
                    MoveAndSlide();
                    // After 1.6 s dazed it gets a 2.5 s cooldown before it can wind up again.
                    if (T > 1.6f) { _cd = 2.5f; SetState(Approach); }
                    break;
                default:
                    Contact = false;
                    // Brakes horizontal speed at 30 units/s² while gravity still acts.
                    Velocity = Velocity.MoveToward(new Vector3(0, Velocity.Y - 24 * dt, 0), 30 * dt);
                    MoveAndSlide();
                    if (T > 0.7f) { _cd = Rng.RandfRange(2, 3.2f); SetState(Approach); }
                    break;
            }
        }

        // Armour only counts against hits from the front arc; from behind and above, everything lands.
        public float ArmourMult(Vector3 hitDir)
        {
            // A stunned beetle takes 1.25× damage from every direction.
            if (State == Stunned) return 1.25f;
            var back = -GlobalBasis.Z;
            // -GlobalBasis.Z is the facing used for the charge. A hit straight into the face has
            // dot −1 and gives 0.25; from behind, dot +1 gives 1.
            return hitDir.Dot(back) < -0.35f ? 0.25f : 1f;
        }

        public override void Attack(byte attack, Vector3 a, Vector3 b, float f)
        {
            if (attack == 0)
            {
                Sfx.At("saw_rev", a, 2f, 1f, 0.06f, 40, 25);
                Fx.Puff(a + Vector3.Up * 0.5f, 1.4f, 1, 0, 0.5f);
            }
            else
            {
                Sfx.At("clang", a, 2f, 1f, 0.06f, 40, 25);
                Fx.Burst(a + Vector3.Up, 2.5f, 0, 0, 0.35f);
                Fx.Word(a + Vector3.Up * 2, "CLANG!");
            }
        }

        protected override void Animate(float dt)
        {
            float t = Time.GetTicksMsec() / 1000f;
            // Spin rate in radians per second for each state.
            float spin = State == Windup ? 30 : State == Charge ? 40 : State == Stunned ? 2 : 10;
            _sawSpin += dt * spin;
            _saw.Rotation = new Vector3(0, Mathf.Pi / 2, _sawSpin);
            _saw.SetInstanceShaderParameter(Paint.Danger, State is Windup or Charge ? 1 : 0.5f);

            // legs scrabble under the shell
            float rate = State == Charge ? 26 : State == Approach ? 12 : State == Windup ? 6 : 0;
            for (int i = 0; i < 6; i++)
            {
                int side = i < 3 ? -1 : 1;
                float z = -0.6f + (i % 3) * 0.6f;
                // Each leg's phase is offset by 2.1 rad, so the legs never step together.
                float ph = t * rate + i * 2.1f;
                var hip = new Vector3(side * 0.7f, 0.45f, z);
                // The foot lifts only on the positive half of the sine, up to 0.2; rate 0 in
                // Stunned and Recover freezes the gait.
                var foot = new Vector3(side * 1.3f, 0.02f + Mathf.Max(0, Mathf.Sin(ph)) * 0.2f, z + Mathf.Cos(ph) * 0.18f);
                // The middle point is the knee, raised above and outside the hip.
                SetHose(_legs[i], hip, new Vector3(side * 1.25f, 0.75f, z), foot);
            }

            if (State == Windup)
            {
                // shell shudders and a vent puffs; a warning to run
                _shell.Position = new Vector3(Mathf.Sin(t * 60) * 0.03f, 0.35f, 0.15f);
                // GlobalBasis.Z points behind the facing, so the puff comes out the rear on about
                // half the frames.
                if (Rng.Randf() < 0.5f) Fx.Puff(GlobalPosition + GlobalBasis.Z * 1.2f, 0.7f, 1, 0, 0.4f);
            }
            else _shell.Position = new Vector3(0, 0.35f, 0.15f);

            // squint while dazed
            if (State == Stunned) _head.SetInstanceShaderParameter(Paint.Mood, 3f);
            else if (T < 0.1f) _head.SetInstanceShaderParameter(Paint.Mood, 5f);
        }
    }
}
