using System.Collections.Generic;
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;

namespace Ixvolor.Game.Play;

/// <summary>
/// Flies every shot in the room, one step each physics frame: the local player's own (which report
/// their hits to the host), a friend's (cosmetic: they only fly) and the enemies' tar (which hurts the
/// local player).
/// </summary>
public partial class Projectiles : Node3D
{
    /// <summary>One shot in flight.</summary>
    private sealed class Shot
    {
        public ShotSpec Spec;
        public Node3D Node = null!;
        public Vector3 Pos, Vel, Offset, StuckAt;
        public float Age, Travel, Fuse;
        public bool Report, Loud, Ghost, Hostile, Resting, Bounced, Dead;
        public string By = "";
        public Enemy? Stuck;
        public readonly HashSet<Enemy> Hit = new();
    }

    private readonly List<Shot> _shots = new();
    private readonly RandomNumberGenerator _rng = new();

    /// <summary>Drops every shot (the room is going away).</summary>
    public void Clear()
    {
        foreach (var s in _shots) s.Node.QueueFree();
        _shots.Clear();
    }

    /// <summary>A shot of the local player's: it flies from the eye, is drawn from the muzzle and reports
    /// what it hits. Of a handful fired together only the loud one (local) plays its impact sounds.</summary>
    public void Fire(ShotSpec spec, Vector3 eye, Vector3 dir, Vector3 muzzle, bool local = true, bool ghost = false)
    {
        if (spec.Kind == ShotKind.SeedPod && spec.Radius <= 0f) spec.Radius = 2.5f;   // the rose hip's pod bursts
        var s = Add(spec, eye, dir * spec.Speed, muzzle - eye);
        s.Report = true; s.Loud = local; s.Ghost = ghost;
    }

    /// <summary>What a friend's shot looks like here: it flies, bounces and bursts, and hurts nothing.</summary>
    public void FireCosmetic(ShotSpec spec, Vector3 hand, Vector3 dir) => Add(spec, hand, dir * spec.Speed, Vector3.Zero).Loud = true;

    /// <summary>An enemy's shot: it hurts the local player if it meets them.</summary>
    public void FireEnemy(ShotKind kind, Vector3 from, Vector3 vel, float dmg, float gravity, string by)
    {
        var s = Add(new ShotSpec { Kind = kind, Damage = dmg, Speed = vel.Length(), Gravity = gravity }, from, vel, Vector3.Zero);
        s.Hostile = true; s.Loud = true; s.By = by;
    }

    /// <summary>Sets off every acorn of the local player's still waiting on its fuse; returns how many went off.</summary>
    public int DetonateMine()
    {
        int n = 0;
        foreach (var s in _shots.ToArray())
            if (s.Report && !s.Dead && s.Spec.Radius > 0f && (s.Spec.Fuse > 0f || s.Stuck != null)) { Pop(s); n++; }
        return n;
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        for (int i = 0; i < _shots.Count; i++) Step(_shots[i], dt);
        for (int i = _shots.Count - 1; i >= 0; i--)
            if (_shots[i].Dead) { _shots[i].Node.QueueFree(); _shots.RemoveAt(i); }
    }

    private Shot Add(ShotSpec spec, Vector3 at, Vector3 vel, Vector3 offset)
    {
        var s = new Shot { Spec = spec, Pos = at, Vel = vel, Offset = offset, Fuse = spec.Fuse, Node = Look(spec) };
        AddChild(s.Node);
        s.Node.GlobalPosition = at + offset;
        _shots.Add(s);
        return s;
    }

    /// <summary>A shot born of another (splinters, splits, clusters): it reports as its parent does.</summary>
    private Shot Child(Shot s, ShotSpec spec, Vector3 at, Vector3 vel)
    {
        var c = Add(spec, at, vel, Vector3.Zero);
        c.Report = s.Report; c.Ghost = s.Ghost;
        c.Hit.UnionWith(s.Hit);
        return c;
    }

