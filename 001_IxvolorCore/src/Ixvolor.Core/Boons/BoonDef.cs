namespace Ixvolor.Core.Boons;

public sealed class BoonDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required Patron Patron { get; init; }
    public required Slot Slot { get; init; }

    /// <summary>The one line the boon-giver says.</summary>
    public required string Line { get; init; }

    /// <summary>Tooltip and the HUD's effect strip.</summary>
    public required string Detail { get; init; }

    /// <summary>V/V2 slot meanings, per id.</summary>
    public float[] V { get; init; } = new float[4];
    /// <summary>
    /// Both arrays default to four zeros, so a boon with no values still has all four slots.
    /// </summary>
    public float[] V2 { get; init; } = new float[4];

    /// <summary>Boons of which two must already be in the build.</summary>
    public string[] RequiresTwoOf { get; init; } = Array.Empty<string>();

    public Patron Partner { get; init; } = Patron.None;

    /// <summary>Offered only in co-op.</summary>
    public bool CoopOnly { get; init; }

    /// <summary>
    /// Duo, Duet and Legendary count as special; none of them is slotted, since IsSlotted covers
    /// only the four ability slots.
    /// </summary>
    public bool Special => Slot is Slot.Duo or Slot.Duet or Slot.Legendary;

    public bool IsSlotted => Slot is Slot.Shot or Slot.Alt or Slot.Knack or Slot.Skedaddle;
}
