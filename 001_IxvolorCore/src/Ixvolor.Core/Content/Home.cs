/*
 * Holds the game's fixed Home content as static, read-only tables: the talent track, blanket
 * dishes, renovations, cosmetics, starter patterns and Almanac goals, plus id lookups into them.
 * The tables refer to each other only through string ids. Almanac rewards and StarterPatterns name
 * Cosmetics entries, and a renovation's Requires names another renovation. Talent text is a
 * template whose {0} slot takes one of the three PerRank values. The lookups behave differently
 * when an id is missing: Dish and Renovation throw, while TalentById and Cosmetic return null.
 * Callers that accept unknown ids must use the latter pair or check beforehand.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixvolor.Core.Content;

/// <summary>
/// Game-side content for the Sapling's Home: the talent track, blanket dishes, home
/// renovations, cosmetics, and the Almanac. Keep display data HERE; the view layers
/// consume it.
/// </summary>
public static class Home
{
    /// <summary>The Sapling's Notch talent track: paired branches.</summary>
    public static readonly IReadOnlyList<TalentPair> Talents =
    [
        new TalentPair(0,
            new TalentSide("thick_bark", "Thick Bark", "+{0} max health.", [15f, 30f, 45f]),
            new TalentSide("light_feet", "Light Feet", "+1 Skedaddle charge; recharges {0}% faster.", [0f, 15f, 30f])),
        new TalentPair(1,
            new TalentSide("second_wind", "Second Wind", "+{0} Four-Leaf Clover.", [1f, 1f, 2f]),
            new TalentSide("stubborn_sprout", "Stubborn Sprout", "Revive allies {0}% faster; they stand up at 60% health.", [20f, 30f, 40f])),
        new TalentPair(2,
            new TalentSide("patrons_favor", "Patron's Favor", "+{0}% chance of Rare or better.", [5f, 10f, 15f]),
            new TalentSide("green_thumb", "Green Thumb", "Start each reel holding {0} Sap.", [1f, 1f, 2f])),
        new TalentPair(3,
            new TalentSide("second_look", "Second Look", "{0} bloom reroll(s) per reel.", [1f, 2f, 3f]),
            new TalentSide("old_friend", "Old Friend", "Name a favoured Patron at the shrines; your opening bloom comes from them. At full depth it's always Rare or better.", [1f, 1f, 1f])),
        new TalentPair(4,
            new TalentSide("close_company", "Close Company", "+{0}% damage within 10 m of an ally.", [6f, 10f, 14f]),
            new TalentSide("lone_warden", "Lone Warden", "+{0}% damage with no ally within 15 m.", [6f, 10f, 14f])),
        new TalentPair(5,
            new TalentSide("deep_pockets", "Deep Pockets", "+{0}% Dew.", [10f, 20f, 30f]),
            new TalentSide("haggler", "Haggler", "Hob's prices are {0}% lower.", [10f, 20f, 30f])),
        new TalentPair(6,
            new TalentSide("hardy", "Hardy", "Berries heal {0}% more.", [25f, 50f, 75f]),
            new TalentSide("quick_study", "Quick Study", "{0} time(s) per reel, Sap grants an extra level.", [1f, 2f, 3f])),
        new TalentPair(7,
            new TalentSide("ghost_story", "Ghost Story", "Ghost boo-bolts hit {0}x harder.", [2f, 3f, 4f]),
            new TalentSide("early_riser", "Early Riser", "Ghosts re-sprout {0} s into a room instead of waiting.", [45f, 35f, 25f])),
    ];

    /// <summary>
    /// Maps every pair to its A side if A's Id matches, otherwise to its B side if B's matches,
    /// otherwise to null. It then takes the first non-null result in track order. A is tested
    /// before B, so a pair whose two sides shared an id would always yield A. For "haggler", pairs
    /// 0 to 4 give null, and pair 5 gives its B side, the Haggler entry. If no side matches,
    /// FirstOrDefault returns null. The trailing ! only silences the nullable warning and adds no
    /// check, so callers passing untrusted ids should test for null. For example, Thick Bark's
    /// second PerRank value is 30, which fills the line as "+30 max health.", and the second
    /// RankCosts entry is 45.
    /// </summary>
    public static TalentSide TalentById(string id) =>
        Talents.Select(p => p.A.Id == id ? p.A : p.B.Id == id ? p.B : null)
            .FirstOrDefault(s => s is not null)!;

    /// <summary>Blanket dishes: a small buff to lay for the run ahead; cost in Dew.</summary>
    public static readonly IReadOnlyList<DishDef> Dishes =
    [
        new DishDef("acorn_stew", "Acorn Stew", "Everyone gets +10% max health.", 0),
        new DishDef("dandelion_tea", "Dandelion Tea", "Everyone revives 30% faster.", 30),
        new DishDef("honey_cakes", "Honey Cakes", "Everyone's first bloom is Rare or better.", 40),
        new DishDef("mushroom_pie", "Mushroom Pie", "Everyone finds 15% more Dew.", 40),
        new DishDef("pepper_jam", "Pepper Jam", "Everyone deals 15% more to elites and bosses.", 50),
    ];

    /// <summary>
    /// Enumerable.First scans Dishes in list order and throws InvalidOperationException when no
    /// dish has the id. An unknown id fails loudly here rather than returning null, unlike
    /// TalentById and Cosmetic. If two dishes ever shared an id, the earlier one in the list would
    /// win. For example, "honey_cakes" returns the 40-cost Honey Cakes entry.
    /// </summary>
    public static DishDef Dish(string id) => Dishes.First(d => d.Id == id);

    /// <summary>Home renovations: shrines, gildings, the paint pots and unlocks. A
    /// renovation may require another one, or an unlock flag.</summary>
    public static readonly IReadOnlyList<RenovationDef> Renovations =
    [
        new RenovationDef("bramble_shrine", "Mother Bramble's Shrine", "Bramble's boons start appearing in your blooms.", 40),
        new RenovationDef("hive_shrine", "The Hive Queen's Shrine", "The Hive Queen's boons start appearing in your blooms.", 40),
        new RenovationDef("gild_thunder", "Gild Thunder's Shrine", "Adds Thunder's Legendary and Duets to your pool, and better Rare odds.", 70),
        new RenovationDef("gild_frost", "Gild Frost's Shrine", "Adds Frost's Legendary and Duets to your pool, and better Rare odds.", 70),
        new RenovationDef("gild_bramble", "Gild Bramble's Shrine", "Adds Bramble's Legendary and Duets to your pool, and better Rare odds.", 80, Requires: "bramble_shrine"),
        new RenovationDef("gild_hive", "Gild the Hive's Shrine", "Adds the Hive's Legendary and Duets to your pool, and better Rare odds.", 80, Requires: "hive_shrine"),
        new RenovationDef("peddler_permit", "Hob's Permit", "Hob's cart carries one more thing for you.", 50),
        new RenovationDef("berry_bush", "Berry Bush", "Start every reel with a berry in your pocket.", 45),
        new RenovationDef("paint_pots", "Technicolor Paint", "Colour comes back to the Hollow. (Toggle it at the paint pots.)", 60),
        new RenovationDef("smog_gauge", "The Smog Gauge", "Unlocks Smog vows: give up power for a tougher reel and bigger bounties.", 90, Unlock: "boss_kill"),
    ];

    /// <summary>
    /// Same lookup rule as Dish: the first match in list order, and InvalidOperationException for
    /// an unknown id. It only finds the definition; neither Requires nor Unlock is checked here.
    /// For example, looking up "gild_bramble" returns the 80-cost entry whose Requires is
    /// "bramble_shrine", and whoever enforces that prerequisite must resolve "bramble_shrine"
    /// separately.
    /// </summary>
    public static RenovationDef Renovation(string id) => Renovations.First(r => r.Id == id);

    /// <summary>
    /// Uses FirstOrDefault, so an unknown id returns null despite the ! and non-nullable return
    /// type. It sits above the Cosmetics field it reads, which is harmless: the field is read only
    /// when the method runs, after the static initializers have filled it. Almanac Reward ids are
    /// meant to resolve through this lookup. For example, the "first_sprout" reward "knit_cap"
    /// gives the Outfit, Cozy entry with cost 0.
    /// </summary>
    public static CosmeticDef Cosmetic(string id) => Cosmetics.FirstOrDefault(c => c.Id == id)!;

    /// <summary>Cosmetics: home décor, outfits and patterns, in both flavours.</summary>
    public static readonly IReadOnlyList<CosmeticDef> Cosmetics =
    [
        new CosmeticDef("quilt", "Patchwork Quilt", CosmeticKind.Decor, Flavor.Cozy, 25),
        new CosmeticDef("teapot", "Chipped Teapot", CosmeticKind.Decor, Flavor.Cozy, 0),
        new CosmeticDef("sunflowers", "Sunflowers", CosmeticKind.Decor, Flavor.Cozy, 0),
        new CosmeticDef("lanterns", "Warm Lanterns", CosmeticKind.Decor, Flavor.Cozy, 30),
        new CosmeticDef("rag_rug", "Rag Rug", CosmeticKind.Decor, Flavor.Cozy, 20),
        new CosmeticDef("bunting", "Bunting", CosmeticKind.Decor, Flavor.Cozy, 0),
        new CosmeticDef("cobwebs", "Cobwebs", CosmeticKind.Decor, Flavor.Creepy, 15),
        new CosmeticDef("bone_chimes", "Bone Wind Chimes", CosmeticKind.Decor, Flavor.Creepy, 30),
        new CosmeticDef("jack_o_lanterns", "Jack-o'-Lanterns", CosmeticKind.Decor, Flavor.Creepy, 0),
        new CosmeticDef("staring_portrait", "The Portrait", CosmeticKind.Decor, Flavor.Creepy, 45),
        new CosmeticDef("candles", "Guttering Candles", CosmeticKind.Decor, Flavor.Creepy, 20),
        new CosmeticDef("raven", "A Raven", CosmeticKind.Decor, Flavor.Creepy, 0),

        new CosmeticDef("knit_cap", "Knit Cap", CosmeticKind.Outfit, Flavor.Cozy, 0),
        new CosmeticDef("apron", "Apron", CosmeticKind.Outfit, Flavor.Cozy, 25),
        new CosmeticDef("flower_crown", "Flower Crown", CosmeticKind.Outfit, Flavor.Cozy, 0),
        new CosmeticDef("scarf", "Long Scarf", CosmeticKind.Outfit, Flavor.Cozy, 30),
        new CosmeticDef("tattered_cape", "Tattered Cape", CosmeticKind.Outfit, Flavor.Creepy, 30),
        new CosmeticDef("skull_buttons", "Skull Buttons", CosmeticKind.Outfit, Flavor.Creepy, 0),
        new CosmeticDef("moth_wings", "Moth Wings", CosmeticKind.Outfit, Flavor.Creepy, 0),
        new CosmeticDef("stovepipe", "Stovepipe Hat", CosmeticKind.Outfit, Flavor.Creepy, 40),

        new CosmeticDef("stripes", "Stripes", CosmeticKind.Pattern, Flavor.Creepy, 0),
        new CosmeticDef("polka", "Polka Dots", CosmeticKind.Pattern, Flavor.Cozy, 0),
        new CosmeticDef("stars", "Stars", CosmeticKind.Pattern, Flavor.Cozy, 0),
        new CosmeticDef("checks", "Checks", CosmeticKind.Pattern, Flavor.Creepy, 0),
        new CosmeticDef("gingham", "Gingham", CosmeticKind.Pattern, Flavor.Cozy, 20),
        new CosmeticDef("hearts", "Hearts", CosmeticKind.Pattern, Flavor.Cozy, 20),
        new CosmeticDef("cracks", "Cracks", CosmeticKind.Pattern, Flavor.Creepy, 20),
        new CosmeticDef("spirals", "Spirals", CosmeticKind.Pattern, Flavor.Creepy, 20),
    ];

    /// <summary>The starting patterns.</summary>
    public static readonly string[] StarterPatterns = ["stripes", "polka", "stars", "checks"];

    /// <summary>Almanac goals: each watches a lifetime counter and grants its cosmetic
    /// once the counter reaches the target.</summary>
    public static readonly IReadOnlyList<AlmanacGoal> Almanac =
    [
        new AlmanacGoal("first_sprout", "First Sprout", "Finish a reel, any way it ends.", "reels", 1, "knit_cap"),
        new AlmanacGoal("kettle_calmed", "Kettle Calmed", "Take the Whistling Kettle off the boil.", "kettle_kills", 1, "teapot"),
        new AlmanacGoal("timber", "Timber!", "Stop Old Chopper.", "chopper_kills", 1, "sunflowers"),
        new AlmanacGoal("cold_feet", "Cold Feet", "Freeze 100 enemies.", "freezes", 100, "flower_crown"),
        new AlmanacGoal("lightning_rodeo", "Lightning Rodeo", "Set off 150 Jolt discharges.", "discharges", 150, "bunting"),
        new AlmanacGoal("thorny_subject", "A Thorny Subject", "Deal 4000 damage with Snag.", "snag_damage", 4000, "skull_buttons"),
        new AlmanacGoal("bee_line", "Bee Line", "Release 250 bees.", "bees", 250, "raven"),
        new AlmanacGoal("fire_sale", "Fire Sale", "Buy 15 things from Hob.", "purchases", 15, "jack_o_lanterns"),
        new AlmanacGoal("whittled", "Whittled Down", "Take 8 Notches from the Whittler.", "notches", 8, "moth_wings"),
        new AlmanacGoal("helping_hand", "Helping Hand", "Fan 10 fallen friends back up.", "revives", 10, "scarf"),
        new AlmanacGoal("boo", "Boo!", "Deal 400 damage as a ghost.", "ghost_damage", 400, "cobwebs"),
        new AlmanacGoal("hooked", "Get the Hook", "Get yanked through a door 5 times.", "hooked", 5, "tattered_cape"),
        new AlmanacGoal("potluck", "Potluck Supper", "Run with 3 different dishes on the blanket.", "best_potluck", 3, "quilt"),
        new AlmanacGoal("green_fingers", "Green Fingers", "Plant 3 Seeds in the Garden.", "planted", 3, "gingham"),
        new AlmanacGoal("every_which_way", "Every Which Way", "Finish a reel with every weapon.", "weapons_finished", 3, "stovepipe"),
        new AlmanacGoal("kith_and_kin", "Kith and Kin", "Play as every kin.", "kin_played", 4, "hearts"),
        new AlmanacGoal("duo_act", "Double Act", "Take a Duo boon.", "duos", 1, "spirals"),
        new AlmanacGoal("in_harmony", "In Harmony", "Take a Duet boon.", "duets", 1, "candles"),
        new AlmanacGoal("untouchable", "Untouchable", "Clear 10 rooms without a scratch.", "clean_rooms", 10, "cracks"),
        new AlmanacGoal("sootless", "Sootless", "Pop 1000 Smudge.", "kills", 1000, "staring_portrait"),
    ];
}

/// <summary>Two talents on one branch of the track; you deepen the side you chose.</summary>
public sealed record TalentPair(int Index, TalentSide A, TalentSide B)
{
    /// <summary>Glimmer for the first, second and third rank.</summary>
    public static readonly int[] RankCosts = [20, 45, 90];
}

/// <summary>One talent; its Line has a {0} slot for the value at the current rank.</summary>
public sealed record TalentSide(string Id, string Name, string Line, float[] PerRank);

/// <summary>
/// Positional record, so two instances with the same Id, Name, Line and ScrapCost compare equal by
/// value. Per the Dishes summary, ScrapCost is the Dew price. It ranges from 0 for Acorn Stew to 50
/// for Pepper Jam in the shown list. Unlike TalentSide, the shown dish lines have no {0} slot and
/// are shown as written.
/// </summary>
public sealed record DishDef(string Id, string Name, string Line, int ScrapCost);

/// <summary>
/// Requires holds another RenovationDef id, and Unlock holds a flag name. Both default to null,
/// meaning no prerequisite. Because they are two optional strings in a row, the list sets them by
/// name: gild_hive uses Requires: "hive_shrine", and smog_gauge uses Unlock: "boss_kill". Passing a
/// single extra string positionally would bind to Requires, not Unlock.
/// </summary>
public sealed record RenovationDef(string Id, string Name, string Line, int ScrapCost, string? Requires = null, string? Unlock = null);

/// <summary>
/// Kind sorts entries into Decor, Outfit and Pattern groups, and Flavor into Cozy and Creepy, as
/// the Cosmetics list arranges them. ScrapCost is the listed price, with 0 for several entries. The
/// cost alone does not tell whether an item is an Almanac reward or a starter: the quilt costs 25
/// yet is the Potluck Supper reward, and stripes, a starter pattern, costs 0.
/// </summary>
public sealed record CosmeticDef(string Id, string Name, CosmeticKind Kind, Flavor Flavor, int ScrapCost);

/// <summary>A lifetime counter's goal; Reward is a cosmetic id.</summary>
public sealed record AlmanacGoal(string Id, string Name, string Line, string Stat, long Target, string Reward);
