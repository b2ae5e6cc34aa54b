/*
 * Base class for bosses. It keeps a list of hazards created through AddHazard, and every frame
 * _Process ages each hazard, moves or scales its visual node, and tests the local player against a
 * shape that depends on the hazard's kind. Hazards that have expired are removed, and their nodes
 * are freed. The five kinds are an expanding ring, a sweeping arc, a rolling log, a fog cone and a
 * delayed slam mark. Die frees every live hazard before the boss squashes flat and queues itself
 * for freeing.
 */
using Godot;
using System.Collections.Generic;
using System;
using Core = Ixvolor.Core;

namespace Ixvolor.Game.Play;

using Ixvolor.Core.Run;
using Game.Art;
using Game.Audio;

/// <summary>A boss: has a weak point and spawns telegraphed hazards (rings, arcs, rolling logs,
/// fog, slam marks) that it updates each frame. Subclasses add their own windows and parts.</summary>
public abstract partial class BossEnemy : Enemy
{
    public abstract Vector3 WeakPoint { get; }                 // local-space hittable bit
    public int Phase = 1;
    protected readonly List<Hazard> Hazards = [];

    /// <summary>
    /// Never less than 1, even when World.I is missing or reports a party size of zero or less.
    /// </summary>
    protected int Party => Math.Max(1, World.I?.PartySize ?? 1);
    protected int Extra => Scaling.BossPatterns(Party);

    /// <summary>
    /// A and B are positions or directions, depending on Kind. F is the per-kind tuning value.
    /// Damage is applied only to the local player.
    /// </summary>
    protected sealed class Hazard
    {
        public int Kind;                 // 0 ring, 1 arc, 2 log, 3 fog, 4 hand-marks
        public Vector3 A, B;
        public float F;                  // speed/length/width/duration, by kind
        /// <summary>
        /// AddHazard starts Life at 1. Each kind sets it to 0 to expire. Age above 12 seconds also
        /// removes the hazard, whatever its kind.
        /// </summary>
        public float Age, Life;
        /// <summary>
        /// Counts down each frame and blocks damage while above zero. Kind 4 instead sets it to -2
        /// as its "already slammed" flag.
        /// </summary>
        public float Hit;                // re-hit gap
        public Node3D Node;
        public float Dmg;
    }

    protected override void AddCollider()
    {
        // The capsule is centred at AimHeight with total height 2.2×AimHeight, so it spans from
        // -0.1×AimHeight to 2.1×AimHeight.
        var shape = new CollisionShape3D { Shape = new CapsuleShape3D { Radius = BodyRadius, Height = AimHeight * 2.2f }, Position = Vector3.Up * AimHeight };
        AddChild(shape);
    }

    public virtual bool WeakOpen => false;

