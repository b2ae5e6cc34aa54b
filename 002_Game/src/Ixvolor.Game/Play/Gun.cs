/*
 * Runs one weapon's firing logic for a player on every physics frame. Each frame it advances the
 * cooldown, reload and alt-charge timers, checks whether input may fire, then dispatches to one of
 * three firing routines chosen by the weapon id. Setup must run before the first frame, because
 * the update reads the stored player controller and Def resolves from the id. Each routine spends
 * ammo and builds a ShotSpec, whose fields are adjusted by the variety and the notch strings, and
 * hands it to the world's projectile system along with kick, recoil and sound. Public hooks for
 * dash, primary hits and kills feed ammo or counters back in from outside.
 */
using System.Collections.Generic;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Content;
using Ixvolor.Game.Play;

namespace Ixvolor.Game.Play;

/// Per-weapon fire state. The three weapon IDs map to the thorn spitter, the blunderbuss
/// and the acorn lobber.
public partial class Gun : Node
{
    /// <summary>
    /// Owning player, assigned in Setup and read every frame for life state, aim, eye position and
    /// view feedback.
    /// </summary>
    private PlayerController _p = null!;
    public WeaponId Id { get; private set; }
    public string Variety { get; private set; } = "";
    /// <summary>
    /// Adding to this set directly skips the magazine and alt-charge recompute that AddNotch
    /// performs.
    /// </summary>
    public readonly HashSet<string> Notches = new();

    public int Ammo;
    public int MagSize;
    public float ReloadLeft;
    public float AltCd;
    /// <summary>
    /// Never clamped at zero, so once negative it measures idle time since the cooldown ended;
    /// squirrel_away waits for -0.6.
    /// </summary>
    public float FireCd;
    /// <summary>
    /// Blunderbuss alt uses these charges, regained one per AltCooldown while below the maximum.
    /// </summary>
    public int AltCharges = 1;
    public int AltChargesMax = 1;
    /// <summary>
    /// Thornspitter alt meter from 0 to 1, mirrored on the view through Charge.
    /// </summary>
    public float AltCharge;
    private float _altRecharge;
    private int _shotCount;
    /// <summary>
    /// Counts primary hits with grafted; at 20 the next alt charges about eleven times faster, and
    /// a volley resets it.
    /// </summary>
    private int _graftHits;
    private float _holdTime;
    /// <summary>
    /// Alt state from the previous frame; lets routines detect presses and releases.
    /// </summary>
    private bool _altHeld;
    private float _squirrel;
    private int _bbShots;
    private readonly RandomNumberGenerator _rng = new();
    private readonly List<int> _lobbed = new();
    public float DamageMult = 1f;

    public WeaponDef Def => Weapons.Get(Id);
    public bool Reloading => ReloadLeft > 0f;

    /// <summary>
    /// Starts with a full magazine sized from the weapon definition.
    /// </summary>
    public void Setup(PlayerController p, WeaponId id, string variety)
    {
        _p = p;
        Id = id;
        Variety = variety;
        RecomputeMag();
        Ammo = MagSize;
    }

    public void AddNotch(string id)
    {
        Notches.Add(id);
        RecomputeMag();
        // Both fields are set to 2 here, so gaining second_wish also refills the charges at once;
        // RecomputeMag only raises the maximum.
        if (id == "second_wish") { AltChargesMax = 2; AltCharges = 2; }
    }

    private void RecomputeMag()
    {
        MagSize = Def.Magazine;
        AltChargesMax = Notches.Contains("second_wish") ? 2 : 1;
    }

    private bool Has(string n) => Notches.Contains(n);

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        FireCd -= dt;
        if (AltCd > 0) AltCd -= dt;
        if (AltCharges < AltChargesMax)
        {
            _altRecharge += dt;
            // Leftover time is discarded on each gain: with AltCooldown 3 and 3.05 s accumulated,
            // one charge is added and the timer restarts at 0.
            if (_altRecharge >= Def.AltCooldown) { _altRecharge = 0; AltCharges++; }
        }

        if (ReloadLeft > 0)
        {
            ReloadLeft -= dt;
            if (ReloadLeft <= 0)
            {
                Ammo = MagSize;
                Audio.Sfx.Play("reload_done", -6f, 1f, 0.05f, 30);
            }
        }

