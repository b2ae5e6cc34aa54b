/*
 * An abstract enemy body that runs in one of two modes chosen in Init. On the host, HostTick
 * applies knock and gravity and hands control to the subclass's Think, which steers with Seek,
 * Face, Separation and Target. On clients, OnSnapshot stores the replicated pose and state, and
 * _Process eases the body toward it. _Process runs in both modes: it copies status and Hp from S
 * when S exists, fades the hit flash, shows ice while frozen and steps Animate at a fixed rate.
 * Die plays the pop effects once and frees the node.
 */
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Combat;
using Ixvolor.Core.Content;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;

namespace Ixvolor.Game.Play;

/// <summary>Base enemy. Host owns the brain and serialises to the wire; clients puppet the resulting snapshots. One instance does double duty – <see cref="Init"/> chooses server-authoritative or puppet mode.</summary>
public abstract partial class Enemy : CharacterBody3D
{
    /// <summary>
    /// Mixed into the RNG seed and into the ice blob mesh, so each enemy gets its own random
    /// sequence and ice shape.
    /// </summary>
    public int Id;
    public EnemyKind Kind;
    public bool Elite;
    public bool Puppet;
    public float MaxHp, Hp;
    public float BodyScale = 1f;
    public float Dmg = 10f;

    /// <summary>
    /// Die sets both flags together. Popped stops a second Die from running. Dead stops HostTick
    /// and puppet easing, and it keeps this enemy out of other enemies' Separation.
    /// </summary>
    public bool Dead, Popped;

    // --- behaviour state ---------------------------------------------------
    public EnemyState S;
    /// <summary>Replicated state. State: kind-specific phase. Status: status bits. Contact: host's last touch test. HurtCount: bumped per hit.</summary>
    public byte State;
    /// <summary>
    /// _Process overwrites this every frame from S when S exists. When S is null, it keeps the
    /// value last set by OnSnapshot.
    /// </summary>
    public byte Status;
    public bool Contact;
    /// <summary>
    /// A wrapping counter. Clients only check whether it changed, so a wrap from 255 to 0 still
    /// counts as a new hit.
    /// </summary>
    public byte HurtCount;

    /// <summary>
    /// While set, HostTick returns at once, so the body neither thinks nor falls.
    /// </summary>
    public bool Dormant;

    /// <summary>
    /// Seconds spent in the current State. SetState and a state change in a snapshot reset it, and
    /// _Process advances it.
    /// </summary>
    protected float T;
    protected readonly RandomNumberGenerator Rng = new();

    // --- visual ------------------------------------------------------------
    protected Node3D Vis;
    protected MeshInstance3D FaceMesh;
    protected readonly System.Collections.Generic.List<GeometryInstance3D> Meshes = new();
    MeshInstance3D _badge;
    Node3D _ice;
    /// <summary>
    /// _flash drops by 10 per second, so a hit flash of 1 fades in 0.1 s. _navT counts down to the
    /// next repath.
    /// </summary>
    float _flash, _stepAccum, _smogT, _hopT, _navT;
    bool _hopping;
    byte _lastHurt;
    /// <summary>
    /// Starts far from any real target, so the first nav request always sets a path.
    /// </summary>
    Vector3 _navTarget = new Vector3(9999, 0, 0);
    Vector3 _netPos;
    float _netYaw;
    /// <summary>
    /// Lets the first snapshot place the body directly instead of easing it from wherever the node
    /// was spawned.
    /// </summary>
    bool _netInit;
    /// <summary>
    /// Scales with the elite size, e.g. 0.7 × 1.25 = 0.875 for an elite.
    /// </summary>
    public virtual float AimHeight => 0.7f * BodyScale;
    public virtual float BodyRadius => 0.55f * BodyScale;

    public Vector3 AimPoint => GlobalPosition + Vector3.Up * AimHeight;

    // --- physics pose ------------------------------------------------------
    protected Vector3 Knock;
    protected NavigationAgent3D Nav;
    public Vector3 LastPos;
    /// <summary>
    /// Horizontal distance covered in the last host tick, or in the last frame on a puppet.
    /// </summary>
    public float Moved; // metres per tick
    /// <summary>
    /// Grows by 0.12 × impulse length with each knock and is never reduced here.
    /// </summary>
    public float Knocked; // accumulated knock strength

    public virtual bool Flying => false;
    public virtual bool Iron => false;

    public EnemyDef Def => Enemies.Get(Kind);

