/*
 * Deterministic generator: each call advances the state by a fixed constant and mixes it with
 * shifts and multiplies, so one seed always yields the same sequence; BalancePatch holds
 * percentage scales that default to 100.
 */
namespace Evolve.Sim;

/// <summary>
/// PRNG pur (SplitMix64) — même graine, même suite.
/// </summary>
public sealed class Rng
{
    private ulong _state;

    public Rng(ulong seed) => _state = seed;

    public ulong NextULong()
    {
        _state += 0x9E3779B97F4A7C15UL;
        ulong z = _state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    public int Next(int maxExclusive)
    {
        if (maxExclusive <= 0) throw new System.ArgumentOutOfRangeException(nameof(maxExclusive));
        return (int)(NextULong() % (ulong)maxExclusive);
    }

    /// <summary>
    /// A percent at or below zero returns false without drawing, so the state does not advance.
    /// </summary>
    public bool Chance(int percent) => percent > 0 && Next(100) < percent;
}

/// <summary>Correctif de puissance par espèce, en pourcentages.</summary>
public sealed class BalancePatch
{
    public int HpPct = 100;
    public int AdPct = 100;
    public int AbilityPct = 100;
}