        World w = World.I;
        // The mouse path needs a captured cursor and InputEnabled; the gamepad path skips both
        // checks but still needs a living player and unblocked world input.
        bool canShoot = (_p.Life == LifeState.Alive && w != null && !w.InputBlocked && _p.InputEnabled &&
                         Input.MouseMode == Input.MouseModeEnum.Captured) ||
                        (Controls.UsingPad && w != null && !w.InputBlocked && _p.Life == LifeState.Alive);
        if (!canShoot)
        {
            // Clearing the charge here means a volley cannot fire on release after input is
            // regained, since release needs AltCharge above 0.25.
            _holdTime = 0;
            AltCharge = 0;
            _p.View.Charge(0);
            return;
        }

        // squirrel away: trickle ammo while not shooting
        if (Has("squirrel_away") && FireCd < -0.6f && Ammo < MagSize && ReloadLeft <= 0)
        {
            // Starts 0.6 s after the fire cooldown has expired and adds one round per 0.5 s;
            // reloads pause it.
            _squirrel += dt;
            if (_squirrel > 0.5f) { _squirrel = 0; Ammo++; }
        }

        bool fire = Input.IsActionPressed("hw_fire");
        bool alt = Input.IsActionPressed("hw_alt");
        bool reload = Input.IsActionJustPressed("hw_reload");

        // A manual reload only starts when the magazine is not full and no reload is running.
        if (reload && Ammo < MagSize && ReloadLeft <= 0) StartReload();

