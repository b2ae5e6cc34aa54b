/*
 * Resolves combat against enemies. Hit takes one landed blow and scales it by the attacker's
 * fighter multipliers, boons and the enemy's vulnerability. It then may shatter a frozen target,
 * deals the damage, fires on-hit boon effects, applies mark, chill, snag and jolt, and kills when
 * health reaches zero. Results come back in a HitOut holding damage, flags and a list of Fx
 * requests that the host must act on. Status state lives on EnemyState and decays in Tick, which
 * also deals snag damage for movement, while SecondTick resets the per-second royal jelly cap.
 * Fighters is indexed by slot 0 to 3, and the enemy's owner bitmasks use the same slot bits.
 */
using Ixvolor.Core.Boons;

namespace Ixvolor.Core.Combat;

/// <summary>
/// All the numbers of hit + damage + effect.
/// The host calls Hit once per bolt/thorn/blade it lands on something with health.
/// </summary>
public sealed class CombatRules
{
    /// <summary>
    /// Pips needed to discharge; Static Frost lowers it to 2 in AddJolt.
    /// </summary>
    public const int JoltThreshold = 3;
    /// <summary>
    /// Chill stacks at which a non-boss freezes; Freeze also sets Chill to this value.
    /// </summary>
    public const int ChillToFreeze = 5;
    /// <summary>
    /// Snag ceiling, ignored when the applying fighter has crown_of_thorns.
    /// </summary>
    public const int SnagCap = 8;
    public const float MarkSeconds = 8f;
    public const float ShatterHeavyDamage = 30f;
    /// <summary>
    /// Fraction of MaxHp a fighter must deal for drop credit: MaxHp 200 needs 80 damage.
    /// </summary>
    public const float KillCreditShare = 0.4f;

    /// <summary>Slot indices into the party array; null where the hedge has no fighter.</summary>
    public readonly Fighter?[] Fighters = new Fighter?[4];

    /// <summary>
    /// Out-of-range slots give null, so owner fields holding negative values can be passed straight
    /// in and null-checked.
    /// </summary>
    public Fighter? F(int slot) => slot is >= 0 and < 4 ? Fighters[slot] : null;

    /// <summary>
    /// Health starts full, and Iron is set only for the three listed kinds.
    /// </summary>
    public static EnemyState NewEnemy(int id, EnemyKind kind, float hp, bool elite = false, bool boss = false) => new()
    {
        Id = id, Kind = kind, MaxHp = hp, Hp = hp, Elite = elite, Boss = boss,
        Iron = kind is EnemyKind.Beetle or EnemyKind.Kettle or EnemyKind.Chopper,
    };

    // ---- one hit ---------------------------------------------------------

    public HitOut Hit(int attacker, EnemyState e, HitIn h)
    {
        var o = new HitOut();
        // A dead enemy returns an empty HitOut and is left unchanged.
        if (e.Dead) return o;
        var f = F(attacker);
        float dmg = h.Damage;

        // Unscaled hits skip every fighter multiplier and bee boon but still take Vulnerability
        // below.
        if (!h.Unscaled && f is not null)
        {
            dmg *= f.DamageMult;
            if (e.Elite || e.Boss) dmg *= f.EliteBossMult;
            // Wings: a mid-air primary or alt blow has a one-in-four chance
            // to land twice as hard.
            if (f.Kin == Kin.Fairy && h.Airborne && h.Kind is HitKind.Primary or HitKind.Alt
                && h.Roll < 0.25f) { dmg *= 2f; o.Crit = true; }

            if (h.Kind == HitKind.Bee)
            {
                // V is a percent: 50 gives ×1.5.
                if (f.Has("live_wire_bees")) dmg *= 1f + f.V("live_wire_bees") / 100f;
                var snagger = F(e.SnagOwner);
                // The extra snag stack goes into h.SnagStacks, so ApplyStatuses below applies it
                // with this hit.
                if (e.Snag > 0 && snagger is not null && snagger != f && snagger.Has("thicket_buzz"))
                {
                    dmg *= 1f + snagger.V("thicket_buzz") / 100f; h.SnagStacks++;
                }
            }
        }

        // Vulnerability is applied before the shatter check, so the 30-damage threshold compares
        // the already boosted amount.
        dmg *= Vulnerability(e);

        // A heavy blow on something frozen breaks it — unless the blow was itself a shatter.
        if (e.IsFrozen && !e.Boss && (h.Heavy || dmg >= ShatterHeavyDamage) && h.Kind != HitKind.Shatter)
            Shatter(attacker, e, o);

        // The blow's own damage lands after any shatter burst; Deal never marks death, so the kill
        // is decided at the end.
        Deal(attacker, e, dmg, o);

        if (!e.Dead && f is not null)
        {
            OnHitBoons(attacker, f, e, h, dmg, o);
        }

        // Runs even with no fighter, in which case only the hit's own chill and mark apply.
        ApplyStatuses(attacker, f, e, h, o);

        // Placed after all effects so thorn_lash and crush damage can also finish the enemy.
        if (e.Hp <= 0f && !e.Dead)
            Kill(attacker, e, o);

        return o;
    }

