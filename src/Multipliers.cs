namespace RaftResourceMultiplier;

using System;
using System.Collections.Generic;

/// <summary>
/// Percentages for each rate, where 100 means unchanged.
/// </summary>
internal readonly struct Multipliers
{
    internal Multipliers(int spawn, int flotsam, int harvest)
    {
        Spawn = spawn;
        Flotsam = flotsam;
        Harvest = harvest;
    }

    internal int Spawn { get; }
    internal int Flotsam { get; }
    internal int Harvest { get; }

    internal static readonly Multipliers Vanilla = new Multipliers(100, 100, 100);
}

internal sealed class FractionalAmounts<TKey>
{
    private readonly Dictionary<TKey, int> remainders = new Dictionary<TKey, int>();

    /// <summary>
    /// Carries the lost fraction per key into the next call, so 1 at 150% gives 1, then 2.
    /// Non-positive amounts and 100% pass through and leave remainders untouched.
    /// </summary>
    internal int Scale(TKey key, int amount, int percent)
    {
        if (amount <= 0 || percent == 100)
        {
            return amount;
        }

        remainders.TryGetValue(key, out int remainder);

        long scaled = (long)amount * percent + remainder;
        remainders[key] = (int)(scaled % 100);
        return (int)Math.Min(scaled / 100, int.MaxValue);
    }

    internal void Clear() => remainders.Clear();
}
