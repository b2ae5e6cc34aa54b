using System;
using System.Collections.Generic;
using Ixvolor.Core.Boons;

namespace Ixvolor.Core.Combat;

/// <summary>
/// Has, V and V2 all read through to Build, so replacing Build changes every boon check at once.
/// </summary>
public sealed class Fighter
{
    /// <summary>What the host grants a fighter: 0 a shield, 1 a heal.</summary>
    public enum Fx { Shield, Heal }

    public int Slot { get; set; }
    public string Name { get; set; } = "";
    public Kin Kin { get; set; }
    public WeaponId Weapon { get; set; }
    public Build Build { get; set; } = new();

    /// <summary>Scales this fighter's damage.</summary>
    public float DamageMult { get; set; } = 1f;
    /// <summary>Same, but only against elites and bosses.</summary>
    public float EliteBossMult { get; set; } = 1f;

    public int HitCount { get; set; }
    public int BeesReleased { get; set; }
    public float JellyThisSecond { get; set; }

    public float BeeDamage()
    {
        // The best bee boon's value wins.
        float d = 8f;
        // Starts at 8 and only ever rises. A bee boon worth less than 8 leaves the base alone;
        // busy_bee at 6 and hive_mind at 11 give 11.
        foreach (string s in new[] { "busy_bee", "smoke_out", "hive_mind", "buzz_off" })
            if (Has(s)) d = Math.Max(d, V(s));
        return d;
    }

    // boons shape how long freezes last, and how hard snags drag
    public float FreezeSeconds() => (Has("nip") ? V("nip") : 2f) + (Has("deep_freeze") ? 1f : 0f);
    /// <summary>
    /// The 2 here matches the SnagPerM default on EnemyState.
    /// </summary>
    public float SnagPerMetre() => Has("briar_shot") ? V("briar_shot") : 2f;

    public bool Has(string id) => Build.Has(id);
    public float V(string id) => Build.V(id);
    public float V2(string id) => Build.V2(id);
}

/// <summary>An enemy and its status effects.</summary>
public sealed class EnemyState
{
    public int Id;
    public EnemyKind Kind;
    public float MaxHp;
    public float Hp;
    public bool Elite, Boss, Iron;
    public bool Dead;

    /// <summary>
    /// An owner of -1 means no slot owns that status.
    /// </summary>
    public int Jolt; public float JoltTimer; public int JoltOwner = -1; public float Supercharge;
    public int Chill; public float ChillTimer; public int FreezeOwner = -1;
    public int ChillOwners;
    public float Frozen, DeepFreeze;
    public int Snag; public int SnagOwners; public float SnagPerM = 2f; public int SnagOwner = -1; public float SnagTimer;
    public float Mark; public int MarkOwner = -1;
    public float Dusted, Drowsy, Stun, Honey;
    /// <summary>
    /// Four entries, one for each slot 0 to 3.
    /// </summary>
    public readonly float[] DamageBy = new float[4]; // damage by slot

    public bool IsFrozen => Frozen > 0f;
    /// <summary>
    /// Bosses take only chill slow, capped at 0.25, and never a full stop. Others stop dead when
    /// frozen. Otherwise slow is 0.08 per chill stack, plus 0.4 if drowsy and 0.3 if honeyed,
    /// capped at 0.6. 3 chill and honey give 0.54; 5 chill and drowsy give 0.8, cut to 0.6.
    /// </summary>
    public float Slow => Boss ? Math.Min(0.25f, Chill * 0.08f)
        : IsFrozen ? 1f : Math.Min(0.6f, Chill * 0.08f + (Drowsy > 0f ? 0.4f : 0f) + (Honey > 0f ? 0.3f : 0f));

    /// <summary>Status bits: 0-1 jolt, 2 chill, 3 frozen, 4 snag, 5 mark, 6 dust, 7 drowsy or honey.</summary>
    public byte StatusBits()
    {
        // Jolt above 3 reads as 3, so it never spills into the chill bit.
        int b = Math.Min(3, Jolt);
        if (Chill > 0) b |= 4;
        if (IsFrozen) b |= 8;
        if (Snag > 0) b |= 16;
        if (Mark > 0f) b |= 32;
        if (Dusted > 0f) b |= 64;
        if (Drowsy > 0f || Honey > 0f) b |= 128;
        return (byte)b;
    }
}

/// <summary>A follow-up effect that a dealt hit leaves for the host to carry out.
/// Owners are slot indices.</summary>
public struct Followup
{
    public FxKind Kind;
    public int Owner;           // slot that earned it
    public int From;
    public float Amount;
    public int Count;
    public float Radius;
    public int Pips;
    public bool Flag;

    public override string ToString() =>
        $"{Kind}(owner {Owner}, from {From}, amt {Amount:0.#}, n {Count}, r {Radius:0.#})";
}

/// <summary>The inputs of one dealt hit.</summary>
public struct HitIn
{
    public HitKind Kind;
    public float Damage;
    public bool Heavy;
    public bool Airborne;
    public float Roll;
    public int JoltPips;
    public int ChillStacks;

    public int SnagStacks;

    public bool Mark;
    public int MarkOwner;
    public bool CarriesAllySnag;

    public bool Unscaled;

    /// <summary>
    /// MarkOwner starts at -1 because the default 0 would credit slot 0.
    /// </summary>
    public static HitIn Of(HitKind k, float dmg, bool heavy = false) =>
        new HitIn { Kind = k, Damage = dmg, Heavy = heavy, MarkOwner = -1 };
}

public sealed class HitOut
{
    public float Damage;
    public bool Crit, Shattered, Discharged, Froze, Killed;
    public readonly List<Followup> Fx = new();
    public readonly List<int> KillCredit = new(); // owners credited for the kill
}