    public static float Vulnerability(EnemyState e)
    {
        // Bonuses add: Supercharge 0.2 while jolted plus thistledown gives 1.45.
        float v = 1f;
        if (e.Jolt > 0) v += e.Supercharge;
        if (e.IsFrozen) v += e.DeepFreeze;
        if (e.Dusted > 0f) v += 0.25f;           // thistledown vulnerability
        return v;
    }

    // ---- damage, freeze, snag, discharge ----------------------------------

    private void Deal(int attacker, EnemyState e, float dmg, HitOut o)
    {
        dmg = MathF.Max(0, dmg);
        // DamageBy records only health actually removed while o.Damage keeps overkill: Hp 10 and
        // dmg 25 leave Hp −15, DamageBy +10, o.Damage +25.
        float dealt = MathF.Min(dmg, MathF.Max(0, e.Hp));
        e.Hp -= dmg;
        o.Damage += dmg;
        // The unsigned cast rejects negative slots and slots above 3 in one test.
        if ((uint)attacker < 4) e.DamageBy[attacker] += dealt;
    }

    private void Shatter(int attacker, EnemyState e, HitOut o)
    {
        // The freezer's boons shape the burst, with the attacker as fallback.
        var f = F(e.FreezeOwner) ?? F(attacker);
        // Half of MaxHp capped at 250: MaxHp 300 gives 150, MaxHp 1000 gives 250; brittle V 20
        // then multiplies by 1.2.
        float burst = MathF.Min(e.MaxHp * 0.5f, 250f);
        if (f is not null && f.Has("brittle")) burst *= 1f + f.V("brittle") / 100f;
        // Freeze and chill are cleared before dealing, so the burst itself cannot trigger another
        // shatter.
        e.Frozen = 0f; e.Chill = 0; e.ChillOwners = 0; o.Shattered = true;
        o.Fx.Add(new() { Kind = FxKind.Shatter, Owner = attacker, From = e.Id });
        Deal(attacker, e, burst, o);
        if (f is not null && f.Has("brittle"))
        {
            o.Fx.Add(new() { Kind = FxKind.ChillArea, Owner = f.Slot, From = e.Id, Count = 3, Radius = 5f });
        }
        if (f is not null && f.Has("absolute_zero"))
            o.Fx.Add(new() { Kind = FxKind.FreezeArea, Owner = f.Slot, From = e.Id,
                             Radius = f.V2("absolute_zero") });
    }

