/*
 * Lists the kinds of cosmetic item and the two content flavours, Cozy and Creepy.
 */
namespace Ixvolor.Core.Content {
    public enum CosmeticKind {
        Decor = 0,
        Outfit = 1,
        Pattern = 2,
    }

    public enum Flavor {
        Cozy = 0,
        Creepy = 1,
    }
}