    public override void _Process(double delta)
    {
        base._Process(delta);
        float dt = (float)delta;
        var p = World.I?.Local;
        // The loop runs backwards so that RemoveAt(i) at the end of an iteration doesn't skip the
        // next hazard.
        for (int i = Hazards.Count - 1; i >= 0; i--)
        {
            var h = Hazards[i];
            // grow/slide
            h.Age += dt;
            if (h.Hit > 0) h.Hit -= dt;
            bool hurt = false;
            switch (h.Kind)
            {
                case 0: // ground ring, expanding
                    // The radius grows linearly with age. With F=8, the ring is 16 wide at 2 s and
                    // expires after 34/8 = 4.25 s. A hit needs the player within 0.9 of the ring
                    // edge and less than 0.85 above its base, so jumping clears it.
                    float r = h.Age * h.F;
                    if (h.Node != null) h.Node.Scale = new Vector3(r, 1, r);
                    if (p != null && p.Life == LifeState.Alive && h.Hit <= 0)
                    {
                        var d = new Vector2(p.GlobalPosition.X - h.A.X, p.GlobalPosition.Z - h.A.Z).Length();
                        if (Mathf.Abs(d - r) < 0.9f && p.GlobalPosition.Y - h.A.Y < 0.85f) hurt = true;
                    }
                    if (r > 34) h.Life = 0;
                    break;
                case 1: // rotating arc, length h.F, center h.A, start dir h.B, sweeps 2.2 rad over 0.8s
                    {
                        // The arc sweeps from -1.1 to +1.1 rad around B over 0.8 s. It only
                        // damages during the sweep, and it lingers until 1 s before it is removed.
                        float sweepT = Mathf.Clamp(h.Age / 0.8f, 0, 1);
                        float ang = Mathf.Lerp(-1.1f, 1.1f, sweepT);
                        var dirv = h.B.Rotated(Vector3.Up, ang);
                        if (h.Node != null) { h.Node.GlobalPosition = h.A + dirv * h.F * 0.5f + Vector3.Up * 0.6f; h.Node.LookAt(h.A + dirv * h.F + Vector3.Up * 0.6f, Vector3.Up); }
                        if (p != null && p.Life == LifeState.Alive && h.Hit <= 0 && sweepT < 1)
                        {
                            var d = p.GlobalPosition - h.A; d.Y = 0;
                            // ana is the signed angle from B to the player's horizontal offset.
                            // Its negation is compared with the current sweep angle, with a
                            // tolerance of 0.25 rad, inside reach F.
                            float ana = Mathf.Atan2(d.Cross(h.B).Y, d.Dot(h.B));
                            if (d.Length() < h.F && Mathf.Abs(-ana - ang) < 0.25f && p.GlobalPosition.Y - h.A.Y < 1f) hurt = true;
                        }
                        if (h.Age > 1f) h.Life = 0;
                        break;
                    }
                case 2: // log barrel: rolls along B dir from A at 9 m/s
                    {
                        var pos = h.A + h.B * (h.Age * 9f);
                        // The inner child spins by distance travelled divided by 0.8, the log's
                        // lathe radius, so it rolls without sliding. The yaw aims local Z along B,
                        // which leaves the log lying across the path.
                        if (h.Node != null) { h.Node.GlobalPosition = pos + Vector3.Up * 0.8f; h.Node.Rotation = new Vector3(0, Mathf.Atan2(h.B.X, h.B.Z), 0); h.Node.GetChild<Node3D>(0).Rotation = new Vector3(h.Age * 9f / 0.8f, 0, 0); }
                        if (p != null && p.Life == LifeState.Alive && h.Hit <= 0)
                        {
                            var d = p.GlobalPosition - pos; d.Y = 0;
                            var perp = h.B.Cross(Vector3.Up);
                            // The hit box is 1 m either side of the log centre along B, and half
                            // of F either side across it. The height check uses the player's world
                            // Y, not a value relative to A.
                            if (Mathf.Abs(d.Dot(h.B)) < 1f && Mathf.Abs(d.Dot(perp)) < h.F * 0.5f && p.GlobalPosition.Y < 1.3f) hurt = true;
                        }
                        // Distance is measured from the world origin. With no World the limit is
                        // 40+4 = 44 m.
                        if (pos.Length() > (World.I?.ArenaRadius ?? 40) + 4) h.Life = 0;
                        break;
                    }
                case 3: // fog blast: (origin h.A, unit dir h.B, lasts h.F seconds)
                    if (h.Age < h.F)
                    {
                        // There is a 60% chance of a puff each frame, placed 1–7 m down the cone
                        // and drifting along B.
                        if (Rng.Randf() < 0.6f) Fx.Puff(h.A + h.B * Rng.RandfRange(1, 7) + Vector3.Up * Rng.RandfRange(-0.4f, 0.4f), 1.4f, 2, 1, 0.5f, h.B * 6f);
                        if (p != null && p.Life == LifeState.Alive && h.Hit <= 0)
                        {
                            var d = p.Center - h.A;
                            // The cone is measured from the player's Center: within 8 m and within
                            // 22° of B.
                            if (d.Length() < 8f && Mathf.RadToDeg(d.AngleTo(h.B)) < 22f) hurt = true;
                        }
                    }
                    else h.Life = 0;
                    break;
                case 4: // hand mark: target circle grows over h.F seconds, then slams once
                    {
                        // The mark reaches its full scale of 5 exactly when Age equals F, matching
                        // the 5.5 m slam radius below.
                        if (h.Node != null) h.Node.Scale = Vector3.One * Mathf.Min(1f, h.Age / h.F) * 5f;
                        // Setting Hit to -2 makes the slam fire only once. Its damage bypasses the
                        // shared hurt path and the re-hit gap.
                        if (h.Age >= h.F && h.Hit > -1)
                        {
                            h.Hit = -2;
                            Fx.Burst(h.A + Vector3.Up * 0.3f, 10, 1, 1, 0.45f);
                            Fx.Puff(h.A, 5, 1, 0, 0.7f, default);
                            Sfx.At("slam", h.A, 4f);
                            p?.Shake(0.6f);
                            if (p != null && p.Life == LifeState.Alive && p.GlobalPosition.DistanceTo(h.A) < 5.5f && p.GlobalPosition.Y - h.A.Y < 1) p.Hurt(h.Dmg, h.A, Core.Names.Of(Kind), Iron);
                            h.Life = 0;
                        }
                        break;
                    }
            }
            // The re-hit gap of 0.6 s starts only if Hurt reports that damage landed.
            if (hurt && p != null && p.Hurt(h.Dmg, h.A, Core.Names.Of(Kind), Iron)) h.Hit = 0.6f;
            // The node is freed together with its hazard, so nothing stays in the level.
            if (h.Life <= 0 || h.Age > 12f) { h.Node?.QueueFree(); Hazards.RemoveAt(i); }
        }
    }

