/*
 * A deterministic random source: the same seed always produces the same sequence. Of hashes a list
 * of numbers into a seed, and every other method draws on NextU64, so the order of calls decides
 * the results.
 */
using System;
using System.Collections.Generic;

namespace Ixvolor.Core;

public sealed class Rng
{
    /// <summary>
    /// Public, so copying the value captures the stream's position and assigning it back replays
    /// the stream.
    /// </summary>
    public ulong State;
    public Rng(ulong seed) => State = seed;

    public static Rng Of(params long[] parts)
    {
        ulong h = 14695981039346656037UL;
        // Each part is XORed in, multiplied and folded with a right shift, so both the values and
        // their order change the seed.
        foreach (var n in parts) { h ^= (ulong)n; h *= 1099511628211UL; h ^= h >> 29; }
        return new Rng(h);
    }

    public ulong NextU64()
    {
        // Each call advances State by a fixed step and then scrambles a copy of it into the
        // output.
        ulong z = State += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
    /// <summary>
    /// A max of 1 or less returns 0 without advancing State.
    /// </summary>
    public int Next(int max) => max <= 1 ? 0 : (int)(NextU64() % (ulong)max);
    public int Range(int min, int maxExclusive) => min + Next(maxExclusive - min);
    /// <summary>
    /// Keeps the top 24 bits and divides by 2^24, giving a value from 0 up to but not including 1.
    /// </summary>
    public float Float() => (NextU64() >> 40) / (float)(1 << 24);
    public float Range(float min, float max) => min + Float() * (max - min);
    public bool Chance(float p) => Float() < p;
    public T Pick<T>(IReadOnlyList<T> items) => items[Next(items.Count)];
    public int Weighted(IReadOnlyList<float> weights)
    {
        float total = 0; foreach (var w in weights) total += Math.Max(0, w);
        // When every weight is zero or negative, each index is equally likely.
        if (total <= 0) return Next(weights.Count);
        float r = Float() * total;
        // With weights 1 and 3 and r = 2.5: 2.5 − 1 = 1.5, then 1.5 − 3 < 0, so index 1 is chosen;
        // the final return covers float rounding.
        for (int i = 0; i < weights.Count; i++) { r -= Math.Max(0, weights[i]); if (r < 0) return i; }
        return weights.Count - 1;
    }
    /// <summary>
    /// A Fisher–Yates shuffle that works in place and draws once for each position from the end
    /// down to 1.
    /// </summary>
    public void Shuffle<T>(IList<T> list) { for (int i = list.Count - 1; i > 0; i--) { int j = Next(i + 1); (list[i], list[j]) = (list[j], list[i]); } }
}
