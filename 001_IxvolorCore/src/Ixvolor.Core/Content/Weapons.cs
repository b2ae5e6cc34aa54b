/*
 * Holds the static weapon catalog: WeaponDef carries one weapon's fire stats, alternate attack,
 * varieties, notches and bark lines, and Weapons builds three fixed instances of it. Callers reach
 * them either through the named fields or by id through Get, which indexes the All list. Notch
 * searches every weapon's notches by id. All data is built once in static initialisers and is only
 * read afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Ixvolor.Core.Combat;

namespace Ixvolor.Core.Content;

/// <summary>
/// Every property is init-only, so a WeaponDef cannot change after its object initializer runs; the
/// required members make the compiler reject any initializer that leaves them out.
/// </summary>
public sealed class WeaponDef
{
    public required WeaponId Id { get; init; }
    public required string Name { get; init; }
    public required string PrimaryName { get; init; }
    public required string AltName { get; init; }
    public required string Blurb { get; init; }

    /// <summary>
    /// Pellets defaults to 1, so only the Blunderbuss, at 10, sets it. Spread is in degrees, as the
    /// name says.
    /// </summary>
    public float Damage { get; init; }
    public float FireRate { get; init; }
    public int Magazine { get; init; }
    public int Pellets { get; init; } = 1;
    public float Reload { get; init; }
    public float SpreadDeg { get; init; }
    public float Speed { get; init; }

    /// <summary>
    /// SeedCost is 0 for the Thornspitter and 1 for the other two. The Lobber's AltDamage is 0
    /// while its AltCooldown is still set.
    /// </summary>
    public float AltDamage { get; init; }
    public float AltCooldown { get; init; }
    public int SeedCost { get; init; }

    /// <summary>
    /// In each weapon below, Varieties holds two entries whose first has SeedCost 0 and second 2,
    /// and Notches holds six entries.
    /// </summary>
    public required VarietyDef[] Varieties { get; init; }
    public required NotchDef[] Notches { get; init; }
    /// <summary>
    /// Each weapon fills the same five keys: pick, kill, reload, hurt and idle. Reading any other
    /// key through the dictionary indexer throws KeyNotFoundException.
    /// </summary>
    public required Dictionary<string, string[]> Barks { get; init; }
}

/// <summary>The three weapons, with their varieties, notches and barks.</summary>
public static class Weapons
{
    /// <summary>
    /// Fast and light: ten shots a second from a 36-thorn magazine at 9 damage each, with a tight
    /// 1.4-degree spread and the fastest projectile speed of the three.
    /// </summary>
    public static readonly WeaponDef Thornspitter = new()
    {
        Id = WeaponId.Thornspitter, Name = "Thornspitter",
        PrimaryName = "Rose-thorn repeater", AltName = "Five-thorn volley",
        Blurb = "A rose stem with a temper. Hold the trigger and it never stops complaining, or spitting.",
        Damage = 9f, FireRate = 10f, Magazine = 36, Reload = 1.3f, SpreadDeg = 1.4f, Speed = 95f,
        AltDamage = 18f, AltCooldown = 0.9f, SeedCost = 0,
        Varieties = new[]
        {
            new VarietyDef("wild_rose", "Wild Rose", "Straight and true, if a little prickly.", 0),
            new VarietyDef("briar", "Briar", "Thorns ricochet once toward the nearest enemy.", 2),
        },
        Notches = new[]
        {
            new NotchDef("splinter", "Splinter", "Thorns split in two on hit."),
            new NotchDef("quick_quiver", "Quick Quiver", "Skedaddling reloads you."),
            new NotchDef("long_stem", "Long Stem", "Spread tightens and damage climbs while you hold the trigger."),
            new NotchDef("rose_hip", "Rose Hip", "Every 30th thorn is an exploding seed pod."),
            new NotchDef("pruned", "Pruned", "The volley grows to 9 thorns, but empties the magazine."),
            new NotchDef("grafted", "Grafted", "Primary hits charge the volley: it fires instantly after 20 hits."),
        },
        Barks = new()
        {
            ["pick"] = new[] { "Mind the thorns, sweetheart.", "Finally. I was wilting on that rack.", "Point me at something ugly." },
            ["kill"] = new[] { "Pruned!", "Deadheaded!", "That's how you trim a hedge!", "Ha! Pricked!" },
            ["reload"] = new[] { "Hold your horses, I'm budding!", "Sprouting more, sprouting more...", "Gimme a second, I'm photosynthesising." },
            ["hurt"] = new[] { "Watch the petals!", "Ow! My stem!" },
            ["idle"] = new[] { "Smells like smoke round here.", "Anybody got a watering can?", "I'm a rose. I'm supposed to be in a vase." },
        },
    };

    /// <summary>
    /// Slow and wide: 1.4 shots a second, 10 pellets of 8 damage across 7 degrees of spread, and
    /// only 6 shells before a 1.7-second reload.
    /// </summary>
    public static readonly WeaponDef Blunderbuss = new()
    {
        Id = WeaponId.Blunderbuss, Name = "Dandelion Blunderbuss",
        PrimaryName = "Seed scattergun", AltName = "Make a Wish",
        Blurb = "A dandelion clock in a brass bell. Up close it's a wish come true. Further out, it's a breeze.",
        Damage = 8f, FireRate = 1.4f, Magazine = 6, Pellets = 10, Reload = 1.7f, SpreadDeg = 7f, Speed = 70f,
        AltDamage = 12f, AltCooldown = 4f, SeedCost = 1,
        Varieties = new[]
        {
            new VarietyDef("puffball", "Puffball", "A big, round, honest blast.", 0),
            new VarietyDef("thistledown", "Thistledown", "Seeds stick, then burst after a second.", 2),
        },
        Notches = new[]
        {
            new NotchDef("fluffy", "Fluffy", "Three more seeds per shot, a little more spread."),
            new NotchDef("choke", "Choke", "Spread tightens and reaches twice as far."),
            new NotchDef("second_wish", "Second Wish", "Make a Wish holds two charges."),
            new NotchDef("gale_force", "Gale Force", "The gust shoves twice as hard and hits three times harder."),
            new NotchDef("seed_bank", "Seed Bank", "Every pop refunds a shell."),
            new NotchDef("clock_strikes", "Clock Strikes", "Every fourth shot's seeds pierce straight through."),
        },
        Barks = new()
        {
            ["pick"] = new[] { "Make a wish! No, a bigger one.", "Somebody blow on me. Gently.", "Puff, puff, pow!" },
            ["kill"] = new[] { "Gone with the wind!", "Wish granted!", "Blown away!", "Scattered!" },
            ["reload"] = new[] { "Re-seeding!", "Hang on, I'm going to seed.", "Fluffing up!" },
            ["hurt"] = new[] { "Mind my fluff!", "I'm losing seeds here!" },
            ["idle"] = new[] { "Is it windy, or is it me?", "I used to be yellow, you know.", "Weeds, they call us. Weeds!" },
        },
    };

    /// <summary>
    /// Heavy and slow: 42 damage per acorn at the lowest projectile speed of the three, 24, with an
    /// 8-round magazine.
    /// </summary>
    public static readonly WeaponDef Lobber = new()
    {
        Id = WeaponId.Lobber, Name = "Acorn Lobber",
        PrimaryName = "Bouncing acorns", AltName = "Pop 'em all",
        Blurb = "An oak-knot catapult with a squirrel's hoarding instinct. The acorns go bang. Usually.",
        Damage = 42f, FireRate = 2.2f, Magazine = 8, Reload = 1.9f, SpreadDeg = 0.8f, Speed = 24f,
        AltDamage = 0f, AltCooldown = 0.4f, SeedCost = 1,
        Varieties = new[]
        {
            new VarietyDef("oak", "Oak", "Mighty acorns, one at a time.", 0),
            new VarietyDef("buckeye", "Buckeye", "Each acorn splits into three on its first bounce.", 2),
        },
        Notches = new[]
        {
            new NotchDef("bigger_nuts", "Bigger Nuts", "Blasts are 40% wider."),
            new NotchDef("bouncy_castle", "Bouncy Castle", "Three more bounces, and every bounce hits harder."),
            new NotchDef("cluster", "Cluster", "Blasts scatter three little acorns."),
            new NotchDef("squirrel_away", "Squirrel Away", "Acorns trickle back in while you're not firing."),
            new NotchDef("hard_shell", "Hard Shell", "Direct hits deal double."),
            new NotchDef("sticky_sap", "Sticky Sap", "Acorns stick to enemies and pop a moment later."),
        },
        Barks = new()
        {
            ["pick"] = new[] { "Nuts to you! I mean, hello.", "From little acorns...", "Let's go cause a stir. A squirrelly one." },
            ["kill"] = new[] { "Nutcracked!", "Ka-blooey!", "Shell shock!", "Mighty oaks, baby!" },
            ["reload"] = new[] { "Foraging!", "Where'd I bury the last batch?", "Stocking the larder!" },
            ["hurt"] = new[] { "Hey! I bruise!", "My bark!" },
            ["idle"] = new[] { "I could go for a nap. Like, a winter one.", "You smell that? Sawdust.", "Plant me and I'll grow a whole forest. Eventually." },
        },
    };

    /// <summary>
    /// Get indexes this array with the id's integer value, so the order here must match WeaponId's
    /// numbering. For example, if Blunderbuss is 1, Get returns All[1], which is the Blunderbuss.
    /// An id outside 0 to 2 throws IndexOutOfRangeException.
    /// </summary>
    public static readonly IReadOnlyList<WeaponDef> All = new[] { Thornspitter, Blunderbuss, Lobber };
    public static WeaponDef Get(WeaponId id) => All[(int)id];
    /// <summary>
    /// Flattens the notches of all three weapons in All's order and returns the first one whose Id
    /// matches exactly, or null when none does. The eighteen ids defined above are all distinct, so
    /// at most one notch can match.
    /// </summary>
    public static NotchDef? Notch(string id) =>
        All.SelectMany(w => w.Notches).FirstOrDefault(n => n.Id == id);
}

/// <summary>A weapon's variety; the first is free.</summary>
public sealed record VarietyDef(string Id, string Name, string Line, int SeedCost);

/// <summary>A notch the Whittler carves into a weapon.</summary>
public sealed record NotchDef(string Id, string Name, string Line);