    /// <summary>Boon effects that fire with the blow itself.</summary>
    private void OnHitBoons(int a, Fighter f, EnemyState e, HitIn h, float dmg, HitOut o)
    {
        switch (h.Kind)
        {
            case HitKind.Primary:
                f.HitCount++;
                // HitCount grows only on primary hits, so this fires on every sixth primary hit.
                if (f.Has("thunderclap") && f.HitCount % 6 == 0)
                    o.Fx.Add(new() { Kind = FxKind.Bolt, Owner = a, From = e.Id,
                        Amount = f.V("thunderclap"), Count = 2, Radius = 6f, Pips = 2 });
                break;

            case HitKind.Alt:
                // The chain amount is a percent of the final scaled damage of this blow.
                if (f.Has("rolling_thunder"))
                    o.Fx.Add(new() { Kind = FxKind.Chain, Owner = a, From = e.Id,
                        Amount = dmg * f.V("rolling_thunder") / 100f, Count = 3, Radius = 8f, Pips = 1 });
                if (f.Has("snowball"))
                    o.Fx.Add(new() { Kind = FxKind.ChillArea, Owner = a, From = e.Id,
                        Amount = f.V("snowball"), Count = 3, Radius = f.V2("snowball") });
                if (f.Has("thorn_lash"))
                {
                    o.Fx.Add(new() { Kind = FxKind.Pull, Owner = a, From = e.Id, Amount = f.V2("thorn_lash") });
                    // Dealt directly, so this extra damage gets no multiplier or vulnerability.
                    Deal(a, e, f.V("thorn_lash"), o);
                }
                if (f.Has("smoke_out"))
                    o.Fx.Add(new() { Kind = FxKind.Bees, Owner = a, From = e.Id, Count = 1, Amount = f.BeeDamage() });
                break;

            case HitKind.Bee:
                // All bee heals share a cap of 12 per second: V 5 with 10 already gained heals
                // only 2. SecondTick clears the total.
                if (f.Has("royal_jelly") && f.JellyThisSecond < 12f)
                {
                    float gain = MathF.Min(f.V("royal_jelly"), 12f - f.JellyThisSecond);
                    f.JellyThisSecond += gain;
                    o.Fx.Add(new() { Kind = FxKind.Heal, Owner = a, Amount = gain });
                }
                break;
        }
    }

    private void ApplyStatuses(int a, Fighter? f, EnemyState e, HitIn h, HitOut o)
    {
        // Starts from the stacks the host sent; boons below add to them.
        int jolt = h.JoltPips, chill = h.ChillStacks, snag = h.SnagStacks;
        bool mark = h.Mark;
        // A negative MarkOwner means the attacker owns the mark.
        int markOwner = h.MarkOwner >= 0 ? h.MarkOwner : a;

        if (f is not null)
        {
            if (h.Kind == HitKind.Primary)
            {
                if (f.Has("nip")) chill++;
                if (f.Has("briar_shot")) snag++;
                if (f.Has("busy_bee")) mark = true;
            }
            if (h.Kind == HitKind.Alt && f.Has("thorn_lash")) snag += 2;
            if (h.Kind == HitKind.Bee)
            {
                // Every bee hit marks, with or without boons.
                mark = true;
                if (f.Has("live_wire_bees")) jolt += 1;
                if (f.Has("honey_trap")) snag += 1;
                // Pollination's V is truncated to whole stacks.
                if (h.CarriesAllySnag && f.Has("pollination")) snag += (int)f.V("pollination");
            }
        }

        // The mark is set even on a killing blow so Kill can release bees from it; chill, snag and
        // jolt skip an enemy already at zero health.
        if (mark) { e.Mark = MarkSeconds; e.MarkOwner = markOwner; }
        if (e.Hp <= 0f) return;

        if (chill > 0) AddChill(a, e, chill, o);
        if (snag > 0 && f is not null) AddSnag(a, f, e, snag, o);
        if (jolt > 0 && f is not null) AddJolt(a, f, e, jolt, o);
    }

    // ---- jolt ------------------------------------------------------------

