/*
 * Holds a fixed table of the six enemy kinds. Each EnemyDef carries its codex name and blurb, wave
 * cost, hit points, damage, speed and Dew. Enemies.Get turns a kind into its definition by
 * indexing All with the kind's integer value.
 */
using System.Collections.Generic;

namespace Ixvolor.Core.Content;

/// <summary>What a kind of Smudge is: its numbers and its codex entry.</summary>
public sealed class EnemyDef
{
    public required EnemyKind Kind { get; init; }
    public required string Name { get; init; }
    public required string Blurb { get; init; }

    /// <summary>Wave budget, in Sootling units.</summary>
    public required int Cost { get; init; }
    public required float Hp { get; init; }
    public required float Damage { get; init; }
    public required float Speed { get; init; }
    /// <summary>
    /// Each definition shown here sets Dew equal to Cost, from 1 for a Sootling up to 60 for a
    /// Chopper.
    /// </summary>
    public required int Dew { get; init; }
}

/// <summary>The six kinds of Smudge.</summary>
public static class Enemies
{
    /// <summary>
    /// This works only while All lists the definitions in the order of EnemyKind's numeric values.
    /// A value outside 0 to 5 falls outside All, and the indexer throws.
    /// </summary>
    public static EnemyDef Get(EnemyKind k) => All[(int)k];

    /// <summary>
    /// Name comes from Names.Of for the kind rather than being typed here; the blurb is the codex
    /// text.
    /// </summary>
    public static readonly EnemyDef Sootling = new() { Kind = EnemyKind.Sootling, Name = Names.Of(EnemyKind.Sootling),
        Blurb = "A small horned blob of soot that hops on the beat, winds up and lunges. Never alone.",
        Cost = 1, Hp = 30f, Damage = 8f, Speed = 5.5f, Dew = 1 };

    public static readonly EnemyDef Puffer = new() { Kind = EnemyKind.Puffer, Name = Names.Of(EnemyKind.Puffer),
        Blurb = "Drifts overhead at a safe distance, puffs itself up and spits tar. Light: a good knock sends it flying.",
        Cost = 3, Hp = 55f, Damage = 12f, Speed = 3.5f, Dew = 3 };

    public static readonly EnemyDef Slick = new() { Kind = EnemyKind.Slick, Name = Names.Of(EnemyKind.Slick),
        Blurb = "Slides at you and leaves oil behind it, then sets the puddles alight. Mind where you stand.",
        Cost = 4, Hp = 90f, Damage = 14f, Speed = 4.5f, Dew = 4 };

    public static readonly EnemyDef Beetle = new() { Kind = EnemyKind.Beetle, Name = Names.Of(EnemyKind.Beetle),
        Blurb = "Iron shell, saw on its back. Volleys clang off its front; it rams in a straight line and a wall leaves it dazed.",
        Cost = 6, Hp = 160f, Damage = 20f, Speed = 6f, Dew = 6 };

    public static readonly EnemyDef Kettle = new() { Kind = EnemyKind.Kettle, Name = Names.Of(EnemyKind.Kettle),
        Blurb = "Builds pressure, then vents, sprays and hops. After a vent the lid lifts and shows its weak point.",
        Cost = 30, Hp = 1400f, Damage = 18f, Speed = 3f, Dew = 30 };

    public static readonly EnemyDef Chopper = new() { Kind = EnemyKind.Chopper, Name = Names.Of(EnemyKind.Chopper),
        Blurb = "The iron-plated mower at the heart of the Hedgerow. Saw arm, rolling logs, burning oil; its heart shows once the plates come off.",
        Cost = 60, Hp = 3200f, Damage = 24f, Speed = 4f, Dew = 60 };

    /// <summary>
    /// Static fields initialise in textual order, so All has to stay below the six definitions.
    /// Moved above them, it would be built from null entries.
    /// </summary>
    public static readonly IReadOnlyList<EnemyDef> All = new[] { Sootling, Puffer, Slick, Beetle, Kettle, Chopper };
}