    /// <summary>Hazard kinds for the steam attacks: a rising column rings out, a spray is a fog cone, a hop's landing pool is a slam mark.</summary>
    protected static class HazardKind { public const int SteamColumn = 0, SteamCone = 3, SteamPool = 4; }

    /// <summary>
    /// Builds the visual for kinds 0, 1, 2 and 4 under the level root. Kind 3 gets no node and
    /// shows only through the puffs spawned in _Process. The returned Hazard lets the caller tweak
    /// its fields.
    /// </summary>
    protected Hazard AddHazard(int kind, Vector3 a, Vector3 b, float f, float dmg)
    {
        var h = new Hazard { Kind = kind, A = a, B = b, F = f, Life = 1f, Dmg = dmg };
        var root = World.I?.LevelRoot;
        switch (kind)
        {
            case 0: // ground ring
                // The lathe profile has a radius of about 1, so the Scale of r set in _Process
                // gives a world radius of roughly r.
                var ringMi = new MeshInstance3D { Mesh = Art.MeshKit.Cached("steamring", () => Art.MeshKit.Lathe(new() { new(0.92f, 0), new(1f, 0), new(1.02f, 0.4f), new(0.99f, 0.8f), new(0.95f, 0.8f), new(0.94f, 0.4f) }, 48)), MaterialOverride = Art.Mats.Toon(2.6f, glow: 0.4f, rim: 0.3f) };
                Art.Paint.Dangerous(Art.Paint.Grey(ringMi, 0.92f), 0.45f);
                h.Node = new Node3D(); h.Node.AddChild(ringMi);
                root?.AddChild(h.Node); h.Node.GlobalPosition = a;
                break;
            case 1: // steam arc around a (centre of arc region) pointing b
                h.Node = new Node3D();
                // This node is positioned and aimed every frame in _Process, so its spawn position
                // isn't set here.
                var arcMi = new MeshInstance3D { Mesh = Art.MeshKit.Extrude(Art.MeshKit.Teeth(20, 1f, 1.3f, 0.5f), 0.12f), MaterialOverride = Art.Mats.Toon(2.4f, glow: 0.5f, rim: 0.55f) };
                Art.Paint.Dangerous(Art.Paint.Grey(arcMi, 0.85f), 0.6f); arcMi.RotationDegrees = new Vector3(90, 0, 0);
                h.Node.AddChild(arcMi);
                root?.AddChild(h.Node);
                break;
            case 2: // log barrel
                h.Node = new Node3D();
                var rollParent = new Node3D();
                // The lathe profile spans -f/2 to f/2 along its axis, so the log's length equals
                // F, the same width the hit test uses.
                var logMi = new MeshInstance3D { Mesh = Art.MeshKit.Cached($"log{f:0}", () => Art.MeshKit.Lathe(new() { new(0, -f / 2), new(0.8f, -f / 2 + 0.01f), new(0.85f, 0), new(0.8f, f / 2 - 0.01f), new(0, f / 2) }, 14)), MaterialOverride = Art.Mats.Toon(2.6f, rim: 1f) };
                Art.Paint.Grey(logMi, 0.4f); logMi.RotationDegrees = new Vector3(0, 0, 90);
                rollParent.AddChild(logMi); h.Node.AddChild(rollParent);
                root?.AddChild(h.Node);
                break;
            case 4: // hand-spread target mark (under a player)
                var markMi = new MeshInstance3D { Mesh = Art.MeshKit.Cached("slammark", () => Art.MeshKit.Lathe(new() { new(0.85f, 0), new(1f, 0), new(1f, 0.02f), new(0.85f, 0.02f) }, 32)), MaterialOverride = Art.Mats.Toon(0, glow: 0.8f, rim: 0.55f) };
                Art.Paint.Dangerous(Art.Paint.Grey(markMi, 0.1f), 0.9f); h.Node = new Node3D(); h.Node.AddChild(markMi);
                // Hit starts at 0 so that the Hit > -1 guard in _Process allows exactly one slam.
                root?.AddChild(h.Node); h.Node.GlobalPosition = a + Vector3.Up * 0.05f; h.Hit = 0; // re-hit gap starts post-fall
                break;
        }
        Hazards.Add(h); return h;
    }

