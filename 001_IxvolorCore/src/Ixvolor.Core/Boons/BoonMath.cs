namespace Ixvolor.Core.Boons;

/// <summary>Level on a boon: level 1 is its catalog number, the second level adds half again and each
/// further level adds 80% of the previous step, so the multiplier approaches 3.5.</summary>
public static class BoonMath
{
    /// <summary>V scales with level; V2 scales only on boons whose V row is all zero.</summary>
    public static float V(BoonDef d, Rarity r, int level) => d.V[(int)r] * LevelMult(level);
    public static float V2(BoonDef d, Rarity r, int level) =>
        VIsEmpty(d) ? d.V2[(int)r] * LevelMult(level) : d.V2[(int)r];

    /// <summary>
    /// Level 1 gives 1, level 2 gives 1.5, level 3 gives 1.9 and level 4 gives 2.22. Level 0 or
    /// below stays at 1.
    /// </summary>
    public static float LevelMult(int level)
    {
        float mult = 1f, step = 0.5f;
        for (var i = 1; i < level; i++) { mult += step; step *= 0.8f; }
        return mult;
    }

    /// <summary>"3" / "0.5" / "22" - drops trailing ".0" so a def's Detail reads cleanly.</summary>
    public static string Num(float x) => Math.Abs(x - MathF.Round(x)) < 0.05f ? MathF.Round(x).ToString("0") : x.ToString("0.0");

    /// <summary>A boon's own Detail line with {0} and {1} filled in at the right rarity and level.</summary>
    public static string Detail(BoonDef d, Rarity r, int level) =>
        d.Detail.Replace("{0}", Num(V(d, r, level))).Replace("{1}", Num(V2(d, r, level)));

    /// <summary>
    /// An empty V row also counts as all zero, so V2 then scales with level.
    /// </summary>
    private static bool VIsEmpty(BoonDef d) => d.V.All(x => x == 0f);
}
