/*
 * Shared enumerations for the core: door signs, rooms, enemies, hauls, hit sources, kin, patrons,
 * rarities, slots and weapons.
 */
namespace Ixvolor.Core {
    public enum DoorSign {
        Power = 0,
        Haul = 1,
        Shop = 2,
        Spring = 3,
        MiniBoss = 4,
        Boss = 5,
        Clearing = 6,
    }

    public enum EnemyKind {
        Sootling = 0,
        Puffer = 1,
        Slick = 2,
        Beetle = 3,
        Kettle = 4,
        Chopper = 5,
    }

    public enum HaulKind {
        None = 0,
        Glimmer = 1,
        Scrap = 2,
        Sprouts = 3,
    }

    public enum HitKind : byte {
        Primary = 0,
        Alt = 1,
        Bonk = 2,
        Knack = 3,
        Dash = 4,
        Bee = 5,
        Chain = 6,
        Bolt = 7,
        Shatter = 8,
        Snag = 9,
        Burst = 10,
        Thorns = 11,
        Ghost = 12,
        Pound = 13,
        Decoy = 14,
        Trap = 15,
        Ball = 16,
    }

    public enum Kin {
        Gnome = 0,
        Capkin = 1,
        Fairy = 2,
        Goblin = 3,
    }

    /// <summary>
    /// None is 0 and is not listed in Offers.AllPatrons.
    /// </summary>
    public enum Patron {
        None = 0,
        Thunder = 1,
        Frost = 2,
        Bramble = 3,
        Hive = 4,
    }

    /// <summary>
    /// Offers compares rarities with &lt; and casts them to int for scoring and for Bump's cap at
    /// 3, so both the order and the values matter.
    /// </summary>
    public enum Rarity {
        Common = 0,
        Rare = 1,
        Epic = 2,
        Heroic = 3,
    }

    public enum RoomKind {
        Clearing = 0,
        Combat = 1,
        ThickSmog = 2,
        Peddler = 3,
        Whittler = 4,
        Spring = 5,
        MiniBoss = 6,
        Boss = 7,
    }

    /// <summary>
    /// Pool gives Shot, Alt, Knack and Skedaddle slot tags, Score adds 0.5 for a new Shot or Alt,
    /// and Duo, Duet and Legendary each have their own offer rules.
    /// </summary>
    public enum Slot {
        Shot = 0,
        Alt = 1,
        Knack = 2,
        Skedaddle = 3,
        Passive = 4,
        Kinship = 5,
        Duo = 6,
        Duet = 7,
        Legendary = 8,
    }

    public enum WeaponId {
        Thornspitter = 0,
        Blunderbuss = 1,
        Lobber = 2,
    }
}
