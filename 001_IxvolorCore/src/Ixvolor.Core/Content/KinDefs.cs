/*
 * Holds the fixed stats and text for the four playable kin and looks each record up by its Kin
 * value. Each record is a static field, and All lists them in order so that Get can index it by a
 * Kin's numeric value.
 */
using System.Collections.Generic;

namespace Ixvolor.Core.Content;

public static class KinDefs
{
    /// <summary>
    /// Casts the enum to int and uses it as the index into All, so each Kin's numeric value must
    /// equal its record's position there: Gnome 0, Capkin 1, Fairy 2, Goblin 3. A value outside 0
    /// to 3 throws instead of returning null.
    /// </summary>
    public static KinDef Get(Kin k) => All[(int)k];

    /// <summary>
    /// Each record sets Id to the Kin it is listed under, so a caller can compare the record
    /// returned by Get with the value it asked for.
    /// </summary>
    public static readonly KinDef Gnome = new() { Id = Kin.Gnome, Hero = "Bramwell", Role = "Anchor",
        MaxHp = 130, Speed = 7f, Jump = 7.6f,
        MoveName = "Ground-pound", MoveLine = "Crouch in mid-air to slam down, knocking everything near you up and back.",
        KnackName = "Garden Gnome Decoy", KnackLine = "Plonk down a ceramic double that taunts enemies, then shatters.", KnackCooldown = 14,
        PassiveName = "Stout", PassiveLine = "Your armour shrugs off the first hit each room. You can sense Scrap through walls.",
        Folklore = "Paracelsus' earth spirits; the miners' little ore-finders." };

    public static readonly KinDef Capkin = new() { Id = Kin.Capkin, Hero = "Morel", Role = "Support",
        MaxHp = 120f, Speed = 7.3f, Jump = 8.0f,
        MoveName = "Bouncy Cap", MoveLine = "Allies who land on your cap bounce sky-high.",
        KnackName = "Spore Puff", KnackLine = "A cloud that heals allies inside it and makes enemies drowsy.", KnackCooldown = 16,
        PassiveName = "Mycelial Link", PassiveLine = "Allies within 12 m bleed out half as fast, and you revive twice as fast.",
        Folklore = "Fairy rings and mushroom folk." };

    public static readonly KinDef Fairy = new() { Id = Kin.Fairy, Hero = "Pip", Role = "Skirmisher",
        MaxHp = 95f, Speed = 7.9f, Jump = 7.8f,
        MoveName = "Wings", MoveLine = "Double jump, and hold jump to glide.",
        KnackName = "Dust Devil", KnackLine = "Blink forward, leaving dust that makes enemies take more damage.", KnackCooldown = 8,
        PassiveName = "Fey Aim", PassiveLine = "Shots fired in the air often crit. Iron hits you harder.",
        Folklore = "Victorian flower fairies, and the old cold-iron weakness." };

    public static readonly KinDef Goblin = new() { Id = Kin.Goblin, Hero = "Nettle", Role = "Trickster",
        MaxHp = 110f, Speed = 7.5f, Jump = 7.8f,
        MoveName = "Slide-sprint", MoveLine = "Crouch while running to slide, then keep the speed.",
        KnackName = "Jack-in-the-Box", KnackLine = "Set a spring trap that launches and stuns whatever steps on it.", KnackCooldown = 12,
        PassiveName = "Pickpocket", PassiveLine = "Bonk an elite to steal a short buff. Your Bonk hits harder.",
        Folklore = "Kobolds, boggarts and household pranksters." };

    /// <summary>
    /// Static field initializers run in textual order, so this line must stay below the four
    /// records; placed above them, it would capture nulls. Its order also decides which Kin value
    /// Get maps to which record.
    /// </summary>
    public static readonly IReadOnlyList<KinDef> All = new[] { Gnome, Capkin, Fairy, Goblin };
}
