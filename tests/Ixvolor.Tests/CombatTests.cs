/*
 * Checks how CombatRules settles hits and ticks between party fighters and enemies. It covers kill
 * credit, chill freezing, thawing and shattering, bolts every sixth primary hit, Jolt discharge,
 * bees released on marked kills, snag damage from movement, and the royal jelly heal cap. The
 * Party helper seats one fighter per boon list.
 */
using Ixvolor.Core;
using Ixvolor.Core.Boons;
using Ixvolor.Core.Combat;

namespace Ixvolor.Tests;

public class CombatTests
{
    /// <summary>
    /// Each array is one fighter's boon ids, taken at Common, and its index is the fighter's slot.
    /// </summary>
    static CombatRules Party(params string[][] builds)
    {
        var rules = new CombatRules();
        for (int s = 0; s < builds.Length; s++)
        {
            var b = new Build();
            foreach (var id in builds[s]) b.Take(id, Rarity.Common);
            rules.Fighters[s] = new Fighter { Slot = s, Build = b };
        }
        return rules;
    }

    [Fact]
    public void LethalHitCreditsKillerAndBigHelpers()
    {
        // The enemy has 100 hp. Slot 1 deals 45, slot 2 deals 10, and slot 0 finishes it with 60.
        var rules = Party([], [], []);
        var e = CombatRules.NewEnemy(1, EnemyKind.Sootling, 100f);
        rules.Hit(1, e, HitIn.Of(HitKind.Primary, 45f));
        rules.Hit(2, e, HitIn.Of(HitKind.Primary, 10f));
        var o = rules.Hit(0, e, HitIn.Of(HitKind.Primary, 60f));
        Assert.True(o.Killed);
        Assert.True(e.Dead);
        // Credit goes to the killer (slot 0) and to slot 1's 45, but not to slot 2's 10.
        Assert.Equal([0, 1], o.KillCredit);
        // Hitting a dead enemy reports no second kill.
        Assert.False(rules.Hit(0, e, HitIn.Of(HitKind.Primary, 5f)).Killed);
    }

    [Fact]
    public void ChillFreezesThenThawsAndAHeavyBlowShatters()
    {
        var rules = Party(["nip"]);
        var e = CombatRules.NewEnemy(1, EnemyKind.Slick, 1000f);
        // One hit short of ChillToFreeze leaves the enemy unfrozen, and the next hit freezes it
        // with Slow at 1.
        for (int i = 0; i < CombatRules.ChillToFreeze - 1; i++) rules.Hit(0, e, HitIn.Of(HitKind.Primary, 1f));
        Assert.False(e.IsFrozen);
        Assert.True(rules.Hit(0, e, HitIn.Of(HitKind.Primary, 1f)).Froze);
        Assert.Equal(1f, e.Slow);

        // A heavy Alt hit on a frozen enemy shatters it, emits Shatter fx and ends the freeze.
        var shatter = rules.Hit(0, e, HitIn.Of(HitKind.Alt, 1f, heavy: true));
        Assert.True(shatter.Shattered);
        Assert.Contains(shatter.Fx, f => f.Kind == FxKind.Shatter);
        Assert.False(e.IsFrozen);

        var boss = CombatRules.NewEnemy(2, EnemyKind.Kettle, 1000f, boss: true);
        // A boss takes ten chilling hits but never freezes, and its chill ends at 3.
        for (int i = 0; i < 10; i++) rules.Hit(0, boss, HitIn.Of(HitKind.Primary, 1f));
        Assert.False(boss.IsFrozen);
        Assert.Equal(3, boss.Chill);
    }

    [Fact]
    public void ThawedEnemyNoLongerCarriesAnAllysChill()
    {
        var rules = Party(["nip"], ["cold_front"]);
        var e = CombatRules.NewEnemy(1, EnemyKind.Slick, 1000f);
        for (int i = 0; i < CombatRules.ChillToFreeze; i++) rules.Hit(0, e, HitIn.Of(HitKind.Primary, 1f));
        // Ten seconds of ticking thaws the enemy frozen by slot 0.
        rules.Tick(e, 10f, 0f);
        Assert.False(e.IsFrozen);
        var jolt = HitIn.Of(HitKind.Knack, 1f); jolt.JoltPips = 1;
        // After the thaw, slot 1's cold_front Jolt hit finds no leftover chill to freeze on.
        Assert.False(rules.Hit(1, e, jolt).Froze);
    }

