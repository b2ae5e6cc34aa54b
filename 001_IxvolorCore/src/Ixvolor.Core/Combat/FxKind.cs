/*
 * Names the kinds of combat effect, each with an explicit numeric value running from Bolt at 0 to
 * Burst at 14.
 */
namespace Ixvolor.Core.Combat {
    public enum FxKind {
        Bolt = 0,
        Chain = 1,
        Discharge = 2,
        ChillArea = 3,
        FreezeArea = 4,
        Pull = 5,
        SpreadSnag = 6,
        Bees = 7,
        Shrapnel = 8,
        Ball = 9,
        ShieldAllies = 10,
        Heal = 11,
        Shatter = 12,
        Crush = 13,
        Burst = 14,
    }
}
