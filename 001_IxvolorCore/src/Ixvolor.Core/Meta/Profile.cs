/*
 * Keeps a player's lasting progress: currencies, unlocks, talent choices, stats and settings,
 * saved as indented JSON with enums written by name. Ownership is tested through Has on the
 * Unlocks set, whose keys carry prefixes such as "weapon:", "dish:", "cos:" and "variety:", while
 * renovations and shrines use bare ids. The shop methods each check a condition, spend one
 * currency, record the unlock and return null, or return a message saying why not. Talent lookups
 * walk Home.Talents and read TalentRanks and TalentSides, both keyed by a pair's Index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixvolor.Core.Content;

namespace Ixvolor.Core.Meta;

// ---------- what a Warden keeps ----------
public sealed class Profile
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "Warden";
    public Kin Kin { get; set; } = Kin.Gnome;
    public WeaponId Weapon { get; set; } = WeaponId.Thornspitter;
    /// <summary>
    /// Keyed by WeaponId.ToString() and holding a variety id; VarietyOf checks the stored value
    /// before trusting it.
    /// </summary>
    public Dictionary<string, string> Varieties { get; set; } = new();
    public string Dish { get; set; } = "acorn_stew";
    // "" is the empty default, same as Outfit below.
    public string SecondDish { get; set; } = "";
    public string Pattern { get; set; } = "stripes";
    public string Outfit { get; set; } = "";
    public Patron FavoredPatron { get; set; } = Patron.Thunder;
    public HashSet<string> Unlocks { get; set; } = new();
    public Dictionary<int, int> TalentRanks { get; set; } = new();
    /// <summary>
    /// A stored 0, or no entry, means side A; any other value means side B.
    /// </summary>
    public Dictionary<int, int> TalentSides { get; set; } = new();
    /// <summary>
    /// Holds a WeaponId name, or "" when no weapon is thirsty; PickThirsty sets it and IsThirsty
    /// compares against it.
    /// </summary>
    public string Thirsty { get; set; } = "";
    public Dictionary<string, long> Stats { get; set; } = new();
    public HashSet<string> AlmanacDone { get; set; } = new();
    public HashSet<string> Codex { get; set; } = new();
    public RunCheckpoint? Checkpoint { get; set; }

    public int Glimmer { get; set; }
    public int Scrap { get; set; }
    public int Seeds { get; set; }
    public int Sprouts { get; set; }
    public int Vows { get; set; }

    public HashSet<string> Starred { get; set; } = new();
    public Dictionary<string, int> LinesSeen { get; set; } = new();

    public HashSet<string> Decor { get; set; } = new();
    public bool ColorOn { get; set; } = true;

    /// <summary>
    /// Shared by ToJson and FromJson, so enums such as Kin and Patron round-trip as their member
    /// names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
        { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Grants the starter weapon, dish and every starter pattern; FromJson also falls back to this
    /// when deserialization yields null.
    /// </summary>
    public static Profile New(string name)
    {
        var p = new Profile { Name = name };
        p.Unlocks.Add("weapon:thornspitter"); p.Unlocks.Add("dish:acorn_stew");
        foreach (var c in Home.StarterPatterns) p.Unlocks.Add("cos:" + c);
        return p;
    }
    public bool Has(string unlock) => Unlocks.Contains(unlock);
    public static string WeaponKey(WeaponId w) => "weapon:" + w.ToString().ToLowerInvariant();
    public bool HasWeapon(WeaponId w) => Has(WeaponKey(w));
    public bool HasVariety(WeaponId w, string variety) =>
        Weapons.Get(w).Varieties[0].Id == variety || Has("variety:" + variety);
    /// <summary>
    /// Falls back to the first variety when nothing is stored or the stored variety is not owned.
    /// </summary>
    public string VarietyOf(WeaponId w) => Varieties.TryGetValue(w.ToString(), out var v) && HasVariety(w, v)
        ? v : Weapons.Get(w).Varieties[0].Id;
    public List<Patron> Shrines()
    {
        var s = new List<Patron> { Patron.Thunder, Patron.Frost };
        if (Has("bramble_shrine")) s.Add(Patron.Bramble);
        if (Has("hive_shrine")) s.Add(Patron.Hive);
        return s;
    }

    public List<Patron> Gilded()
    {
        var g = new List<Patron>();
        if (Has("gild_thunder")) g.Add(Patron.Thunder);
        if (Has("gild_frost")) g.Add(Patron.Frost);
        if (Has("gild_bramble")) g.Add(Patron.Bramble);
        if (Has("gild_hive")) g.Add(Patron.Hive);
        return g;
    }

    // ---- Talents ----

    // A pair's level; 0 means locked.
    public int TalentRank(int pair) => TalentRanks.TryGetValue(pair, out var r) ? r : 0;
    // Which of a leveled pair's two cards you put your points into — the one you *chose* to widen.
    public int TalentSide(int pair) => TalentSides.TryGetValue(pair, out var s) ? s : 0;
    // The strength a published talent is at right now, for the things that multiply with it.
    public float Talent(string id)
    {
        foreach (var p in Home.Talents)
        {
            int rank = TalentRank(p.Index);
            if (rank <= 0) continue;
            var side = TalentSide(p.Index) == 0 ? p.A : p.B;
            // PerRank is indexed by rank minus one, so ranks 1 to 3 read entries 0 to 2;
            // BuyTalentRank keeps rank at most 3.
            if (side.Id == id) return side.PerRank[rank - 1];
        }
        return 0;
    }
    // The rank of the pair whose chosen side is this talent.
    public int TalentRankOf(string id)
    {
        // Looks only at each pair's chosen side, so an id on the unchosen card gives 0 even when
        // the pair is leveled.
        foreach (var p in Home.Talents)
        {
            var side = TalentSide(p.Index) == 0 ? p.A : p.B;
            if (side.Id == id) return TalentRank(p.Index);
        }
        return 0;
    }
    public bool TalentOn(string id) => TalentRankOf(id) > 0;

    // ---- Stats ----
    public long Stat(string key) => Stats.TryGetValue(key, out var v) ? v : 0;
    /// <summary>
    /// A missing key counts as 0, so the first Bump creates it with the value of by.
    /// </summary>
    public void Bump(string key, long by = 1) => Stats[key] = Stat(key) + by;
    /// <summary>
    /// Records a running maximum; a lower or equal value leaves the stat unchanged.
    /// </summary>
    public void Max(string key, long value) { if (value > Stat(key)) Stats[key] = value; }

    // ---- Spending ----
    public bool SpendGlimmer(int n) { if (Glimmer < n) return false; Glimmer -= n; return true; }
    /// <summary>
    /// Like SpendGlimmer, a shortfall returns false and leaves the balance untouched.
    /// </summary>
    public bool SpendScrap(int n) { if (Scrap < n) return false; Scrap -= n; return true; }
    public bool SpendSeeds(int n) { if (Seeds < n) return false; Seeds -= n; return true; }

    // Every three Sprouts make a Seed.
    public void AddSprouts(int n)
    {
        Sprouts += n;
        // Converts in batches of three: 1 Sprout plus 7 makes 8, which gives two Seeds and leaves
        // 2 Sprouts.
        while (Sprouts >= 3) { Sprouts -= 3; Seeds += 1; }
    }

    // ---- Shops ----
    // Each returns null on success, or says why not.
    public string BuyTalentRank(int pair)
    {
        int r = TalentRank(pair);
        if (r >= 3) return "That pair is already at full depth.";
        // RankCosts is indexed by the current rank, so buying rank 1 reads entry 0.
        int cost = TalentPair.RankCosts[r];
        if (!SpendGlimmer(cost)) return $"Needs {cost} Glimmer.";
        TalentRanks[pair] = r + 1; return null;
    }

    public string BuyRenovation(string id)
    {
        var r = Home.Renovation(id);
        if (Has(id)) return "Already built.";
        if (r.Requires is not null && !Has(r.Requires)) return $"Needs {Home.Renovation(r.Requires).Name} first.";
        // Renovations unlocked by "boss_kill" also need the chopper_kills stat to be at least 1.
        if (r.Unlock == "boss_kill" && Stat("chopper_kills") == 0) return "Gaffer won't build it until Old Chopper's been stopped once.";
        if (!SpendScrap(r.ScrapCost)) return $"Needs {r.ScrapCost} Scrap.";
        // The check for Requires comes before the Scrap is spent, so a refusal costs nothing.
        Unlocks.Add(id); return null;
    }

    public string LearnDish(string id)
    {
        var d = Home.Dish(id);
        if (Has("dish:" + id)) return "You already know it.";
        if (!SpendScrap(d.ScrapCost)) return $"Needs {d.ScrapCost} Scrap.";
        Unlocks.Add("dish:" + id); return null;
    }

    public string PlantWeapon(WeaponId w)
    {
        if (HasWeapon(w)) return "Already growing.";
        int cost = Weapons.Get(w).SeedCost;
        // Adjusts the plural: a cost of 1 reads "Needs 1 Seed.", a cost of 2 reads "Needs 2
        // Seeds.".
        if (!SpendSeeds(cost)) return $"Needs {cost} Seed{(cost == 1 ? "" : "s")}.";
        Unlocks.Add(WeaponKey(w));
        // The "planted" stat adds up the Seeds spent on planting, not the number of plantings.
        Bump("planted", cost); return null;
    }

    public string PlantVariety(WeaponId w, string variety)
    {
        if (!HasWeapon(w)) return "Plant the weapon first.";
        if (HasVariety(w, variety)) return "Already growing.";
        // First throws if the weapon lists no variety with this id.
        var v = Weapons.Get(w).Varieties.First(x => x.Id == variety);
        if (!SpendSeeds(v.SeedCost)) return $"Needs {v.SeedCost} Seeds.";
        Unlocks.Add("variety:" + variety);
        Bump("planted", v.SeedCost); return null;
    }

    public string BuyCosmetic(string id)
    {
        var c = Home.Cosmetic(id);
        if (c is null) return "No such thing.";
        if (Has("cos:" + id)) return "You have it.";
        // Cosmetics with no Scrap cost can only be earned through CheckAlmanac.
        if (c.ScrapCost <= 0) return "That one comes from the Almanac.";
        if (!SpendScrap(c.ScrapCost)) return $"Needs {c.ScrapCost} Scrap.";
        Unlocks.Add("cos:" + id); return null;
    }

    // ---- Almanac goals: a cosmetic for each goal whose stat reaches its target ----
    public List<AlmanacGoal> CheckAlmanac()
    {
        var fresh = new List<AlmanacGoal>();
        foreach (var g in Home.Almanac)
        {
            // AlmanacDone makes each goal pay out once, so the returned list holds only goals met
            // since the last call.
            if (AlmanacDone.Contains(g.Id) || Stat(g.Stat) < g.Target) continue;
            AlmanacDone.Add(g.Id); Unlocks.Add("cos:" + g.Reward); fresh.Add(g);
        }
        return fresh;
    }

    // ---- Thirsty: another owned weapon, picked at random ----
    public void PickThirsty(WeaponId justUsed, Rng rng)
    {
        // Leaves out the weapon just used; if no other weapon is owned, the pool is empty and
        // Thirsty is cleared to "".
        var pool = Weapons.All.Where(w => w.Id != justUsed && HasWeapon(w.Id))
            .Select(w => w.Id).ToList();
        Thirsty = pool.Count > 0 ? pool[rng.Next(pool.Count)].ToString() : "";
    }
    public bool IsThirsty(WeaponId w) => Thirsty == w.ToString();

    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// Properties missing from the JSON keep their initializer defaults; only a null result is
    /// replaced by a new profile.
    /// </summary>
    public static Profile FromJson(string json) => JsonSerializer.Deserialize<Profile>(json, Json) ?? New("Warden");

}
