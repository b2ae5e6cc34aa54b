/*
 * Runs a first-person character body one physics tick at a time. _PhysicsProcess applies pad look
 * input, then hands off by Life to alive, downed or ghost movement, then updates the camera, ticks
 * down timers, picks an interactable to focus and copies motion state onto the Rig. Alive movement
 * stacks several steps: dash, ground friction and acceleration, air control and gravity, and
 * buffered or coyote jumps. It also runs the kin moves (fairy glide and double jump, gnome pound,
 * goblin slide) and then checks for a Capkin bounce. Damage flows from Hurt through stout, shield
 * and Hp into GoDown, which either spends a clover or enters Down. DownTimer then drains until
 * BecomeGhost, and Revive or Resprout brings the body back. Setup creates Head, Cam, Body, View
 * and Gun, so it must run before any tick uses them.
 */
using System.Linq;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Content;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Scenery;

namespace Ixvolor.Game.Play;

/// <summary>
/// The body we live in. Coyote time, buffered jump, double jump, pound, slide, dash,
/// and bigger bounces on Capkin pates. Takes damage via Hurt, goes down via GoDown, becomes a ghost.
/// </summary>
public partial class PlayerController : CharacterBody3D
{
    /// <summary>
    /// Resting local height of Head; UpdateCamera offsets it by bob, landing dip and slide.
    /// </summary>
    public const float EyeHeight = 1.32f;
    /// <summary>
    /// Units per second squared, in the same scale as velocities. The jump cut and downed falling
    /// reuse it.
    /// </summary>
    private const float Gravity = 24f;
    private const float Accel = 70f;
    private const float AirAccel = 20f;
    private const float Friction = 11f;
    private const float DashSpeed = 24f;
    private const float DashTime = 0.16f;
    /// <summary>
    /// Seconds of light_feet-scaled time needed to regain one dash charge.
    /// </summary>
    private const float DashRecharge = 1.35f;
    /// <summary>
    /// Starting DownTimer in seconds. World's BleedRate scales how fast it drains, so the real
    /// bleed-out time can differ.
    /// </summary>
    private const float BleedOut = 20f;

    public Kin Kin { get; private set; }
    public KinDef KinDef => KinDefs.Get(Kin);
    public Camera3D Cam { get; private set; }
    public Node3D Head { get; private set; }
    public Viewmodel View { get; private set; }
    public Gun Gun { get; private set; }
    public Rig Body { get; private set; }

    public float MaxHp = 120f;
    public float Hp = 120f;
    /// <summary>
    /// Soaks damage before Hp does in Hurt. Nothing in this class caps or refills it.
    /// </summary>
    public float Shield;
    /// <summary>
    /// Each clover turns one lethal hit into a half-Hp recovery inside GoDown.
    /// </summary>
    public int Clovers = 1;
    public LifeState Life = LifeState.Alive;
    public float DownTimer;
    public float ReviveProgress;
    /// <summary>
    /// Blocks one whole hit in Hurt whatever its size. It is re-armed for Gnomes in Setup and
    /// ResetRoomState.
    /// </summary>
    public bool StoutReady;
    public float HurtFlash;
    /// <summary>
    /// Hurt ignores all damage while this is positive. Most writers use Max so they never shorten a
    /// longer window already running.
    /// </summary>
    public float IFrames;
    public bool InputEnabled = true;

    // traversal
    public int DashCharges = 2;
    public int DashMax = 2;
    private float _dashRecharge;
    private float _dashTime;
    private Vector3 _dashDir;
    private Vector3 _dashPrev;
    /// <summary>
    /// Seconds left in which a ground jump is still allowed. Every grounded frame refills it to
    /// 0.12.
    /// </summary>
    private float _coyote;
    /// <summary>
    /// Remembers a jump press for 0.13 s, so pressing just before landing still jumps.
    /// </summary>
    private float _jumpBuffer;
    private bool _doubleJumped;
    private bool _pounding;
    private bool _sliding;
    private float _slideBoost;
    /// <summary>
    /// Post-slide momentum from 0 to 1. It adds up to 35% run speed and 4 degrees of FOV, and
    /// decays only on the floor with the stick idle.
    /// </summary>
    private float _sprintKeep;
    private float _knackCd;
    private float _bonkCd;
    public float KnackCooldown => _knackCd;
    public float KnackCooldownMax => KinDef.KnackCooldown;
    public bool Airborne => !IsOnFloor();
    public bool Gliding { get; private set; }
    public float SpeedMult = 1f;

    // look
    private float _yaw, _pitch;
    private float _shake;
    private float _bobT;
    private float _landDip;
    private float _fovKick;
    private float _tilt;
    private Vector3 _lastFloorVel = Vector3.Zero;
    private bool _wasGrounded;
    /// <summary>
    /// Decays at 6 per second in UpdateCamera and pitches the head up 0.02 rad per unit.
    /// </summary>
    public float Recoil;
    public float GhostBoltCd;