    private void Step(Shot s, float dt)
    {
        if (s.Dead) return;
        s.Age += dt;
        if (s.Fuse > 0f) { if ((s.Fuse -= dt) <= 0f) { Pop(s); return; } }
        else if (s.Age > 3f) { s.Dead = true; return; }
        if (s.Stuck != null)
        {
            if (GodotObject.IsInstanceValid(s.Stuck) && !s.Stuck.Dead) s.Pos = s.Stuck.GlobalPosition + s.StuckAt;
            Place(s, dt);
            return;
        }
        if (s.Resting) { Place(s, dt); return; }

        s.Vel += Vector3.Down * s.Spec.Gravity * dt;
        Vector3 a = s.Pos, b = s.Pos + s.Vel * dt;
        if (s.Hostile)
        {
            var p = World.I.Local;
            if (p != null && p.Life == LifeState.Alive && p.Center.DistanceTo(a.Lerp(b, SegT(a, b, p.Center))) < 0.7f)
            {
                p.Hurt(s.Spec.Damage, a, s.By);
                Splash(s, b);
                return;
            }
        }

        // what the step meets first: an enemy's body or the world
        float best = 2f; Enemy? hitE = null; Vector3 normal = Vector3.Up;
        float pad = s.Spec.Big ? 0.25f : 0.1f;
        if (!s.Hostile)
            foreach (var e in World.I.Enemies.Values)
            {
                if (e.Dead || s.Hit.Contains(e)) continue;
                float t = SegT(a, b, e.AimPoint);
                if (t < best && a.Lerp(b, t).DistanceTo(e.AimPoint) < e.BodyRadius + pad) { best = t; hitE = e; }
            }
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(PhysicsRayQueryParameters3D.Create(a, b, s.Hostile ? 1u : 1u | 1u << 2));
        if (hit.Count > 0)
        {
            var at = (Vector3)hit["position"];
            float t = a.DistanceTo(at) / Mathf.Max(a.DistanceTo(b), 1e-4f);
            var e = Enemy.From((GodotObject)hit["collider"]);
            if (t < best && e == null) { best = t; hitE = null; normal = (Vector3)hit["normal"]; }
            else if (t < best && !e!.Dead && !s.Hit.Contains(e)) { best = t; hitE = e; }
        }

        if (best > 1f) { s.Travel += a.DistanceTo(b); s.Pos = b; Place(s, dt); return; }
        Vector3 point = a.Lerp(b, best);
        s.Travel += a.DistanceTo(point);
        s.Pos = point;
        if (s.Hostile) Splash(s, point);
        else if (hitE != null) HitEnemy(s, hitE, point);
        else HitWorld(s, point, normal);
        if (!s.Dead) Place(s, dt);
    }

    private void HitEnemy(Shot s, Enemy e, Vector3 point)
    {
        s.Hit.Add(e);
        if (s.Spec.Sticky)
        {
            // thistledown bursts a second later, a sappy acorn a moment later
            s.Stuck = e; s.StuckAt = point - e.GlobalPosition;
            s.Fuse = s.Spec.Fuse > 0f ? Mathf.Min(s.Fuse, 0.6f) : 1f;
            if (s.Loud) Sfx.At("sap", point, -10f, 1.3f, 0.1f);
            return;
        }
        if (s.Spec.Radius > 0f) { Pop(s, e); return; }
        Deal(s, e, point, Damage(s));
        if (s.Spec.Splinter)
        {
            var sp = s.Spec; sp.Kind = ShotKind.Shrapnel; sp.Splinter = false; sp.Damage *= 0.5f; sp.Ricochet = 0; sp.Pierce = 0;
            Vector3 d = s.Vel.Normalized(), side = d.Cross(Mathf.Abs(d.Y) > 0.98f ? Vector3.Right : Vector3.Up).Normalized();
            for (int k = -1; k <= 1; k += 2) Child(s, sp, point, (d + side * 0.35f * k).Normalized() * sp.Speed * 0.8f);
        }
        if (s.Spec.Pierce > 0) { s.Spec.Pierce--; return; }
        if (s.Spec.Ricochet > 0 && Ricochet(s, e)) return;
        if (!s.Report) Fx.Burst(point, 0.4f, 0, 0, 0.15f);
        s.Dead = true;
    }

