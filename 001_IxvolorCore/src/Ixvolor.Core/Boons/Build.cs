namespace Ixvolor.Core.Boons;

/// <summary>One boon you hold: its rarity is fixed when you take it, its level climbs by taking it again.</summary>
public sealed class HeldBoon
{
    public string Id { get; set; } = "";
    public Rarity Rarity { get; set; }
    public int Level { get; set; } = 1;
    public BoonDef Def => BoonDefs.Get(Id);
    public float V => BoonMath.V(Def, Rarity, Level);
    public float V2 => BoonMath.V2(Def, Rarity, Level);
}

/// <summary>Everything one player is carrying.</summary>
public sealed class Build
{
    public List<HeldBoon> Boons { get; set; } = new();

    /// <summary>
    /// Take never adds an id already held, so at most one entry matches.
    /// </summary>
    public HeldBoon? Get(string id) => Boons.FirstOrDefault(b => b.Id == id);
    public bool Has(string id) => Boons.Any(b => b.Id == id);
    public float V(string id) => Get(id)?.V ?? 0f;
    public float V2(string id) => Get(id)?.V2 ?? 0f;

    public HeldBoon? InSlot(Slot s) => Boons.FirstOrDefault(b => b.Def.Slot == s && b.Def.IsSlotted);

    /// <summary>How many boons you hold from a shrine; a Duo counts for both its patrons.</summary>
    public int CountOf(Patron p) => Boons.Count(b => b.Def.Patron == p || (b.Def.Slot == Slot.Duo && b.Def.Partner == p));

    public bool HasPatron(Patron p) => CountOf(p) > 0;
    public IEnumerable<Patron> Patrons() => new[] { Patron.Thunder, Patron.Frost, Patron.Bramble, Patron.Hive }.Where(HasPatron);

    /// <summary>
    /// Only these four slots count. Duo and any other slots are not checked.
    /// </summary>
    public int EmptySlots() => new[] { Slot.Shot, Slot.Alt, Slot.Knack, Slot.Skedaddle }.Count(s => InSlot(s) == null);

    /// <summary>Taking a boon you already hold levels it up; taking a new Slotted boon replaces whatever
    /// is in that slot and gives its level to the newcomer. Returns what was given up, or null.</summary>
    public HeldBoon? Take(string id, Rarity rarity)
    {
        var def = BoonDefs.Get(id);
        var held = Get(id);
        // Taking it again keeps the rarity it was first taken at, and the rarity passed in is
        // ignored.
        if (held != null) { held.Level += 1; return null; }

        HeldBoon? dropped = null;
        var level = 1;
        // Only a Slotted boon displaces anything. Other boons are simply added alongside.
        if (def.IsSlotted && InSlot(def.Slot) is { } cur)
        {
            Boons.Remove(cur);
            dropped = cur;
            // The newcomer inherits the displaced boon's level, so swapping out a level-3 boon
            // gives a level-3 replacement.
            level = cur.Level;
        }
        Boons.Add(new HeldBoon { Id = id, Rarity = rarity, Level = level });
        return dropped;
    }

    /// <summary>Context level-up: add levels to a boon you already hold (no-op if you don't).</summary>
    public void LevelUp(string id, int levels = 1)
    {
        var held = Get(id);
        if (held != null) held.Level += levels;
    }

    /// <summary>A deep copy.</summary>
    public Build Clone() => new()
    {
        Boons = Boons.Select(b => new HeldBoon { Id = b.Id, Rarity = b.Rarity, Level = b.Level }).ToList(),
    };
}