    public void AddJolt(int a, Fighter f, EnemyState e, int pips, HitOut o)
    {
        // Cold Front: feeding jolt into a thing chilled by another fighter freezes it first.
        if (f.Has("cold_front") && (e.ChillOwners & ~(1 << a)) != 0 && !e.IsFrozen && !e.Boss)
            Freeze(a, e, f.V("cold_front"), o);

        // Each call restarts the five-second jolt window.
        e.Jolt += pips; e.JoltTimer = 5f;
        if (e.JoltOwner < 0 || pips > 0) e.JoltOwner = a;
        if (f.Has("supercharged"))
            e.Supercharge = MathF.Max(e.Supercharge, f.V("supercharged") / 100f);

        // The first other fighter holding static_frost whose chill is on the enemy lowers the
        // threshold.
        int need = JoltThreshold;
        // Static Frost: a sibling's chill already on it → threshold 2.
        for (int s = 0; s < 4; s++)
        {
            var other = F(s);
            if (other is not null && s != a && other.Has("static_frost") && (e.ChillOwners & (1 << s)) != 0) { need = 2; break; }
        }
        if (e.Jolt >= need) Discharge(a, f, e, o);
    }

    private void Discharge(int a, Fighter f, EnemyState e, HitOut o)
    {
        // Discharge empties the jolt and stuns for at least 0.35 seconds.
        e.Jolt = 0; e.Stun = MathF.Max(e.Stun, 0.35f); o.Discharged = true;

        // 30 + 8 per Thunder boon, halved below.
        float heat = f.Has("heat_lightning") ? f.V("heat_lightning") / 100f : 0f;
        // Three Thunder boons with heat_lightning 50: (30 + 24) × 1.5 = 81 in the Fx, 40.5 to this
        // enemy.
        float volt = (30f + 8f * f.Build.CountOf(Patron.Thunder)) * (1f + heat);
        // Only the first matching static_frost holder boosts the volt.
        if ((e.ChillOwners & ~(1 << a)) != 0)
            for (int s = 0; s < 4; s++)
            {
                var other = F(s);
                if (other is not null && s != a && other.Has("static_frost") && (e.ChillOwners & (1 << s)) != 0)
                { volt *= 1f + other.V("static_frost") / 100f; break; }
            }
        int arcs = 2 + (f.Has("heat_lightning") ? 1 : 0);
        o.Fx.Add(new() { Kind = FxKind.Discharge, Owner = a, From = e.Id, Amount = volt, Count = arcs, Radius = 8f, Pips = 1 });
        Deal(a, e, volt * 0.5f, o);

        // Discharging into a frozen non-boss shatters it before shrapnel is requested.
        if (f.Has("hailstorm") && e.IsFrozen && !e.Boss)
        {
            Shatter(a, e, o);
            o.Fx.Add(new() { Kind = FxKind.Shrapnel, Owner = a, From = e.Id, Amount = f.V("hailstorm"), Count = 4, Radius = 6f });
        }
        if (f.Has("ball_lightning") && Roll(e, f) < f.V2("ball_lightning") / 100f)
            o.Fx.Add(new() { Kind = FxKind.Ball, Owner = a, From = e.Id, Amount = f.V("ball_lightning") });
    }

    private static float Roll(EnemyState e, Fighter f)
    {
        // Deterministic: the same enemy id, hit count and bees-released count always give the same
        // value in [0, 1), in steps of 1/65536.
        uint x = (uint)(e.Id * 2654435761) ^ (uint)(f.HitCount * 40503) ^ (uint)(f.BeesReleased * 9973);
        x ^= x >> 15; x *= 0x2c1b3c6d; x ^= x >> 12;
        return (x & 0xffff) / 65536f;
    }

    // ---- chill, freeze, snag ----------------------------------------------

    public void AddChill(int a, EnemyState e, int stacks, HitOut o)
    {
        if (e.IsFrozen) return;                      // re-chilling a frozen thing does nothing
        e.Chill += stacks;
        e.ChillTimer = 2f;
        // Records this slot among the chillers, which Cold Front and Static Frost check.
        if ((uint)a < 4) e.ChillOwners |= 1 << a;
        // Bosses cap at 3 chill stacks and never reach the freeze threshold.
        if (e.Boss) e.Chill = Math.Min(e.Chill, 3);
        else if (e.Chill >= ChillToFreeze)
        {
            var f = F(a);
            // Freeze length comes from the fighter, or 2 seconds without one.
            Freeze(a, e, f?.FreezeSeconds() ?? 2f, o);
        }
    }