    /// <summary>
    /// Walks up from a hit node through its parents and returns the nearest Enemy ancestor. Returns
    /// null when o is not a Node or no ancestor is an Enemy.
    /// </summary>
    public static Enemy From(GodotObject o)
    {
        for (Node n = o as Node; n != null; n = n.GetParent())
            if (n is Enemy e) return e;
        return null;
    }

    /// <summary>
    /// Any kind not listed falls through to Chopper.
    /// </summary>
    public static Enemy Make(EnemyKind kind) => kind switch
    {
        EnemyKind.Sootling => new Sootling(),
        EnemyKind.Puffer => new Puffer(),
        EnemyKind.Slick => new Slick(),
        EnemyKind.Beetle => new Beetle(),
        EnemyKind.Kettle => new Kettle(),
        _ => new Chopper(),
    };

    public void Init(int id, EnemyKind kind, bool elite, float hp, bool puppet, int seed)
    {
        Id = id; Kind = kind; Elite = elite; Puppet = puppet; MaxHp = Hp = hp;
        // The same seed and id give the same sequence, e.g. seed 3 and id 5 give 3 × 7919 + 5 =
        // 23762.
        Rng.Seed = (ulong)(seed * 7919 + id);
        BodyScale = elite ? 1.25f : 1f;
        // Def is looked up from Kind, so Kind must be set first. Example: Damage 20 gives 26 for
        // an elite.
        Dmg = Def.Damage * (elite ? 1.3f : 1f);
        CollisionLayer = 1u << 2;
        // Grounded enemies collide with layer 1, while flying ones collide with nothing.
        CollisionMask = Flying ? 0u : 1u;

        Vis = new Node3D { Name = "Vis" };
        AddChild(Vis);
        // The subclass builds its parts before Vis is scaled, so every part grows with BodyScale.
        // The collider reads BodyRadius, which already includes the scale.
        BuildVisual();
        Vis.Scale *= BodyScale;
        AddCollider();

        _badge = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(1.6f, 0.4f) },
            MaterialOverride = Mats.Custom("status"), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_badge);
        // Floats the badge above the head, e.g. 0.7 × 2 + 0.6 = 2.0 m for a normal enemy.
        _badge.Position = new Vector3(0, AimHeight * 2f + 0.6f, 0);

        // Meshes is filled by Part and Hose during BuildVisual, so this tint must come after it.
        foreach (var m in Meshes)
            if (Elite) m.SetInstanceShaderParameter(Paint.Danger, 0.25f);

        // Only host-side grounded enemies get a nav agent. Without one, Seek steers straight at
        // the target.
        if (!puppet && !Flying)
        {
            Nav = new NavigationAgent3D { PathDesiredDistance = 1f, TargetDesiredDistance = 1f, Radius = BodyRadius, Height = 1.2f, AvoidanceEnabled = false };
            AddChild(Nav);
        }
        LastPos = GlobalPosition;
    }

    protected abstract void BuildVisual();

    protected virtual void AddCollider()
    {
        var col = new CollisionShape3D { Shape = new SphereShape3D { Radius = BodyRadius }, Position = Vector3.Up * AimHeight };
        AddChild(col);
    }

    // --- mesh helpers ------------------------------------------------------
    protected MeshInstance3D Part(Mesh mesh, Material mat, float grey, Node3D parent, Vector3 pos = default)
    {
        var m = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Position = pos };
        Art.Paint.Grey(m, grey);
        parent.AddChild(m);
        Meshes.Add(m);
        return m;
    }
    protected MeshInstance3D Hose(Node3D parent, float radius, float grey = .06f, float danger = .4f)
    {
        // The tube is shaped by shader parameters, so a fixed 8 m box around the node is used for
        // its bounds instead of the tube's own mesh.
        var m = new MeshInstance3D
        {
            Mesh = MeshKit.Tube(8, 8, 3),
            MaterialOverride = Mats.Hose(new Color(grey, grey, grey), dangerBody: danger, outlinePx: 2.4f),
            CustomAabb = new Aabb(-Vector3.One * 4, Vector3.One * 8),
        };
        m.SetInstanceShaderParameter(new StringName("radius"), radius);
        m.SetInstanceShaderParameter(new StringName("taper"), 0.7f);
        parent.AddChild(m);
        Meshes.Add(m);
        return m;
    }
    /// <summary>
    /// Sets the three points the hose passes through, in hose-local order from a to c.
    /// </summary>
    protected static void SetHose(MeshInstance3D h, Vector3 a, Vector3 b, Vector3 c)
    {
        h.SetInstanceShaderParameter(new StringName("p0"), a);
        h.SetInstanceShaderParameter(new StringName("p1"), b);
        h.SetInstanceShaderParameter(new StringName("p2"), c);
    }

    // =======================================================================
    // HOST: brain
    // =======================================================================
    public void HostTick(float dt)
    {
        // Does nothing without S. Status, slow and stun all come from it.
        if (Dead || S == null || Dormant) return;
        float slow = S.Slow;
        bool frozen = S.IsFrozen, stunned = S.Stun > 0;

        // Knock decays at 18 m/s per second, so a knock of 9 is gone after 0.5 s.
        Knock = Knock.MoveToward(Vector3.Zero, dt * 18f);

        // A frozen or stunned enemy skips Think and only slides with knock and gravity. Contact is
        // cleared so it deals no touch damage.
        if (frozen || stunned)
        {
            var v = Velocity; v.X = Knock.X; v.Z = Knock.Z;
            if (!Flying) v.Y -= 24f * dt;
            Velocity = v;
            MoveAndSlide();
            Contact = false;
        }
        else Think(dt, slow);

        var d = GlobalPosition - LastPos;
        Moved = new Vector2(d.X, d.Z).Length();
        LastPos = GlobalPosition;

        // Anything that falls below -20 is put back at (0, 2, 0).
        if (GlobalPosition.Y < -20) GlobalPosition = new Vector3(0, 2, 0);
    }

    public virtual void ApplyKnock(Vector3 impulse)
    {
        // These two kinds ignore knock completely and add nothing to Knocked.
        if (Kind is EnemyKind.Kettle or EnemyKind.Chopper) return;
        // Elites take less horizontal push, e.g. an impulse of (8, 0, 0) adds 5.
        Knock += new Vector3(impulse.X, 0, impulse.Z) / (Elite ? 1.6f : 1f);
        if (!Flying && impulse.Y > 0) Velocity = new Vector3(Velocity.X, impulse.Y, Velocity.Z);
        // Example: an impulse of length 10 adds 1.2.
        Knocked += impulse.Length() * 0.12f;
    }

    protected abstract void Think(float dt, float slow);

    protected void Seek(Vector3 target, float speed, float dt, float stopAt = 0)
    {
        var p = GlobalPosition;
        var dest = target;
        _hopT -= dt;
        bool grounded = IsOnFloor();
        // A hop ends once the enemy is back on the floor and no longer rising.
        if (grounded && _hopping && Velocity.Y <= 0) _hopping = false;
        float flatDist = new Vector2(target.X - p.X, target.Z - p.Z).Length();
        // A hop needs the target at least 0.5 m higher and under 8 m away, and either a wall in
        // front or the target within 3 m. Each hop then waits out a 1.2 s cooldown.
        bool hop = !Flying && grounded && !_hopping && _hopT <= 0
                   && target.Y - p.Y > 0.5f && flatDist < 8 && (IsOnWall() || flatDist < 3)
                   && Kind is not (EnemyKind.Kettle or EnemyKind.Chopper);
        if (hop)
        {
            _hopping = true;
            _hopT = 1.2f;
            Velocity = new Vector3(Velocity.X, 8.6f, Velocity.Z);
            grounded = false;
        }
        // The nav path is used only once the map is valid and has synced at least once. Until
        // then, and during a hop, the enemy steers straight.
        if (!_hopping && Nav != null && Nav.GetNavigationMap().IsValid && NavigationServer3D.MapGetIterationId(Nav.GetNavigationMap()) > 0)
        {
            _navT -= dt;
            // Repaths every 0.35 s, or sooner when the target moves more than 1 m.
            if (_navT <= 0 || _navTarget.DistanceSquaredTo(target) > 1)
            {
                _navT = 0.35f;
                _navTarget = target;
                Nav.TargetPosition = target;
            }
            dest = Nav.GetNextPathPosition();
        }
        Vector3 want = dest - p;
        want.Y = 0;
        // Measured to the real target rather than the path point, so stopAt applies to the final
        // goal.
        float flat = new Vector2(target.X - p.X, target.Z - p.Z).Length();
        var dir = want.LengthSquared() > .01f && flat > stopAt ? want.Normalized() : Vector3.Zero;
        // Separation is added after the stop check, so enemies that have arrived still push apart.
        dir += Separation() * .8f;

        var v = Velocity;
        Vector3 goal = dir.LimitLength(1) * speed;
        // Velocity turns toward the goal plus knock at 40 m/s², so changes of direction are
        // smoothed.
        v.X = Mathf.MoveToward(v.X, goal.X + Knock.X, 40f * dt);
        v.Z = Mathf.MoveToward(v.Z, goal.Z + Knock.Z, 40f * dt);
        // While grounded and falling, Y is pinned at -1 to keep floor contact. Otherwise gravity
        // of 24 applies.
        if (!Flying) v.Y = grounded && v.Y < 0 ? -1 : v.Y - 24f * dt;
        Velocity = v;
        MoveAndSlide();
    }

    protected Vector3 Separation()
    {
        var f = Vector3.Zero;
        var world = World.I;
        if (world == null) return f;
        foreach (var o in world.Enemies.Values)
        {
            if (o == this || o.Dead) continue;
            var d = GlobalPosition - o.GlobalPosition;
            d.Y = 0;
            float minD = BodyRadius + o.BodyRadius + .3f;
            float len = d.Length();
            // The push falls linearly from 1 at full overlap to 0 at minD. With two radii of 0.55,
            // minD is 1.4, and a gap of 0.7 pushes with 0.5. Exactly overlapping pairs have no
            // direction and are skipped.
            if (len < minD && len > .001f) f += d / len * ((minD - len) / minD);
        }
        return f;
    }

    protected void Face(Vector3 at, float dt, float rate = 8f)
    {
        var d = at - GlobalPosition; d.Y = 0;
        if (d.LengthSquared() < .01f) return;
        // Yaw that points the node's -Z axis at the target.
        float want = Mathf.Atan2(-d.X, -d.Z);
        // Turns a fraction of the way each call, e.g. 8 × 1/60 ≈ 0.13 at 60 fps.
        Rotation = new Vector3(0, Mathf.LerpAngle(Rotation.Y, want, Mathf.Min(1, dt * rate)), 0);
    }

    protected void SetState(byte s) { State = s; T = 0; }

    /// <summary>See <see cref="World.TargetFor"/>.</summary>
    protected (Vector3 at, int who, bool trap) Target() => World.I.TargetFor(this);

    protected bool CanSee(Vector3 p)
    {
        // Tests only layer 1, so other enemies and players do not block sight.
        var q = PhysicsRayQueryParameters3D.Create(AimPoint, p, 1);
        return GetWorld3D().DirectSpaceState.IntersectRay(q).Count == 0;
    }

    protected void Broadcast(byte attack, Vector3 a, Vector3 b, float f = 0) => World.I?.BroadcastAttack(this, attack, a, b, f);

    // =======================================================================
    // Attack execution
    // =======================================================================
    public virtual void Attack(byte attack, Vector3 a, Vector3 b, float f) { }

    // =======================================================================
    // CLIENT: snapshot puppet
    // =======================================================================
    public void OnSnapshot(Vector3 pos, float yaw, byte state, bool contact, byte hurt, float hpFrac, byte status)
    {
        _netPos = pos; _netYaw = yaw;
        if (!_netInit) { GlobalPosition = pos; Rotation = new Vector3(0, yaw, 0); _netInit = true; }
        // Restarts the phase timer when the host changes state, so animations stay in step.
        if (state != State) T = 0;
        State = state; Contact = contact;
        // Flashes only when the hurt counter differs from the last value seen.
        if (hurt != _lastHurt) { _lastHurt = hurt; _flash = 1f; }
        // Example: a fraction of 0.5 with MaxHp 40 gives 20.
        Hp = hpFrac * MaxHp;
        Status = status;
    }

    public void ShowHurt()
    {
        _flash = 1f;
        HurtCount++;
        _lastHurt = HurtCount;
        // Sets the hurt face, and _Process sets mood 5 when the flash fades out.
        FaceMesh?.SetInstanceShaderParameter(Paint.Mood, 2f);
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        if (Puppet && !Dead)
        {
            // Closes 12 × dt of the gap each frame, about a fifth at 60 fps.
            var tp = GlobalPosition.Lerp(_netPos, Mathf.Min(1f, dt * 12f));
            var dd = tp - GlobalPosition;
            Moved = new Vector2(dd.X, dd.Z).Length();
            GlobalPosition = tp;
            Rotation = new Vector3(0, Mathf.LerpAngle(Rotation.Y, _netYaw, Mathf.Min(1f, dt * 12f)), 0);
        }
        if (S != null) { Status = S.StatusBits(); Hp = S.Hp; }
        T += dt;

        if (_flash > 0)
        {
            _flash = Mathf.Max(0, _flash - dt * 10f);
            // Bosses use a dimmer flash cap.
            float cap = this is BossEnemy ? 0.22f : 0.5f;
            foreach (var m in Meshes) m.SetInstanceShaderParameter(Paint.Flash, _flash * cap);
            if (_flash <= 0) FaceMesh?.SetInstanceShaderParameter(Paint.Mood, 5f);
        }

        _badge.SetInstanceShaderParameter(new StringName("bits"), (float)Status);

        bool frozen = (Status & 8) != 0; // frozen bit
        UpdateIce(frozen);

        // Step the animation at 12fps regardless of the render rate; frozen pauses it.
        if (!frozen) _stepAccum += dt;
        // Animate gets the whole accumulated time. While frozen, the accumulator is held rather
        // than reset.
        if (_stepAccum >= 1f / 12f && !frozen)
        {
            Animate(_stepAccum);
            _stepAccum = 0;
        }

        if (Elite)
        {
            _smogT -= dt;
            // Elites puff smog every 0.25 s at a random offset around the body.
            if (_smogT <= 0) { _smogT = .25f; Fx.Puff(AimPoint + new Vector3(Rng.RandfRange(-1, 1), Rng.RandfRange(-.5f, .8f), Rng.RandfRange(-1, 1)) * BodyRadius * 1.6f, 0.8f, 0, 1, 0.9f, Vector3.Up * .8f); }
        }
    }

    void UpdateIce(bool frozen)
    {
        // Ice is built once when freezing starts, with its burst and sound, and freed when the
        // freeze ends.
        if (frozen && _ice == null)
        {
            _ice = new Node3D();
            var ice = new MeshInstance3D
            {
                Mesh = MeshKit.Blob(BodyRadius * 1.35f, 0.15f, Id, 1, new Vector3(1, 1.2f, 1)),
                MaterialOverride = Mats.Toon(2.6f),
            };
            Paint.Helpful(Paint.Grey(ice, .92f), .18f);
            ice.Transparency = .35f;
            _ice.AddChild(ice);
            _ice.Position = Vector3.Up * AimHeight;
            AddChild(_ice);
            Fx.Burst(AimPoint, 2f, 3, 0, .35f);
            Sfx.At("freeze", AimPoint, -4, 1f, .06f, 40f, 25);
        }
        else if (!frozen && _ice != null)
        {
            _ice.QueueFree();
            _ice = null;
        }
    }

    /// <summary>Pick the right animation clip / visual step for the replicated state.</summary>
    protected abstract void Animate(float dt);

    // =======================================================================
    // Death
    // =======================================================================
    public virtual void Die(Vector3 at)
    {
        // A second call returns here, so effects and sound play once.
        if (Popped) return;
        Popped = true;
        Dead = true;
        // Clearing the layer stops rays and bodies from hitting the corpse before it is freed.
        CollisionLayer = 0;

        float burst = BodyRadius * 2.2f;
        Fx.Puff(AimPoint, burst * 1.3f, 0, 1, .7f, Vector3.Up * 1.5f);
        Fx.Puff(AimPoint + Vector3.Right * .4f, burst, 0, 0, .6f, new Vector3(1, 1.5f, 0));
        Fx.Puff(AimPoint + Vector3.Left * .4f, burst * .9f, 0, 0, .55f, new Vector3(-1, 1.2f, 0));
        Fx.Burst(AimPoint, burst * 1.2f, 0, 0, .25f);
        // Text appears 45% of the time. Of those, 60% say "POP!".
        if (Rng.Randf() < .45f) Fx.Word(AimPoint + Vector3.Up * .8f, Rng.Randf() < .6f ? "POP!" : "POOF!", 0.7f + BodyRadius * .5f);
        Sfx.At(Kind == EnemyKind.Sootling ? "pop" : "pop_big", AimPoint, 0, 1f + Rng.RandfRange(-.1f, .15f), .06f, 40f, 25);

        QueueFree();
    }

    /// <summary>
    /// Frees the node without death effects or setting Dead.
    /// </summary>
    public void Remove() => QueueFree();
}
