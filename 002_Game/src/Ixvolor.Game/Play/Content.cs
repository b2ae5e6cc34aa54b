using Ixvolor.Core;

namespace Ixvolor.Game.Play;

// ---------------------------------------------------------------------------
// Projectiles, hazards, pickups, and live visuals.
// ---------------------------------------------------------------------------

public enum ShotKind : byte { Thorn, Seed, Acorn, SeedPod, Ghost, Tar, MiniAcorn, Shrapnel, Spark }

/// <summary>
/// A struct, so each assignment copies the whole spec; changing a copy leaves the source spec
/// untouched.
/// </summary>
public struct ShotSpec
{
    public ShotKind Kind;
    public float Damage;
    public float Speed;
    public HitKind HitKind;
    public bool Heavy, Splinter, Big, Sticky;
    public bool Split, Cluster;                     // spawn more things on impact
    public int Ricochet, Pierce, Bounces;           // extra travel/hits
    public float Falloff, Gravity, Fuse, Radius, DirectMult;
    public float BounceGrow;
}

public enum EffectKind : byte { Decoy, Trap, Spore, IceSlick, Thorns, HedgeRing, SnowPatch, Ball, Oil }

public enum PickupKind { Dew, Glimmer, Scrap, Sprout, Seed, Berry, Sap, Bloom }

public enum LifeState : byte { Alive, Down, Ghost }

/// <summary>
/// Backed by byte, so the member count must stay within 256.
/// </summary>
public enum FxEvent : byte
{
    Arc, Shatter, Crush, Discharge, ChillBurst, SnagBurst, VentPuff,
    BossEntrance, Word, Heal, Burst, RodArc, Freeze, Pull,
}

/// <summary>A knack or boon effect the host runs: decoys, traps, clouds, rings.</summary>
public sealed class HostEffect
{
    public int Id, Owner, Uses;
    public EffectKind Kind;
    public Godot.Vector3 Pos, Dir;
    public float Life, Radius, Amount, Age, Tick;
    public readonly System.Collections.Generic.Dictionary<int, float> Cooldowns = new();
}

/// <summary>What every peer shows of a HostEffect.</summary>
public sealed class LocalEffect
{
    public int Id, Owner;
    public EffectKind Kind;
    /// <summary>
    /// The null-forgiving default only quiets the compiler; the node must be assigned before it is
    /// read.
    /// </summary>
    public Godot.Node3D Node = null!;
    public Godot.Vector3 Pos, Dir;
    public float Life, Age;
}

/// <summary>One bee, flown by the host.</summary>
public sealed class Bee
{
    /// <summary>
    /// Target defaults to -1 rather than 0, so a bee with no target can be told apart from one
    /// aimed at id 0.
    /// </summary>
    public int Id, Owner, Target = -1, Stings;
    public Godot.Vector3 Pos, Vel;
    public float Life, Damage;
    public bool Queen, AllySnag;
}

/// <summary>An oil puddle; Burn while it is alight.</summary>
public sealed class Puddle
{
    public int Owner;
    public Godot.Vector3 Pos;
    public float Radius, Life, Burn, FlameT;
    /// <summary>
    /// Same rule as other scene fields: assign the mesh before use.
    /// </summary>
    public Godot.MeshInstance3D Mesh = null!;
}