    public Vector3 Eye => Cam.GlobalPosition;
    /// <summary>
    /// Godot cameras look down their local -Z, so this is the view direction.
    /// </summary>
    public Vector3 Aim => -Cam.GlobalBasis.Z;
    /// <summary>
    /// Point 0.8 above the feet, used as the origin for hurt and heal effects.
    /// </summary>
    public Vector3 Center => GlobalPosition + Vector3.Up * 0.8f;
    public float Yaw => _yaw;
    public float Pitch => _pitch;
    public Interactable Focus { get; private set; }
    public string LastHurtBy = "";

    public void Setup(Kin kin, WeaponId weapon, string variety, string pattern, string outfit)
    {
        Kin = kin;
        // Sits on physics layer 2 and only collides with bodies on layer 1.
        CollisionLayer = 1u << 1;
        CollisionMask = 1u << 0;
        FloorMaxAngle = Mathf.DegToRad(50f);
        FloorSnapLength = 0.35f;
        // Capsule height 1.55 centered at 0.78 puts its bottom at about the node origin, so
        // GlobalPosition is at the feet.
        var col = new CollisionShape3D { Shape = new CapsuleShape3D { Radius = 0.38f, Height = 1.55f }, Position = new Vector3(0, 0.78f, 0) };
        AddChild(col);

        Head = new Node3D { Position = new Vector3(0, PlayerController.EyeHeight, 0) };
        AddChild(Head);
        // 0xFFFFF covers 20 visual layers. Clearing bit 2 means objects on the third layer are
        // never drawn by this camera.
        Cam = new Camera3D { Fov = Main.Settings.Fov, Near = 0.05f, Far = 600f, Current = true, CullMask = 0xFFFFFu & ~(1u << 2) };
        Head.AddChild(Cam);
        Stage.AddInk(Cam, 1.3f);
        Body = new Rig();
        AddChild(Body);
        Body.Build(kin, pattern, outfit, true);
        View = new Viewmodel();
        Cam.AddChild(View);
        Gun = new Gun();
        AddChild(Gun);
        Gun.Setup(this, weapon, variety);
        View.Setup(this, weapon, variety);
        // light_feet gives 3 dash charges instead of 2.
        DashMax = 2 + (Main.Profile.TalentOn("light_feet") ? 1 : 0);
        DashCharges = DashMax;
        StoutReady = kin == Kin.Gnome;
    }