    public void Freeze(int a, EnemyState e, float seconds, HitOut o)
    {
        if (e.Boss) return;
        var f = F(a);
        // The longer duration wins, but owner and DeepFreeze always move to the newest freezer.
        e.Frozen = MathF.Max(e.Frozen, seconds);
        e.FreezeOwner = a;
        e.Chill = ChillToFreeze;
        e.DeepFreeze = f is not null && f.Has("deep_freeze") ? f.V("deep_freeze") / 100f : 0f;
        o.Froze = true;
        // Without a fighter no freeze boons fire.
        if (f is null) return;

        if (f.Has("cold_comfort"))
            o.Fx.Add(new() { Kind = FxKind.ShieldAllies, Owner = a, From = e.Id,
                             Amount = f.V("cold_comfort"), Radius = 15f });
        // Hoarthorn: the first holder who froze the enemy or has snag on it bursts the thorns.
        for (int s = 0; s < 4; s++)
        {
            var other = F(s);
            if (other is not null && other.Has("hoarthorn") && e.Snag > 0
                && (s == a || (e.SnagOwners & (1 << s)) != 0))
            {
                // Scales with current snag: V 4 with 5 stacks bursts for 20.
                o.Fx.Add(new() { Kind = FxKind.Burst, Owner = s, From = e.Id,
                                 Amount = other.V("hoarthorn") * e.Snag, Count = 2, Radius = 4f });
                break;
            }
        }
    }

    public void AddSnag(int a, Fighter f, EnemyState e, int stacks, HitOut o)
    {
        // crown_of_thorns lifts SnagCap and at 10 stacks spends them all: 8 + 3 = 11 resets to 0
        // and deals V.
        bool cot = f.Has("crown_of_thorns");
        e.Snag = cot ? e.Snag + stacks : Math.Min(SnagCap, e.Snag + stacks);
        e.SnagTimer = 1.5f;
        // The highest per-metre rate seen is kept.
        e.SnagPerM = MathF.Max(e.SnagPerM, f.SnagPerMetre());
        // SnagOwner is the latest applier; SnagOwners keeps every applier until snag decays to
        // zero.
        e.SnagOwner = a; if ((uint)a < 4) e.SnagOwners |= 1 << a;
        if (f.Has("honey_trap")) e.Honey = 3f;
        if (cot && e.Snag >= 10)
        {
            e.Snag = 0;
            o.Fx.Add(new() { Kind = FxKind.Crush, Owner = a, From = e.Id, Amount = f.V("crown_of_thorns") });
            // This damage can drop health to zero; Hit's final check then kills.
            Deal(a, e, f.V("crown_of_thorns"), o);
        }
    }

    // ---- death ------------------------------------------------------------

    private void Kill(int a, EnemyState e, HitOut o)
    {
        e.Dead = true; o.Killed = true;

        // Drop credit to the killer and to everyone who dealt at least the credit share of its health.
        for (int s = 0; s < 4; s++)
            if (s == a || e.DamageBy[s] >= e.MaxHp * KillCreditShare) o.KillCredit.Add(s);

        var mo = F(e.MarkOwner);
        if (e.Mark > 0f && mo is not null)
        {
            // One bee, or busy_bee's V2 count, plus drone_army's V2.
            int bees = mo.Has("busy_bee") ? (int)mo.V2("busy_bee") : 1;
            if (mo.Has("drone_army")) bees += (int)mo.V2("drone_army");
            // Flags snag applied by a fighter other than the mark owner.
            bool allySnag = e.Snag > 0 && (e.SnagOwners & ~(1 << mo.Slot)) != 0;
            o.Fx.Add(new() { Kind = FxKind.Bees, Owner = mo.Slot, From = e.Id, Count = bees,
                             Amount = mo.BeeDamage(), Flag = allySnag });
        }
        var snagger = F(e.SnagOwner);
        if (e.Snag > 0 && snagger is not null && snagger.Has("burrs"))
        {
            // Rounded percent of the current stacks, at least 1: Snag 6 with V 50 passes 3.
            int pass = Math.Max(1, (int)MathF.Round(e.Snag * snagger.V("burrs") / 100f));
            o.Fx.Add(new() { Kind = FxKind.SpreadSnag, Owner = snagger.Slot, From = e.Id, Amount = pass,
                             Count = 3, Radius = 6f });
        }
    }