    private void HitWorld(Shot s, Vector3 point, Vector3 normal)
    {
        if (s.Spec.Fuse > 0f)
        {
            // a lobbed acorn bounces, then lies waiting on its fuse
            if (s.Spec.Bounces > 0 && s.Vel.Length() > 2f)
            {
                s.Spec.Bounces--;
                s.Spec.Damage *= 1f + s.Spec.BounceGrow;
                s.Vel = (s.Vel - normal * 2f * s.Vel.Dot(normal)) * 0.6f;
                s.Pos = point + normal * 0.05f;
                if (s.Spec.Split && !s.Bounced)
                {
                    s.Spec.Split = false;
                    Vector3 side = s.Vel.Cross(Vector3.Up).Normalized() * s.Vel.Length() * 0.35f;
                    Child(s, s.Spec, s.Pos, s.Vel + side);
                    Child(s, s.Spec, s.Pos, s.Vel - side);
                }
                s.Bounced = true;
                if (s.Loud) Sfx.At("boing", point, -14f, 1.4f, 0.1f);
            }
            else { s.Resting = true; s.Vel = Vector3.Zero; s.Pos = point + normal * 0.12f; }
            return;
        }
        if (s.Spec.Radius > 0f) { Pop(s); return; }
        if (s.Spec.Ricochet > 0 && Ricochet(s, null)) { s.Pos = point + normal * 0.05f; return; }
        Fx.Puff(point, 0.3f, 1, 0, 0.3f);
        s.Dead = true;
    }

    /// <summary>Turns the shot toward the nearest other enemy; false if there is none in reach.</summary>
    private bool Ricochet(Shot s, Enemy? except)
    {
        var next = World.I.NearestEnemy(s.Pos, 20f, except);
        if (next == null) return false;
        s.Spec.Ricochet--;
        s.Vel = (next.AimPoint - s.Pos).Normalized() * s.Vel.Length();
        return true;
    }

    /// <summary>The shot goes off: a blast for acorns and pods (with the direct bonus on what it struck),
    /// a burst on the stuck enemy for thistledown. Cluster acorns scatter three little ones.</summary>
    private void Pop(Shot s, Enemy? direct = null)
    {
        if (s.Dead) return;
        s.Dead = true;
        direct ??= s.Stuck;
        if (direct != null && (!GodotObject.IsInstanceValid(direct) || direct.Dead)) direct = null;
        Vector3 at = s.Pos;
        if (s.Spec.Radius <= 0f)
        {
            Fx.Puff(at, 0.5f, 1, 0, 0.35f);
            if (direct != null) Deal(s, direct, at, Damage(s));
            return;
        }
        float r = s.Spec.Radius * (s.Spec.Big ? 1.3f : 1f);
        Fx.Burst(at, r * 1.1f, 0, 0, 0.3f);
        Fx.Puff(at, r * 0.7f, 1, 0, 0.6f, Vector3.Up * 2f);
        if (s.Loud) Sfx.At("pop_big", at, 0f, 1f, 0.08f);
        if (s.Report)
        {
            if (direct != null && s.Spec.DirectMult > 1f) Deal(s, direct, at, s.Spec.Damage * (s.Spec.DirectMult - 1f));
            World.I.AreaHit(at, r, s.Spec.Damage, s.Spec.HitKind, true, 8f, 4f);
        }
        if (!s.Spec.Cluster) return;
        var mini = s.Spec;
        mini.Kind = ShotKind.MiniAcorn; mini.Damage *= 0.4f; mini.Radius *= 0.5f; mini.Bounces = 1;
        mini.Cluster = mini.Split = mini.Sticky = false; mini.DirectMult = 1f;
        for (int i = 0; i < 3; i++)
        {
            mini.Fuse = 0.5f + _rng.Randf() * 0.3f;
            float a = i * Mathf.Tau / 3 + _rng.Randf();
            Child(s, mini, at + Vector3.Up * 0.3f, new Vector3(Mathf.Cos(a) * 4f, 6f, Mathf.Sin(a) * 4f));
        }
    }

    /// <summary>Reports a direct hit of the local player's to the host.</summary>
    private void Deal(Shot s, Enemy e, Vector3 point, float dmg)
    {
        if (!s.Report) return;
        Vector3 dir = s.Vel.LengthSquared() > 0.01f ? s.Vel.Normalized() : Vector3.Forward;
        World.I.LocalHit(e, dmg, s.Spec.HitKind, s.Spec.Heavy, point, dir, s.Spec.Heavy ? 4f : 1.5f);
        if (!s.Ghost && s.Spec.HitKind == HitKind.Primary) World.I.Local?.Gun.OnPrimaryHit();
    }

