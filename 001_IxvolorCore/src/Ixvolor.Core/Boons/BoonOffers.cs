namespace Ixvolor.Core.Boons;

/// <summary>One card on offer: a boon, its rarity, and why it's among the three.</summary>
public sealed class OfferCard
{
    public string BoonId { get; set; } = "";
    public Rarity Rarity { get; set; }
    public CardTags Tags { get; set; }
    public float Score { get; set; }
    public string DuetAlly { get; set; } = "";
    /// <summary>
    /// Looked up on every read rather than stored, so it always follows the current BoonId.
    /// </summary>
    public BoonDef Def => BoonDefs.Get(BoonId);

    /// <summary>Player-facing line under the card's Detail ("NEW SLOT · +1 RARITY").</summary>
    public static string TagText(CardTags t, string duetAlly) // duetAlly: name of the ally the Duet pairs with
    {
        var parts = new List<string>();
        if (t.HasFlag(CardTags.NewSlot)) parts.Add("NEW SLOT");
        if (t.HasFlag(CardTags.PlusRarity)) parts.Add("+1 RARITY");
        if (t.HasFlag(CardTags.DuoReady)) parts.Add("DUO READY");
        // Upper-cased with the invariant culture so the ally's name reads the same whatever the
        // player's locale.
        if (t.HasFlag(CardTags.Duet)) parts.Add($"DUET WITH {duetAlly.ToUpperInvariant()}");
        if (t.HasFlag(CardTags.LevelsUp)) parts.Add("LEVELS UP");
        // Parts always come out in this fixed order, whatever order the flags were set in.
        // NewSlot|LevelsUp gives "NEW SLOT  ·  LEVELS UP", and no flags gives an empty line.
        return string.Join("  ·  ", parts);
    }
}

/// <summary>The cards offered by one patron, one of them suggested.</summary>
public sealed class Offer
{
    public Patron Patron { get; set; }
    public List<OfferCard> Cards { get; set; } = new();
    public int Suggested { get; set; }
    public bool IsSap { get; set; }
}

/// <summary>What the offer generator knows about the player ring: each ally's build.</summary>
public sealed class AllyInfo
{
    public string Name { get; set; } = "";
    public List<Patron> Patrons { get; set; } = new(); // whole build, not just this shrine
}

/// <summary>
/// Everything offer generation reads for one pick. Only Build and Shrines must be given; the rest
/// default to no bonus, a Common floor, nothing forced and no allies.
/// </summary>
public sealed class OfferContext
{
    public required Build Build { get; init; }                 // the selecting player's build
    public required IReadOnlyCollection<Patron> Shrines { get; init; }
    public IReadOnlyCollection<Patron> Gilded { get; init; } = Array.Empty<Patron>();
    public float RareBonus { get; init; }             // more rares in the pool
    public Rarity MinRarity { get; init; } = Rarity.Common;
    public int RarityBump { get; init; }
    public Patron Forced { get; init; } = Patron.None;
    public IReadOnlyList<AllyInfo> Allies { get; init; } = Array.Empty<AllyInfo>();
}

public static partial class Offers
{
    /// <summary>Whose bloom this is: the favoured patron when Old Friend forces one, else a patron with a shrine.</summary>
    public static Patron ChoosePatron(OfferContext ctx, Rng rng) =>
        ctx.Forced != Patron.None ? ctx.Forced : rng.Pick(ctx.Shrines.ToList());
}
