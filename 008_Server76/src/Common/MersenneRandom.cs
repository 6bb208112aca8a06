namespace Server76.Common;

/// <summary>
/// The shared random source: a 32-bit Mersenne Twister (MT19937). Upper bounds are exclusive.
/// </summary>
public static class MersenneRandom
{
    private const int N = 624;
    private const int M = 397;
    private static readonly uint[] mt = new uint[N];
    private static int index = N + 1;
    private static readonly object sync = new();

    static MersenneRandom()
    {
        Seed(Environment.TickCount);
    }

    public static void Seed(int seed)
    {
        lock (sync)
        {
            mt[0] = (uint)seed;
            for (index = 1; index < N; index++)
                mt[index] = 1812433253u * (mt[index - 1] ^ (mt[index - 1] >> 30)) + (uint)index;
        }
    }

    public static uint NextUInt()
    {
        lock (sync)
        {
            if (index >= N)
            {
                for (int k = 0; k < N; k++)
                {
                    uint y = (mt[k] & 0x80000000u) | (mt[(k + 1) % N] & 0x7fffffffu);
                    mt[k] = mt[(k + M) % N] ^ (y >> 1) ^ ((y & 1) != 0 ? 0x9908b0dfu : 0u);
                }
                index = 0;
            }

            uint x = mt[index++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680u;
            x ^= (x << 15) & 0xefc60000u;
            x ^= x >> 18;
            return x;
        }
    }

    /// <summary>In [0, 1).</summary>
    public static double RandomDouble() => NextUInt() / 4294967296.0;

    /// <summary>In [0, 1).</summary>
    public static float RandomFloat() => (NextUInt() >> 8) / 16777216f;

    /// <summary>In [min, max); min when max is not above min.</summary>
    public static int Random(int min, int max)
    {
        if (max <= min) return min;
        return (int)(min + (long)(RandomDouble() * ((long)max - min)));
    }

    public static float Random(float min, float max) => min + RandomFloat() * (max - min);
}