    /// <summary>Damage after falloff: full to Falloff metres, then down to a quarter.</summary>
    private static float Damage(Shot s) =>
        s.Spec.Falloff > 0f ? s.Spec.Damage * Mathf.Clamp(2f - s.Travel / s.Spec.Falloff, 0.25f, 1f) : s.Spec.Damage;

    /// <summary>Tar meets something: a dark splat.</summary>
    private static void Splash(Shot s, Vector3 at)
    {
        Fx.Puff(at, 0.8f, 1, 1, 0.5f);
        if (s.Loud) Sfx.At("pop", at, -8f, 0.8f, 0.1f);
        s.Dead = true;
    }

    private static float SegT(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float l = ab.LengthSquared();
        return l > 1e-8f ? Mathf.Clamp((p - a).Dot(ab) / l, 0f, 1f) : 0f;
    }

    /// <summary>Moves the mesh: drawn from the muzzle at first, pointing where it flies (acorns tumble).</summary>
    private static void Place(Shot s, float dt)
    {
        s.Offset = s.Offset.MoveToward(Vector3.Zero, dt * 6f);
        s.Node.GlobalPosition = s.Pos + s.Offset;
        if (s.Spec.Kind is ShotKind.Acorn or ShotKind.MiniAcorn)
        {
            if (!s.Resting && s.Stuck == null) s.Node.Rotation = new Vector3(s.Age * 9f, s.Age * 5f, 0f);
        }
        else if (s.Vel.LengthSquared() > 0.01f)
        {
            Vector3 d = s.Vel.Normalized();
            s.Node.Basis = Basis.LookingAt(d, Mathf.Abs(d.Y) > 0.98f ? Vector3.Right : Vector3.Up);
        }
    }

    // ---------------------------------------------------------------- looks
    private static Node3D Look(ShotSpec spec)
    {
        var root = new Node3D { Name = spec.Kind.ToString() };
        switch (spec.Kind)
        {
            case ShotKind.Acorn:
            case ShotKind.MiniAcorn:
                root.AddChild(WeaponModels.Acorn(false, spec.Kind == ShotKind.Acorn ? 1.1f : 0.6f));
                break;
            case ShotKind.Thorn:
            case ShotKind.Shrapnel:
                Part(root, ThornMesh(), Mats.Toon(2f), 0.22f, spec.Big ? 1.6f : spec.Kind == ShotKind.Shrapnel ? 0.6f : 1f).RotationDegrees = new Vector3(-90f, 0f, 0f);
                break;
            case ShotKind.Seed:
                Part(root, ThornMesh(), Mats.Toon(1.6f), 0.35f, 0.5f).RotationDegrees = new Vector3(-90f, 0f, 0f);
                Part(root, MeshKit.Sphere(0.07f, 0.1f, 10, 5), Mats.Toon(1.6f), 0.92f).Position = new Vector3(0f, 0f, 0.08f);
                break;
            case ShotKind.SeedPod:
                Paint.TrueColor(Part(root, MeshKit.Blob(0.16f, 0.2f, 7), Mats.Toon(2.2f), 0.45f), new Color(0.7f, 0.25f, 0.2f));
                break;
            case ShotKind.Ghost:
                Paint.Helpful(Part(root, MeshKit.Sphere(0.14f, 0.28f, 12, 6), Mats.Toon(0f, false, 0f, 2f), 0.95f));
                break;
            case ShotKind.Tar:
                Paint.Dangerous(Part(root, MeshKit.Blob(0.22f, 0.25f, 11), Mats.Toon(2.2f), 0.05f), 0.5f);
                break;
            default: // Spark
                Part(root, MeshKit.Sphere(0.06f, 0.12f, 8, 4), Mats.Toon(0f, false, 0f, 2f), 1f);
                break;
        }
        return root;
    }

    private static ArrayMesh ThornMesh() => MeshKit.Lathe(new List<Vector2> {
        new Vector2(0f, -0.1f), new Vector2(0.035f, -0.08f), new Vector2(0.02f, 0.05f), new Vector2(0f, 0.16f) }, 8);

    private static MeshInstance3D Part(Node3D parent, Mesh mesh, Material mat, float grey, float scale = 1f)
    {
        var m = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Scale = Vector3.One * scale, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        Paint.Grey(m, grey);
        parent.AddChild(m);
        return m;
    }
}
