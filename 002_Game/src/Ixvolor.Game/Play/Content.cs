using Ixvolor.Core;

namespace Ixvolor.Game.Play;

// ---------------------------------------------------------------------------
// Projectiles, hazards, pickups, and live visuals.
// ---------------------------------------------------------------------------

public enum ShotKind : byte { Thorn, Seed, Acorn, SeedPod, Ghost, Tar, MiniAcorn, Shrapnel, Spark }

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

public enum FxEvent : byte
{
    Arc, Shatter, Crush, Discharge, ChillBurst, SnagBurst, VentPuff,
    BossEntrance, Word, Heal, Burst, RodArc, Freeze, Pull,
}