    // Pops the boss. Clears all live hazards first — a pop mid-slam shouldn't leave anything flying.

    public override void Die(Vector3 at)
    {
        // Popped makes repeated calls to Die do nothing.
        if (Popped) return;
        Popped = true;
        foreach (var h in Hazards) h.Node?.QueueFree();
        Hazards.Clear();
        // Clearing the collision layer stops further hits during the death animation.
        Dead = true; CollisionLayer = 0;

        // ten puffs scattered around the body, drifting upward
        for (int i = 0; i < 10; i++) Fx.Puff(AimPoint + new Vector3(Rng.RandfRange(-3, 3), Rng.RandfRange(-1, 3), Rng.RandfRange(-3, 3)), Rng.RandfRange(3, 5), 0, i % 2, 1.2f, Vector3.Up * 3f);
        Fx.Burst(AimPoint, 12);
        Fx.Word(AimPoint + Vector3.Up * 3, Kind == Core.EnemyKind.Chopper ? "TIMBER!" : "PFFFFT!", 2.4f);
        Sfx.At("boss_pop", AimPoint, 6f); World.I?.Local?.Shake(0.8f);
        var tw = CreateTween();
        // Squashes to 1.3×0.05×1.3 of the body scale over 0.6 s, then the callback frees the boss.
        tw.TweenProperty(Vis, "scale", new Vector3(1.3f, 0.05f, 1.3f) * BodyScale, 0.6).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.In);
        tw.TweenCallback(Callable.From(QueueFree));
    }

    /// <summary>
    /// The subtitle is shown for 2.6 s. Choppers use the "murk" voice and every other kind uses
    /// "gaffer".
    /// </summary>
    protected void Bark(string line) { Main.I.Hud?.Subtitle(Core.Names.Of(Kind), line, 2.6f); Voice.Speak(Kind == Core.EnemyKind.Chopper ? "murk" : "gaffer", line); }
}