    /// <summary>Call once per bee released, by the worker. Queen's Guard's 1-in-15.</summary>
    public bool NextBeeIsQueen(int slot)
    {
        var f = F(slot);
        if (f is null) return false;
        // Counts every bee, with or without the boon; Roll also reads this count.
        f.BeesReleased++;
        return f.Has("queens_guard") && f.BeesReleased % 15 == 0;
    }

    // ---- tick -------------------------------------------------------------

    /// <summary>Decay, and snag damage for movement.</summary>
    public HitOut Tick(EnemyState e, float dt, float movedMetres, float knockbackMetres = 0f)
    {
        var o = new HitOut();
        if (e.Dead) return o;

        // While frozen, chill does not decay; thawing clears chill, its owners and DeepFreeze.
        if (e.Frozen > 0f)
        {
            e.Frozen -= dt;
            if (e.Frozen <= 0f) { e.Frozen = 0f; e.Chill = 0; e.ChillOwners = 0; e.DeepFreeze = 0f; }
        }
        else if (e.Chill > 0 && (e.ChillTimer -= dt) <= 0f)
        {
            // Chill loses one stack every 2 seconds.
            e.Chill--; e.ChillTimer = 2f;
            if (e.Chill == 0) e.ChillOwners = 0;
        }
        // Jolt drops entirely after 5 seconds without new pips.
        if (e.Jolt > 0 && (e.JoltTimer -= dt) <= 0f) { e.Jolt = 0; e.Supercharge = 0f; }
        if (e.Mark > 0f) e.Mark = MathF.Max(0, e.Mark - dt);
        if (e.Dusted > 0f) e.Dusted = MathF.Max(0, e.Dusted - dt);
        if (e.Drowsy > 0f) e.Drowsy = MathF.Max(0, e.Drowsy - dt);
        if (e.Stun > 0f) e.Stun = MathF.Max(0, e.Stun - dt);
        if (e.Honey > 0f) e.Honey = MathF.Max(0, e.Honey - dt);

        if (e.Snag > 0)
        {
            var snagger = F(e.SnagOwner);
            float roses = snagger is not null && snagger.Has("rose_thorns") ? snagger.V("rose_thorns") : 1f;
            // Snag 4, SnagPerM 0.5, moved 2 m and knocked 1 m with rose_thorns V 3: 4 × 0.5 × (2 +
            // 3) = 10.
            float hurt = e.Snag * e.SnagPerM * (movedMetres + knockbackMetres * roses);
            if (hurt > 0f) Deal(e.SnagOwner, e, hurt, o);
            if ((e.SnagTimer -= dt) <= 0f)
            {
                // One stack falls off every 1.5 seconds.
                e.Snag--; e.SnagTimer = 1.5f;
                if (e.Snag == 0) e.SnagOwners = 0;
            }
            // Movement damage credits the snag owner as the killer.
            if (e.Hp <= 0f) Kill(e.SnagOwner, e, o);
        }
        return o;
    }

    public void SecondTick()
    {
        // Must be called once per second for the royal jelly cap in OnHitBoons to mean per second.
        foreach (var f in Fighters) if (f is not null) f.JellyThisSecond = 0f;
    }
}
