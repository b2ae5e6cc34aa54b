/*
 * Bit flags that mark why an offered boon card appears, and a card can carry several at once.
 */
namespace Ixvolor.Core.Boons {
    [System.Flags]
    public enum CardTags {
        None = 0,
        NewSlot = 1,
        PlusRarity = 2,
        DuoReady = 4,
        Duet = 8,
        LevelsUp = 16,
    }
}
