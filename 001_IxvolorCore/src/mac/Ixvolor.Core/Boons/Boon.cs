namespace Ixvolor.Core.Boons;

/// <summary>How a boon occupies your loadout. Four verbs, four slots.</summary>
public enum Slot { Shot, Alt, Knack, Skedaddle, Passive, Kinship, Duo, Duet, Legendary }

public enum Patron { None, Thunder, Frost, Bramble, Hive }

/// <summary>A single boon archetype. Values are indexed by Rarity: common, rare, epic, legendary.
/// Other code keys on Id, so ids never change once shipped.</summary>
public sealed class BoonDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public Patron Patron { get; init; }          // Shrine this belongs to (Duo: one of the two)
    public Patron Partner { get; init; }          // Duo cards only
    public Slot Slot { get; init; }
    public string Line { get; init; } = "";       // flavour
    public string Detail { get; init; } = "";     // mechanical sentence; {0} = V, {1} = V2
    public float[] V { get; init; } = new float[4];    // the boon's own number, 0..3
    public float[] V2 { get; init; } = new float[4];   // its second number where it has one
    public bool CoopOnly { get; init; }
    public string[] RequiresTwoOf { get; init; } = Array.Empty<string>(); // Legendaries: any two listed
    public bool IsSlotted => Slot is not (Slot.Passive or Slot.Kinship or Slot.Legendary or Slot.Duo or Slot.Duet);
}