        switch (Id)
        {
            case WeaponId.Thornspitter: Thornspitter(dt, fire, alt); break;
            case WeaponId.Blunderbuss: Blunderbuss(dt, fire, alt); break;
            // Any id other than the first two runs the lobber logic.
            default: Lobber(dt, fire, alt); break;
        }
        // Stored after dispatch so that each routine compares this frame's alt with the previous
        // one.
        _altHeld = alt;
    }

    private void StartReload()
    {
        // Keeps repeated auto-reload calls from restarting a reload already in progress.
        if (ReloadLeft > 0) return;
        ReloadLeft = Def.Reload;
        _p.View.Reload(Def.Reload);
        Audio.Sfx.Play("reload_" + Id.ToString().ToLowerInvariant(), -4f, 1f, 0.05f, 30);
        World.I?.Bark("reload", 0.35f);
    }

    /// quick quiver: dash refills mag + clears reload.
    public void OnDash()
    {
        // Has no effect on a full magazine, so a dash at full ammo shows no burst.
        if (Has("quick_quiver") && Ammo < MagSize)
        {
            Ammo = MagSize; ReloadLeft = 0;
            Art.Fx.Burst(_p.Eye + _p.Aim, 0.4f, 4, 0, 0.2f);
        }
    }

    private Vector3 Spread(Vector3 dir, float deg)
    {
        // A non-positive cone angle returns the aim unchanged.
        if (deg <= 0) return dir;
        // sample inside a cone
        Basis b = Basis.LookingAt(dir, Mathf.Abs(dir.Y) > 0.98f ? Vector3.Right : Vector3.Up);
        // The square root of a uniform sample biases the angle outward, spreading hits more evenly
        // over the cone's cross-section instead of clustering at the centre.
        float a = Mathf.DegToRad(deg) * Mathf.Sqrt(_rng.Randf());
        float th = _rng.Randf() * Mathf.Tau;
        Vector3 local = new Vector3(Mathf.Cos(th) * Mathf.Tan(a), Mathf.Sin(th) * Mathf.Tan(a), -1f).Normalized();
        return (b * local).Normalized();
    }

    private Vector3 MuzzleWorld => _p.View.Weapon.Muzzle.GlobalPosition;

    // ---------------------------------------------------------------- thornspitter
    private void Thornspitter(float dt, bool fire, bool alt)
    {
        var def = Def;
        // Holding alt suppresses primary fire, so the two modes never fire on the same frame.
        bool wantFire = fire && !alt && ReloadLeft <= 0;
        _holdTime = wantFire ? _holdTime + dt : 0;
        if (wantFire && FireCd <= 0)
        {
            if (Ammo <= 0) { StartReload(); return; }
            Ammo--;
            _shotCount++;
            FireCd = 1f / def.FireRate;
            // Example with long_stem: 0.6 s held gives chargeT 0.5, so spread times 0.6 and damage
            // times 1.15.
            float chargeT = Has("long_stem") ? Mathf.Clamp(_holdTime / 1.2f, 0f, 1f) : 0f;
            float spread = def.SpreadDeg * (1f - chargeT * 0.8f);
            float dmg = def.Damage * (1f + chargeT * 0.3f) * DamageMult;
            Vector3 d = Spread(_p.Aim, spread);
            // The counter includes every primary shot, so each thirtieth one becomes a pod with a
            // fixed 60 damage.
            bool rosePod = Has("rose_hip") && _shotCount % 30 == 0;
            var spec = new ShotSpec
            {
                Kind = rosePod ? ShotKind.SeedPod : ShotKind.Thorn,
                Damage = rosePod ? 60 : dmg, Speed = def.Speed,
                HitKind = Core.HitKind.Primary,
                Ricochet = Variety == "briar" ? 1 : 0,
                Splinter = Has("splinter")
            };
            World.I.Projectiles.Fire(spec, _p.Eye, d, MuzzleWorld, true);
            World.I.SendFire(Id, 0, _p.Eye, d);
            _p.View.Kick(0.45f);
            _p.Recoil += 0.25f;
            Audio.Sfx.Play("thorn_fire", -7f, 1f, 0.08f, 20);
            // Emptying the magazine starts the reload at once rather than on the next trigger
            // pull.
            if (Ammo == 0) StartReload();
        }

        bool graftFree = Has("grafted") && _graftHits >= 20;
        if (alt && AltCd <= 0 && ReloadLeft <= 0 && Ammo > 0)
        {
            // A full charge takes 0.55 s normally or 0.05 s when graftFree.
            AltCharge = Mathf.Min(1f, AltCharge + dt / (graftFree ? 0.05f : 0.55f));
            _p.View.Charge(AltCharge);
            // Pitch rises with the charge, from 0.8 toward 1.4.
            if (AltCharge > 0.05f && AltCharge < 0.99f) Audio.Sfx.Play("charge", -10f, 0.8f + AltCharge * 0.6f, 0f, 120);
        }
        else if (!alt && _altHeld && AltCharge > 0.25f)
        {
            // release: volley
            bool pruned = Has("pruned");
            int count = pruned ? 9 : 5;
            // The volley size does not depend on ammo spent: with Ammo 2 and no pruned, 2 rounds
            // buy 5 thorns; pruned empties the magazine for 9.
            int cost = pruned ? Ammo : System.Math.Min(Ammo, 5);
            Ammo -= cost;
            // Damage runs from 0.6 of AltDamage with no charge to the full value at charge 1.
            float dmg = def.AltDamage * (0.6f + 0.4f * AltCharge) * DamageMult;
            for (int i = 0; i < count; i++)
            {
                Vector3 d = Spread(_p.Aim, 4.5f);
                var spec = new ShotSpec
                {
                    Kind = ShotKind.Thorn, Damage = dmg, Speed = def.Speed * 1.1f,
                    HitKind = Core.HitKind.Alt, Heavy = true,
                    Ricochet = Variety == "briar" ? 1 : 0,
                    Big = true
                };
                World.I.Projectiles.Fire(spec, _p.Eye, d, MuzzleWorld, true);
            }
            World.I.SendFire(Id, 1, _p.Eye, _p.Aim);
            _p.View.Kick(1.4f); _p.Recoil += 1.2f; _p.Shake(0.2f);
            Audio.Sfx.Play("volley", -2f, 1f, 0.05f, 30);
            AltCd = def.AltCooldown;
            AltCharge = 0;
            _graftHits = 0;
            _p.View.Charge(0);
            if (Ammo <= 0) StartReload();
        }
        else if (!alt) { AltCharge = 0; _p.View.Charge(0); }
    }

    /// <summary>
    /// Only counts while grafted is held; the volley is what resets the count.
    /// </summary>
    public void OnPrimaryHit()
    {
        if (Has("grafted")) _graftHits++;
    }

    // ---------------------------------------------------------------- blunderbuss
    private void Blunderbuss(float dt, bool fire, bool alt)
    {
        var def = Def;
        if (fire && FireCd <= 0 && ReloadLeft <= 0)
        {
            if (Ammo <= 0) { StartReload(); return; }
            Ammo--;
            _bbShots++;
            FireCd = 1f / def.FireRate;
            // Example with fluffy and choke and a SpreadDeg of 10: pellets rise by 3 and spread
            // becomes 10 times 0.6 plus 1, which is 7 degrees.
            int pellets = def.Pellets + (Has("fluffy") ? 3 : 0);
            float spread = def.SpreadDeg * (Has("choke") ? 0.6f : 1f) + (Has("fluffy") ? 1f : 0f);
            // Every fourth blunderbuss shot pierces up to 3 when clock_strikes is held.
            bool clock = Has("clock_strikes") && _bbShots % 4 == 0;
            for (int i = 0; i < pellets; i++)
            {
                Vector3 d = Spread(_p.Aim, spread);
                var spec = new ShotSpec
                {
                    Kind = ShotKind.Seed, Damage = def.Damage * DamageMult, Speed = def.Speed,
                    HitKind = Core.HitKind.Primary,
                    Falloff = Has("choke") ? 24f : 12f,
                    Pierce = clock ? 3 : 0,
                    Sticky = Variety == "thistledown"
                };
                World.I.Projectiles.Fire(spec, _p.Eye, d, MuzzleWorld, i == 0);
            }
            World.I.SendFire(Id, 0, _p.Eye, _p.Aim);
            _p.View.Kick(1.6f);
            _p.Recoil += 2.2f; _p.Shake(0.22f);
            Audio.Sfx.Play("blunder_fire", -1f, 1f, 0.05f, 30);
            Art.Fx.Puff(MuzzleWorld + _p.Aim * 0.4f, 0.9f, 1, 0, 0.4f, _p.Aim * 4f, 0f);
            if (Ammo == 0) StartReload();
        }
        // Triggers on the press edge only, so holding alt spends one charge; spending resets the
        // regeneration timer.
        if (alt && !_altHeld && AltCharges > 0)
        {
            AltCharges--;
            _altRecharge = 0;
            bool gale = Has("gale_force");
            // gale_force doubles the gust's first scale argument and triples its damage.
            World.I.Gust(_p.Eye, _p.Aim, gale ? 2f : 1f, def.AltDamage * (gale ? 3f : 1f) * DamageMult);
            World.I.SendFire(Id, 1, _p.Eye, _p.Aim);
            _p.View.Kick(0.8f);
            Audio.Sfx.Play("wish", -2f, 1f, 0.05f, 30);
            // Six puffs placed 1.2 units apart along the aim, each larger than the one before.
            for (int i = 0; i < 6; i++)
                Art.Fx.Puff(MuzzleWorld + _p.Aim * (0.5f + i * 1.2f), 0.8f + i * 0.25f, 1, 0, 0.5f, _p.Aim * 10f, 0f);
        }
    }

    public void OnKill()
    {
        // Applies only to the blunderbuss and never beyond the magazine size.
        if (Has("seed_bank") && Id == WeaponId.Blunderbuss && Ammo < MagSize) Ammo++;
    }

    // ---------------------------------------------------------------- acorn lobber
    private void Lobber(float dt, bool fire, bool alt)
    {
        var def = Def;
        if (fire && FireCd <= 0 && ReloadLeft <= 0)
        {
            if (Ammo <= 0) { StartReload(); return; }
            Ammo--;
            FireCd = 1f / def.FireRate;
            // Tilts the aim upward before normalising, so a level aim launches the acorn in a
            // shallow arc.
            Vector3 d = (_p.Aim + Vector3.Up * 0.16f).Normalized();
            var spec = new ShotSpec
            {
                Kind = ShotKind.Acorn, Damage = def.Damage * DamageMult, Speed = def.Speed,
                HitKind = Core.HitKind.Primary,
                Gravity = 16f,
                Bounces = 2 + (Has("bouncy_castle") ? 3 : 0),
                BounceGrow = Has("bouncy_castle") ? 0.1f : 0f,
                Fuse = 1.6f,
                Radius = 2.6f * (Has("bigger_nuts") ? 1.4f : 1f),
                Split = Variety == "buckeye",
                Cluster = Has("cluster"),
                DirectMult = Has("hard_shell") ? 2f : 1f,
                Sticky = Has("sticky_sap")
            };
            // Spawns slightly ahead of the eye along the aim.
            World.I.Projectiles.Fire(spec, _p.Eye + _p.Aim * 0.3f, d, MuzzleWorld, true);
            World.I.SendFire(Id, 0, _p.Eye, d);
            _p.View.Kick(0.9f);
            Audio.Sfx.Play("lob", -3f, 1f, 0.05f, 30);
        }
        // The cooldown is spent even when nothing detonates, and the click sound marks that case.
        if (alt && !_altHeld && AltCd <= 0)
        {
            AltCd = def.AltCooldown;
            int det = World.I.Projectiles.DetonateMine();
            if (det > 0) { Audio.Sfx.Play("detonate", -2f, 1f, 0.05f, 30); _p.View.Kick(0.4f); }
            else Audio.Sfx.Play("click", -6f, 1f, 0.05f, 30);
        }
    }
}
