namespace Ixvolor.Core.Content;

/// <summary>
/// Game-side character content — what a Warden IS. Pure data; the view layer owns
/// color/shape/gesture assets.
/// </summary>
public sealed class KinDef
{
    /// <summary>
    /// All members are required, so an object initializer that leaves any of them out fails to
    /// compile. There are no defaults to fall back on.
    /// </summary>
    public required Kin Id { get; init; }
    public required string Hero { get; init; }
    public required string Role { get; init; }

    public required float MaxHp { get; init; }
    public required float Speed { get; init; }
    public required float Jump { get; init; }

    // Move + Knack share the same slots across Kin with different answers.
    public required string MoveName { get; init; }
    public required string MoveLine { get; init; }
    public required string KnackName { get; init; }
    public required string KnackLine { get; init; }
    public required float KnackCooldown { get; init; }

    // Passive: one-line stat modifier.
    public required string PassiveName { get; init; }
    public required string PassiveLine { get; init; }

    // Folklore: the plain-words line about what this kin is and why they're called that.
    public required string Folklore { get; init; }
}
