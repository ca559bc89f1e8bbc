namespace forever.Terrain;

/// <summary>
/// SplitMix64 pseudo-random generator. Used to seed the noise permutation
/// tables deterministically.
/// </summary>
public struct SplitMix64
{
    private ulong state;

    public SplitMix64(ulong seed) => state = seed;

    public ulong NextULong()
    {
        // The state is advanced first by the golden-ratio increment, then mixed.
        ulong z = state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>The top 53 bits of the next value over 2^53: uniform in [0, 1).</summary>
    public double NextDouble() => (NextULong() >> 11) * (1.0 / (1L << 53));

    /// <summary>
    /// Result in [0, exclusiveMax). exclusiveMax must be positive, because zero divides by zero.
    /// </summary>
    public int NextInt(int exclusiveMax) => (int) (NextULong() % (ulong) exclusiveMax);

    /// <summary>Combines a seed and a stream number into a generator seed:
    /// the seed in the high 32 bits, xor the stream times 2654435761.</summary>
    public static ulong Mix(int seed, int stream) =>
        ((ulong) (uint) seed << 32) ^ ((uint) stream * 2654435761UL);
}