    [Fact]
    public void ThunderclapBoltsEverySixthPrimaryHit()
    {
        var rules = Party(["thunderclap"]);
        var e = CombatRules.NewEnemy(1, EnemyKind.Slick, 1000f);
        // Twelve primary hits give exactly two bolts, one per six hits.
        var bolts = Enumerable.Range(0, 12).Select(_ => rules.Hit(0, e, HitIn.Of(HitKind.Primary, 1f)))
            .Count(o => o.Fx.Any(f => f.Kind == FxKind.Bolt));
        Assert.Equal(2, bolts);
    }

    [Fact]
    public void JoltDischargesAtThreshold()
    {
        var rules = Party([[]]);
        var e = CombatRules.NewEnemy(1, EnemyKind.Beetle, 1000f);
        // One pip below JoltThreshold does not discharge. One more pip discharges and resets Jolt
        // to 0.
        var h = HitIn.Of(HitKind.Knack, 0f); h.JoltPips = CombatRules.JoltThreshold - 1;
        Assert.False(rules.Hit(0, e, h).Discharged);
        h.JoltPips = 1;
        var o = rules.Hit(0, e, h);
        Assert.True(o.Discharged);
        Assert.Contains(o.Fx, f => f.Kind == FxKind.Discharge);
        Assert.Equal(0, e.Jolt);
    }

    [Fact]
    public void MarkedKillReleasesBeesToTheMarker()
    {
        var rules = Party([], ["busy_bee"]);
        var e = CombatRules.NewEnemy(1, EnemyKind.Puffer, 20f);
        // Slot 1's busy_bee hit marks the enemy before slot 0 kills it.
        rules.Hit(1, e, HitIn.Of(HitKind.Primary, 1f));
        var o = rules.Hit(0, e, HitIn.Of(HitKind.Primary, 50f));
        var bees = Assert.Single(o.Fx, f => f.Kind == FxKind.Bees);
        Assert.Equal(1, bees.Owner);
        // The single Bees fx belongs to the marker, slot 1, and carries 2 bees.
        Assert.Equal(2, bees.Count);
        Assert.False(rules.NextBeeIsQueen(1));
    }

    [Fact]
    public void SnagHurtsAsTheEnemyMovesAndCanKill()
    {
        var rules = Party(["briar_shot"]);
        var e = CombatRules.NewEnemy(1, EnemyKind.Sootling, 10f);
        rules.Hit(0, e, HitIn.Of(HitKind.Primary, 1f));
        Assert.Equal(1, e.Snag);
        // The snag does no damage while the enemy doesn't move. Moving 50 kills the 10 hp enemy
        // and credits slot 0.
        Assert.Equal(0f, rules.Tick(e, 0.1f, 0f).Damage);
        var o = rules.Tick(e, 0.1f, 50f);
        Assert.True(o.Killed);
        Assert.Equal([0], o.KillCredit);
    }

    [Fact]
    public void RoyalJellyHealsUpToTwelveASecond()
    {
        var rules = Party(["royal_jelly"]);
        var e = CombatRules.NewEnemy(1, EnemyKind.Beetle, 1e6f);
        float Healed() => rules.Hit(0, e, HitIn.Of(HitKind.Bee, 1f)).Fx.Where(f => f.Kind == FxKind.Heal).Sum(f => f.Amount);
        // Twenty Bee hits heal 12 in total, so healing caps within one second. After SecondTick,
        // healing resumes.
        float first = Enumerable.Range(0, 20).Sum(_ => Healed());
        Assert.Equal(12f, first, 3);
        rules.SecondTick();
        Assert.True(Healed() > 0f);
    }
}