    /// <summary>
    /// Writes both the stored angles and the node rotations at once, so a teleport shows the new
    /// facing before the next tick.
    /// </summary>
    public void SetLook(float yaw, float pitch)
    {
        _yaw = yaw; _pitch = pitch;
        Rotation = new Vector3(0, _yaw, 0);
        Head.Rotation = new Vector3(_pitch, 0, 0);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Mouse look only counts while the mouse is captured. Pad look is handled in
        // _PhysicsProcess instead.
        if (!InputEnabled || Input.MouseMode != Input.MouseModeEnum.Captured) return;
        if (e is InputEventMouseMotion m)
        {
            Controls.UsingPad = false;
            // Radians per pixel. At sensitivity 1, a 100-pixel move turns 0.22 rad.
            float k = 0.0022f * Main.Settings.MouseSens;
            _yaw -= m.Relative.X * k;
            _pitch -= m.Relative.Y * k * (Main.Settings.InvertY ? -1 : 1);
            // ±1.5 rad stops just short of straight up or down, so the view never flips over.
            _pitch = Mathf.Clamp(_pitch, -1.5f, 1.5f);
            View.Sway(m.Relative);
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        var w = World.I;
        // This one flag gates every input read in the movement branches below, including ghost
        // firing and pings.
        bool input = InputEnabled && w != null && !w.InputBlocked;
        if (input)
        {
            var look = Input.GetVector("hw_look_left", "hw_look_right", "hw_look_up", "hw_look_down");
            if (look.LengthSquared() > 0.01f)
            {
                Controls.UsingPad = true;
                float k = 3.2f * Main.Settings.PadSens * dt;
                // Scaling by length squares the stick magnitude: half tilt gives a quarter turn
                // rate, for finer aim near the center.
                look *= look.Length();
                // AimAssist can nudge _yaw and _pitch toward a target itself. It returns 0.55 when
                // a target is found, slowing manual turning there.
                if (Main.Settings.AimAssist) k *= AimAssist(dt, look);
                _yaw -= look.X * k;
                _pitch -= look.Y * k * (Main.Settings.InvertY ? -1 : 1) * 0.75f;
                _pitch = Mathf.Clamp(_pitch, -1.5f, 1.5f);
            }
        }
        // Body yaw is reapplied every tick so mouse changes from _UnhandledInput take effect.
        // Pitch lives on Head and is set in UpdateCamera.
        Rotation = new Vector3(0, _yaw, 0);

        switch (Life)
        {
            case LifeState.Down: DownedPhysics(dt, input); break;
            case LifeState.Ghost: GhostPhysics(dt, input); break;
            default: AlivePhysics(dt, input); break;
        }
        UpdateCamera(dt);
        // Timers can end slightly below zero; every check treats <= 0 as ready.
        if (IFrames > 0) IFrames -= dt;
        if (HurtFlash > 0) HurtFlash -= dt;
        if (_knackCd > 0) _knackCd -= dt;
        if (_bonkCd > 0) _bonkCd -= dt;
        if (GhostBoltCd > 0) GhostBoltCd -= dt;
        UpdateFocus();
        // The Rig only sees motion through these copies, so they are taken after movement has run
        // for this tick.
        Body.Velocity = Velocity;
        Body.Grounded = IsOnFloor();
        Body.AimPitch = _pitch;
        Body.Gliding = Gliding ? 1 : 0;
    }

    // ======================================================================

    private void AlivePhysics(float dt, bool input)
    {
        // direction in player plane
        Vector3 wish = Vector3.Zero;
        if (input)
        {
            var m = Input.GetVector("hw_left", "hw_right", "hw_forward", "hw_back");
            // GetVector gives negative Y for forward, which maps to -Z, the facing direction, once
            // rotated by the body basis.
            wish = GlobalBasis * new Vector3(m.X, 0, m.Y);
            // Normalizes only above length 1: partial stick tilt stays slow, but diagonal keys are
            // not faster than straight ones.
            if (wish.LengthSquared() > 1f) wish = wish.Normalized();
        }
        bool onFloor = IsOnFloor();
        var vel = Velocity;
        // Example: a base speed of 7 with full _sprintKeep gives 7 × 1.35 = 9.45.
        float speed = KinDef.Speed * SpeedMult * (1f + _sprintKeep * 0.35f);
        if (DashCharges < DashMax)
        {
            // The talent value acts as a percentage. A value of 20 recharges 1.2 times faster.
            float rm = 1f + Main.Profile.Talent("light_feet") / 100f;
            _dashRecharge += dt * rm;
            // The counter resets to 0 rather than carrying the excess, and only one charge comes
            // back per threshold crossed.
            if (_dashRecharge >= DashRecharge) { _dashRecharge = 0; DashCharges++; }
        }

        // While dashing, gravity, friction and all other input are skipped; the early return below
        // makes the dash a fixed straight move.
        if (_dashTime > 0f)
        {
            _dashTime -= dt;
            vel = _dashDir * DashSpeed;
            // On the last dash frame, speed drops to 1.15 times run speed. _dashDir is flat, so
            // the Min term adds nothing upward.
            if (_dashTime <= 0) vel = _dashDir * speed * 1.15f + Vector3.Up * Mathf.Min(0f, vel.Y);
            Velocity = vel;
            MoveAndSlide();
            // World gets each frame's path segment from the previous to the current position.
            World.I?.DashTick(_dashPrev, GlobalPosition);
            _dashPrev = GlobalPosition;
            if (Engine.GetPhysicsFrames() % 2 == 0) Fx.Puff(GlobalPosition + Vector3.Up * 0.4f, 0.7f, 1, 0, 0.35f, Vector3.Zero);
            return;
        }

        if (onFloor)
        {
            // Grounded frames refill coyote time, double jump and glide state.
            _coyote = 0.12f;
            _doubleJumped = false;
            Gliding = false;
            // A pound resolves on the first grounded tick after it started.
            if (_pounding) LandPound();
            // ground movement with slide handling
            float fric = _sliding ? 1.2f : Friction;
            var hv = new Vector3(vel.X, 0, vel.Z);
            // Friction scales with speed but never below 4. At 10 units/s and 60 Hz, normal
            // friction removes about 1.83; slide friction 1.2 removes about 0.2, so slides carry.
            hv = hv.MoveToward(Vector3.Zero, fric * dt * Mathf.Max(hv.Length(), 4f));
            var target = wish * speed;
            if (_sliding)
            {
                _slideBoost -= dt;
                // A slide ends when its timer runs out or crouch is released, and hands its
                // momentum to _sprintKeep.
                if (_slideBoost <= 0 || !Input.IsActionPressed("hw_crouch")) { _sliding = false; _sprintKeep = 1f; }
            }
            else hv = hv.MoveToward(target, Accel * dt);
            vel.X = hv.X; vel.Z = hv.Z;
            // Decays at 3 per second, so full sprint momentum fades in about a third of a second
            // once the stick is released.
            if (_sprintKeep > 0f && wish.LengthSquared() < 0.1f) _sprintKeep = Mathf.MoveToward(_sprintKeep, 0f, dt * 3f);
        }
        else
        {
            _coyote -= dt;
            // air control
            var hv = new Vector3(vel.X, 0, vel.Z);
            var target = wish * speed;
            // With no stick input, air acceleration drops to 20%, so jump momentum mostly carries.
            hv = hv.MoveToward(target, AirAccel * dt * (wish.LengthSquared() > 0.01f ? 1f : 0.2f));
            vel.X = hv.X; vel.Z = hv.Z;
            float grav = Gravity;
            // Recomputed every airborne frame. Fairy only, jump held, falling, and not pounding.
            Gliding = Kin == Kin.Fairy && input && Input.IsActionPressed("hw_jump") && vel.Y < 0 && !_pounding;
            if (Gliding)
            {
                grav *= 0.22f;
                vel.Y = Mathf.Max(vel.Y, -2.6f);
            }
            // Releasing jump while rising faster than 2 adds 1.4 times extra gravity, for a short
            // hop. Capkin bounces skip this so they keep their height.
            if (input && !Input.IsActionPressed("hw_jump") && vel.Y > 2f && !_bounced)
                vel.Y -= Gravity * dt * 1.4f; // variable jump height
            vel.Y -= grav * dt;
            // Caps fall speed at 42.
            vel.Y = Mathf.Max(vel.Y, -42f);
            // A pound overrides air motion: horizontal speed is damped 10% per frame and the body
            // falls at a fixed 38.
            if (_pounding) { vel.X *= 0.9f; vel.Z *= 0.9f; vel.Y = -38f; }
        }

        if (input)
        {
            if (Input.IsActionJustPressed("hw_jump")) _jumpBuffer = 0.13f;
            if (_jumpBuffer > 0f)
            {
                _jumpBuffer -= dt;
                // Positive coyote means grounded this frame or within 0.12 s of leaving the floor.
                if (_coyote > 0f)
                {
                    vel.Y = KinDef.Jump; _coyote = 0f; _jumpBuffer = 0f; _bounced = false;
                    if (_sliding) { _sliding = false; _sprintKeep = 1f; }
                    Body.Squash(-0.2f);
                    Sfx.Play("jump", -6f, 1f, 0.05f);
                }
                else if (Kin == Kin.Fairy && !_doubleJumped && Input.IsActionJustPressed("hw_jump"))
                {
                    vel.Y = KinDef.Jump * 0.9f; _doubleJumped = true; _jumpBuffer = 0;
                    Fx.Puff(GlobalPosition, 1.1f, 1, 0, 0.4f, Vector3.Zero);
                    Sfx.Play("flutter", -4f, 1f, 0.05f);
                }
            }
            if (Input.IsActionJustPressed("hw_crouch"))
            {
                // Crouch starts a pound only in the air for Gnomes. A grounded Gnome crouch does
                // nothing here.
                if (!onFloor && Kin == Kin.Gnome && !_pounding)
                {
                    _pounding = true;
                    Sfx.Play("pound_start", -3f, 1f, 0.05f);
                }
                else if (onFloor && Kin == Kin.Goblin)
                {
                    var hv = new Vector3(vel.X, 0, vel.Z);
                    // A slide needs over 4 units/s of flat speed. It then launches at 15 along the
                    // current motion, not the stick.
                    if (hv.Length() > 4f)
                    {
                        _sliding = true;
                        _slideBoost = 0.65f;
                        hv = new Vector3(vel.X, 0, vel.Z);
                        var d = hv.Normalized();
                        vel.X = d.X * 15f; vel.Z = d.Z * 15f;
                        Sfx.Play("slide", -4f, 1f, 0.05f);
                        Fx.Puff(GlobalPosition, 0.9f, 1, 0, 0.4f, Vector3.Zero);
                    }
                }
            }
            if (Input.IsActionJustPressed("hw_dash") && DashCharges > 0)
                StartDash(wish.LengthSquared() > 0.01f ? wish.Normalized() : -GlobalBasis.Z);
            if (Input.IsActionJustPressed("hw_bonk") && _bonkCd <= 0) Bonk();
            if (Input.IsActionJustPressed("hw_knack") && _knackCd <= 0) Knack();
            // Focus comes from the previous tick's UpdateFocus.
            if (Input.IsActionJustPressed("hw_interact") && Focus != null) Focus.Interact(this);
        }

        Velocity = vel;
        bool wasOn = onFloor;
        MoveAndSlide();
        // Landing is detected by comparing floor state from before and after this move.
        if (!wasOn && IsOnFloor())
        {
            // _lastFallSpeed is last tick's vertical speed, and falling at 20 or faster counts as
            // a full hit. Example: at -10, hit is 0.5, squash 0.275, dip 0.09, and the sound plays
            // at -7 dB.
            float hit = Mathf.Clamp(-_lastFallSpeed / 20f, 0f, 1f);
            Body.Squash(0.15f + hit * 0.25f);
            _landDip = 0.12f * hit + 0.03f;
            if (hit > 0.2f) Sfx.Play("land", -10f + hit * 6f, 1f, 0.05f);
        }
        _lastFallSpeed = Velocity.Y;
        // Runs after the move so the bounce uses this tick's final position.
        CapkinBounce();

        // Falling below -30 hands the body to World to respawn.
        if (GlobalPosition.Y < -30f) World.I?.Respawn(this);
    }

    private float _lastFallSpeed;
    private bool _bounced;

    private void StartDash(Vector3 dir)
    {
        DashCharges--;
        _dashTime = DashTime;
        // Flattened so dashes never carry vertical speed.
        _dashDir = new Vector3(dir.X, 0, dir.Z).Normalized();
        _dashPrev = GlobalPosition;
        // Gives at least 0.24 s of invulnerability; a dash also cancels an active pound.
        IFrames = Mathf.Max(IFrames, 0.24f);
        _fovKick = 8f;
        _pounding = false;
        Sfx.Play("dash", -4f, 1f, 0.05f);
        Fx.Puff(GlobalPosition + Vector3.Up * 0.5f, 1.3f, 1, 0, 0.5f, Vector3.Zero);
        World.I?.OnDash(GlobalPosition, _dashDir);
        Gun.OnDash();
    }

    private void LandPound()
    {
        _pounding = false;
        _shake = Mathf.Max(_shake, 0.6f);
        Fx.Burst(GlobalPosition + Vector3.Up * 0.2f, 5, 1, 0, 0.35f);
        Fx.Puff(GlobalPosition, 2.2f, 1, 0, 0.6f, Vector3.Zero);
        Fx.Word(GlobalPosition + Vector3.Up * 1.5f, "THUD!", 1.2f, null, 0.7f);
        Sfx.Play("pound", 0f, 1f, 0.05f);
        World.I?.AreaHit(GlobalPosition, 4.2f, 30f, HitKind.Pound, true, 9f, 7f);
    }

    /// <summary>Capkin pate mechanic — landing on a Capkin hat bounces higher.</summary>
    private void CapkinBounce()
    {
        // Only checks while airborne and falling or barely rising.
        if (World.I == null || Velocity.Y > 0.5f || IsOnFloor()) return;
        foreach (var av in World.I.Avatars.Values)
        {
            if (av.Kin != Kin.Capkin || av.Life != LifeState.Alive) continue;
            // The pate sits 1.95 above the avatar's origin. It is hit within 0.5 vertically and
            // 0.75 horizontally of the player's feet.
            var pate = av.GlobalPosition + Vector3.Up * 1.95f;
            var diff = GlobalPosition - pate;
            if (Mathf.Abs(diff.Y) < 0.5f && new Vector2(diff.X, diff.Z).Length() < 0.75f)
            {
                var v = Velocity;
                // A fixed upward speed, not added to the fall. _bounced keeps the short-hop cut
                // off until the next ground jump.
                v.Y = 15.5f;
                Velocity = v;
                _bounced = true;
                Body.Squash(-0.3f);
                Sfx.Play("boing", 0f, 1f, 0.05f);
                Fx.Puff(pate, 1f, 3, 2, 0.5f, Vector3.Zero);
                World.I.Bounce(av.Peer);
                break;
            }
        }
    }

    private void Bonk()
    {
        _bonkCd = 0.75f;
        View.Bonk();
        Sfx.Play("bonk_swing", -4f, 1f, 0.05f);
        float dmg = Kin == Kin.Goblin ? 38f : 25f;
        World.I?.ConeHit(Eye, Aim, 2.9f, 60f, dmg, HitKind.Bonk, true, 8f);
    }

    // ---------------- kin knacks ----------------
    private void Knack()
    {
        // The cooldown is spent before the world check, so a knack with no world still costs it.
        _knackCd = KinDef.KnackCooldown;
        View.Knack();
        var w = World.I;
        if (w == null) return;
        switch (Kin)
        {
            case Kin.Gnome:
                // Gnomes use a ground point along the aim within 7 units; the default case does
                // the same within 5.
                var dp = w.GroundPoint(Eye, Aim, 7f);
                w.UseKnack(dp, Aim);
                Sfx.Play("decoy_place", 0, 1, 0.05f);
                break;
            case Kin.Capkin:
                w.UseKnack(GlobalPosition, Aim);
                Sfx.Play("spore_puff", 0, 1, 0.05f);
                break;
            case Kin.Fairy:
                var from = GlobalPosition;
                var planeAim = new Vector3(Aim.X, 0, Aim.Z).Normalized();
                var landing = from + planeAim * 9f;
                var space = GetWorld3D().DirectSpaceState;
                // Casts 9 units flat along the aim at 0.9 height against layer 1. On a hit,
                // landing stops 0.6 short of the wall.
                var rq = PhysicsRayQueryParameters3D.Create(from + Vector3.Up * 0.9f, from + Vector3.Up * 0.9f + planeAim * 9f, 1);
                var rh = space.IntersectRay(rq);
                // The ray is horizontal, so subtracting the 0.9 restores the starting feet height;
                // no ground check is made at the landing spot.
                if (rh.Count > 0) landing = (Vector3)rh["position"] - planeAim * 0.6f - Vector3.Up * 0.9f;
                GlobalPosition = landing;
                Velocity = planeAim * 6f + Vector3.Up * 2f;
                IFrames = Mathf.Max(IFrames, 0.3f);
                // Seven puffs, at i = 0 through 6, spaced evenly along the blink path.
                for (int i = 0; i <= 6; i++)
                {
                    var p = from.Lerp(landing, i / 6f) + Vector3.Up * 0.8f;
                    Fx.Puff(p, 1.1f, 1, 0, 0.8f, Vector3.Zero);
                }
                Fx.Burst(landing + Vector3.Up, 2f, 5, 0, 0.4f);
                Sfx.Play("blink", 0, 1, 0.05f);
                w.UseKnack(from, landing - from);
                break;
            default:
                var tp = w.GroundPoint(Eye, Aim, 5f);
                w.UseKnack(tp, Aim);
                Sfx.Play("trap_set", 0, 1, 0.05f);
                break;
        }
    }

    // ---------------- downed / ghost ----------------
    private void DownedPhysics(float dt, bool input)
    {
        // Without a World the rate is 1, so bleed-out takes the full 20 s.
        float bleed = World.I?.BleedRate(this) ?? 1f;
        DownTimer -= dt * bleed;
        Vector3 wish = Vector3.Zero;
        if (input)
        {
            var m = Input.GetVector("hw_left", "hw_right", "hw_forward", "hw_back");
            wish = GlobalBasis * new Vector3(m.X, 0, m.Y);
            if (Input.IsActionJustPressed("hw_ping")) World.I?.Ping(GlobalPosition + Vector3.Up, "Help!");
        }
        var v = Velocity;
        // Crawls at up to 1.6 units/s.
        var hv = new Vector3(v.X, 0, v.Z).MoveToward(wish * 1.6f, 12f * dt);
        v.X = hv.X; v.Z = hv.Z;
        // Vertical speed is zeroed on the floor and falls under plain gravity otherwise.
        v.Y = IsOnFloor() ? 0f : v.Y - Gravity * dt;
        Velocity = v;
        MoveAndSlide();
        if (DownTimer <= 0) BecomeGhost();
    }

    private void GhostPhysics(float dt, bool input)
    {
        Vector3 wish = Vector3.Zero;
        if (input)
        {
            var m = Input.GetVector("hw_left", "hw_right", "hw_forward", "hw_back");
            // Ghost movement follows the camera basis, so looking up or down flies that way; jump
            // and crouch add straight vertical input.
            wish = Cam.GlobalBasis * new Vector3(m.X, 0, m.Y);
            if (Input.IsActionPressed("hw_jump")) wish += Vector3.Up;
            if (Input.IsActionPressed("hw_crouch")) wish += Vector3.Down;
            if (Input.IsActionPressed("hw_fire") && GhostBoltCd <= 0)
            {
                GhostBoltCd = 0.45f;
                World.I?.FireGhostBolt(Eye + Aim * 0.6f, Aim);
                View.Kick(0.3f);
            }
            if (Input.IsActionJustPressed("hw_ping")) World.I?.Ping(GlobalPosition + Aim * 3f, "Look!");
        }
        // Top speed 9, reached at 30 units/s squared. LimitLength keeps combined directions from
        // exceeding it.
        var v = Velocity.MoveToward(wish.LimitLength(1f) * 9f, 30f * dt);
        // Position is integrated directly without MoveAndSlide, so ghost motion ignores collision.
        var np = GlobalPosition + v * dt;
        // Height stays between 0.5 and 14.
        np.Y = Mathf.Clamp(np.Y, 0.5f, 14f);
        // keep ghost roughly within arena
        float ar = World.I?.ArenaRadius ?? 60f;
        var p2 = new Vector2(np.X, np.Z);
        // Clamps to a circle of radius ar around the world origin, 60 when there is no World.
        if (p2.Length() > ar) p2 = p2.Normalized() * ar;
        GlobalPosition = new Vector3(p2.X, np.Y, p2.Y);
        Velocity = v;
    }

    // ---------------- aim assist ----------------
    private float AimAssist(float dt, Vector2 stick)
    {
        var w = World.I;
        if (w == null) return 1f;
        Enemy best = null;
        // Starting cone of 0.16 rad. Each closer match narrows it, so the smallest angle wins.
        float bestAng = 0.16f;
        foreach (var e in w.Enemies.Values)
        {
            if (e.Dead) continue;
            var to = e.AimPoint - Eye;
            float dist = to.Length();
            if (dist > 45f) continue;
            float ang = Aim.AngleTo(to);
            // Tolerance widens for large or close enemies. Radius 0.5 at 20 units gives 0.105;
            // radius 1 at 10 gives 0.18, still capped at 0.16.
            float tol = 0.08f + e.BodyRadius / Mathf.Max(dist, 1f);
            if (ang < Mathf.Min(bestAng, tol)) { bestAng = ang; best = e; }
        }
        if (best == null) return 1f;
        var d = best.AimPoint - Eye;
        // Yaw from atan2(-x, -z) matches the -Z forward convention used by SetLook and Aim.
        float targetYaw = Mathf.Atan2(-d.X, -d.Z);
        float targetPitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
        // Pull scales with frame time and stick deflection: about 0.037 per frame at 60 Hz with
        // full tilt. It only acts while the stick moves.
        float str = 2.2f * dt * Mathf.Clamp(stick.Length(), 0f, 1f);
        _yaw = Mathf.LerpAngle(_yaw, targetYaw, str);
        _pitch = Mathf.Lerp(_pitch, targetPitch, str * 0.6f);
        return 0.55f;
    }

    // ---------------- damage / heal ----------------
    public bool Hurt(float dmg, Vector3 from, string by, bool iron = false)
    {
        // Returns false when the hit was ignored, and true when stout, shield or Hp took it.
        if (Life != LifeState.Alive || IFrames > 0f || dmg <= 0f) return false;
        if (World.I?.GentleReel == true) dmg *= World.I.GentleMult;
        // Iron hits deal 25% more to Fairies.
        if (iron && Kin == Kin.Fairy) dmg *= 1.25f;
        LastHurtBy = by;
        // Stout cancels the whole hit regardless of size and reports zero damage to World.
        if (StoutReady)
        {
            StoutReady = false;
            Fx.Burst(Center, 1.6f, 1, 0, 0.3f);
            Fx.Word(Center + Vector3.Up, "CLANK!", 0.8f, null, 0.7f);
            Sfx.Play("stout");
            IFrames = 0.4f;
            World.I?.OnLocalHurt(0f, from);
            return true;
        }
        if (Shield > 0f)
        {
            // Example: shield 10 and damage 25 leave shield 0 and 15 damage for Hp.
            float soak = Mathf.Min(Shield, dmg);
            Shield -= soak;
            dmg -= soak;
            Fx.Burst(Center, 1.4f, 3, 2, 0.3f);
            Sfx.Play("ice_tink", -4f);
            // A fully soaked hit grants only 0.25 s of invulnerability and skips all hurt
            // feedback.
            if (dmg <= 0f) { IFrames = 0.25f; return true; }
        }
        Hp -= dmg;
        IFrames = 0.45f;
        HurtFlash = 0.3f;
        // Shake is 0.25 plus up to 0.5 scaled by damage: 20 damage gives 0.75.
        _shake = Mathf.Max(_shake, 0.25f + Mathf.Min(dmg / 40f, 0.5f));
        var d = GlobalPosition - from; d.Y = 0;
        // Knocks back 5 flat away from the source plus 2 up. It is skipped when the source is
        // within 0.1 horizontally.
        if (d.LengthSquared() > 0.01f) Velocity += d.Normalized() * 5f + Vector3.Up * 2f;
        Body.SetMood(2, 0.4f);
        Sfx.Play("hurt", -2f);
        World.I?.OnLocalHurt(dmg, from);
        // GoDown runs after World has been told about the damage.
        if (Hp <= 0f) GoDown();
        return true;
    }

    public void Heal(float amount, bool showFx = true)
    {
        // Downed and ghost bodies cannot heal. Hp is clamped to MaxHp, and effects only show when
        // Hp actually rose.
        if (Life != LifeState.Alive || amount <= 0f) return;
        float before = Hp;
        Hp = Mathf.Min(MaxHp, Hp + amount);
        if (showFx && Hp > before) Fx.Burst(Center, 1.2f, 5, 2, 0.35f);
    }

    private void GoDown()
    {
        Hp = 0f;
        // A clover cancels going down and restores half of MaxHp with 2.5 s of invulnerability.
        if (Clovers > 0)
        {
            Clovers--;
            Hp = MaxHp * 0.5f;
            IFrames = 2.5f;
            Fx.Burst(Center, 3f, 0, 2, 0.5f);
            Fx.Word(Center + Vector3.Up * 1.4f, "LUCKY!", 1.1f, Main.Settings.Help, 0.7f);
            Sfx.Play("clover");
            World.I?.OnClover();
            return;
        }
        Life = LifeState.Down;
        // Clears any earlier revive progress. Mood 3 with 999 s lasts until Revive or BecomeGhost
        // replaces it.
        DownTimer = BleedOut;
        ReviveProgress = 0f;
        Body.Downed = true;
        Body.SetMood(3, 999f);
        Body.SetShadowOnly(false);
        // Hides the viewmodel; UpdateCamera switches to the third-person offset while Down.
        View.Visible = false;
        Sfx.Play("seeing_stars");
        Main.I.Film.SetStars(0.6f);
        World.I?.OnLocalDown();
    }

    public void Revive(float hpFrac)
    {
        // Works from both Down and Ghost; hpFrac is a fraction of MaxHp.
        if (Life == LifeState.Alive) return;
        Life = LifeState.Alive;
        Hp = MaxHp * hpFrac;
        IFrames = 1.5f;
        Body.Downed = false;
        Body.GhostMode = false;
        Body.SetMood(0);
        Body.SetShadowOnly(true);
        View.Visible = true;
        Main.I.Film.SetStars(0f);
        Fx.Burst(Center, 2.5f, 0, 2, 0.5f);
        Fx.Puff(GlobalPosition, 1.8f, 3, 2, 0.8f, Vector3.Zero);
        Sfx.Play("revive");
        World.I?.OnLocalRevived();
    }

    private void BecomeGhost()
    {
        Life = LifeState.Ghost;
        Body.Downed = false;
        Body.GhostMode = true;
        Body.SetMood(4, 999f);
        Main.I.Film.SetStars(0f);
        // The ghost starts 1.2 higher and drifting up at 3.
        Velocity = Vector3.Up * 3f;
        GlobalPosition += Vector3.Up * 1.2f;
        Sfx.Play("ghost");
        World.I?.OnLocalGhost();
    }

    /// <summary>Brought back alive at the given spot.</summary>
    public void Resprout(Vector3 at, float yaw)
    {
        Life = LifeState.Alive;
        // Keeps current Hp if it is already above half.
        Hp = Mathf.Max(Hp, MaxHp * 0.5f);
        Body.Downed = false;
        Body.GhostMode = false;
        Body.SetMood(0);
        Body.SetShadowOnly(true);
        View.Visible = true;
        Main.I.Film.SetStars(0f);
        Teleport(at, yaw);
        IFrames = 1.5f;
        Fx.Puff(at, 2f, 3, 2, 0.8f, Vector3.Zero);
        Sfx.Play("resprout");
    }

    public void Teleport(Vector3 at, float yaw)
    {
        GlobalPosition = at;
        Velocity = Vector3.Zero;
        SetLook(yaw, 0f);
        // Cancels dash, pound and slide so no movement state survives the jump; dash charges and
        // _sprintKeep are left as they are.
        _dashTime = 0; _pounding = false; _sliding = false;
    }

    public void ResetRoomState()
    {
        // Restores stout and dash charges only; Hp, shield and clovers are untouched.
        StoutReady = Kin == Kin.Gnome;
        DashCharges = DashMax;
    }

    /// <summary>
    /// Only raises the shake, never lowers one already running.
    /// </summary>
    public void Shake(float amount) => _shake = Mathf.Max(_shake, amount);

    // ======================================================================
    private void UpdateCamera(float dt)
    {
        // simple head bob + land dip + tilt; third-person view while downed
        var flatVel = new Vector3(Velocity.X, 0, Velocity.Z);
        float speed = flatVel.Length();
        bool onFloor = IsOnFloor();
        float bobAmt = Main.Settings.HeadBob;
        // Bob phase advances with speed, only while alive, grounded and moving faster than 1.
        if (onFloor && speed > 1f && Life == LifeState.Alive) _bobT += dt * speed * 1.15f;
        // Amplitude is 0.045 at 7 units/s or more, scaled by the HeadBob setting.
        float bob = Mathf.Sin(_bobT) * 0.045f * bobAmt * Mathf.Clamp(speed / 7f, 0f, 1f);
        _landDip = Mathf.MoveToward(_landDip, 0f, dt * 0.6f);
        // Local X velocity is strafe speed; the camera rolls against it.
        float strafe = (GlobalBasis.Inverse() * Velocity).X;
        _tilt = Mathf.Lerp(_tilt, -strafe * 0.004f * bobAmt, dt * 8f);
        _fovKick = Mathf.MoveToward(_fovKick, 0f, dt * 40f);
        // Squaring makes shake fall off quickly as _shake decays at 1.8 per second.
        float sh = _shake * _shake * Main.Settings.ScreenShake;
        _shake = Mathf.MoveToward(_shake, 0f, dt * 1.8f);
        ulong now = Time.GetTicksMsec();
        // Two sines of wall-clock time at different rates give an irregular jitter.
        var shakeV = new Vector3(Mathf.Sin(now * 0.091f) * 0.06f, Mathf.Sin(now * 0.077f + 1.7f) * 0.06f, 0f) * sh;
        Recoil = Mathf.MoveToward(Recoil, 0f, dt * 6f);
        if (Life == LifeState.Down)
        {
            // Downed view moves the head 2.4 up and 3.6 back and pitches it down.
            var third = new Vector3(0f, 2.4f, 3.6f);
            Head.Position = Head.Position.Lerp(third, dt * 4f);
            Head.Rotation = new Vector3(Mathf.Lerp(Head.Rotation.X, -0.45f, dt * 4f), 0, 0);
            Cam.Rotation = Vector3.Zero;
        }
        else
        {
            // The lerp factor is capped at 1, so long frames snap to the target instead of
            // overshooting.
            Head.Position = Head.Position.Lerp(new Vector3(0, PlayerController.EyeHeight + bob - _landDip + (_sliding ? -0.5f : 0f), 0), Mathf.Min(1f, dt * 18f));
            Head.Rotation = new Vector3(_pitch + Recoil * 0.02f, 0, 0);
            Cam.Rotation = new Vector3(shakeV.Y, shakeV.X, _tilt);
        }
        Cam.Fov = Main.Settings.Fov + _fovKick + (_sliding ? 6f : 0f) + _sprintKeep * 4f;
        // The hurt overlay grows as Hp drops below 35% of MaxHp. With MaxHp 120 the threshold is
        // 42, and Hp 21 gives 0.5 × 0.8 = 0.4.
        Main.I.Film.SetHurt(Life == LifeState.Alive ? Mathf.Clamp(1f - Hp / (MaxHp * 0.35f), 0f, 1f) * 0.8f : 0f);
    }

    // ---------------- interactable focus ----------------
    private void UpdateFocus()
    {
        // Cleared every tick, so only live, enabled interactables in range can hold focus.
        Focus = null;
        if (Life != LifeState.Alive || World.I == null) return;
        float best = 3.2f;
        foreach (var ia in World.I.Interactables)
        {
            if (!GodotObject.IsInstanceValid(ia) || !ia.Enabled) continue;
            var to = ia.GlobalPosition - GlobalPosition;
            float d = new Vector2(to.X, to.Z).Length();
            // Each interactable's own radius limits flat distance; the 3.2 score cap applies on
            // top.
            if (d > ia.Radius) continue;
            var dir = (ia.GlobalPosition + Vector3.Up - Eye).Normalized();
            // Lower is better: flat distance minus twice the facing cosine. Looking straight at
            // one 1.5 away scores -0.5.
            float score = d - Aim.Dot(dir) * 2f;
            if (score < best) { best = score; Focus = ia; }
        }
    }
}
