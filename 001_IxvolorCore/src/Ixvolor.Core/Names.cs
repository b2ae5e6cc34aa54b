/*
 * Turns game enum values into the text players see, each through a switch expression that gives ""
 * for any value it does not list.
 */
namespace Ixvolor.Core;

public static class Names
{
    public static string Of(Patron p) => p switch
    {
        Patron.Thunder => "Old Man Thunder",
        Patron.Frost => "Jack Frost",
        Patron.Bramble => "Mother Bramble",
        Patron.Hive => "The Hive Queen",
        _ => ""
    };
    // Short forms for places where the full name would crowd the line.
    public static string Short(Patron p) => p switch
    {Patron.Thunder => "Thunder", Patron.Frost => "Frost", Patron.Bramble => "Bramble", Patron.Hive => "Hive", _ => ""};
    /// <summary>
    /// Names the status effect that belongs to each patron.
    /// </summary>
    public static string Status(Patron p) => p switch
    {Patron.Thunder => "Jolt", Patron.Frost => "Chill", Patron.Bramble => "Snag", Patron.Hive => "Mark", _ => ""};

    public static string Of(Slot s) => s switch
    {
        Slot.Shot => "Shot", Slot.Alt => "Alt", Slot.Knack => "Knack", Slot.Skedaddle => "Skedaddle",
        Slot.Passive => "Passive", Slot.Kinship => "Kinship", Slot.Duo => "Duo", Slot.Duet => "Duet",
        Slot.Legendary => "Legendary",
        _ => ""
    };
    /// <summary>
    /// Rarity needs no table, so the enum member's own name is shown.
    /// </summary>
    public static string Of(Rarity r) => r.ToString();
    public static string Of(Kin k) => k switch
    {Kin.Gnome => "Gnome", Kin.Capkin => "Capkin", Kin.Fairy => "Fairy", Kin.Goblin => "Goblin", _ => ""};
    /// <summary>
    /// Gives the named hero for each Kin, as opposed to the kin's own name from Of.
    /// </summary>
    public static string Hero(Kin k) => k switch
    {Kin.Gnome => "Bramwell", Kin.Capkin => "Morel", Kin.Fairy => "Pip", Kin.Goblin => "Nettle", _ => ""};
    public static string Of(EnemyKind e) => e switch
    {
        EnemyKind.Sootling => "Sootling", EnemyKind.Puffer => "Smog Puffer", EnemyKind.Slick => "Grease Slick",
        EnemyKind.Beetle => "Buzzsaw Beetle", EnemyKind.Kettle => "The Whistling Kettle", EnemyKind.Chopper => "Old Chopper",
        _ => ""
    };
    public static string Of(HaulKind h) => h switch
    {HaulKind.Glimmer => "Glimmer", HaulKind.Scrap => "Scrap", HaulKind.Sprouts => "Seed Sprouts", _ => ""};
}
