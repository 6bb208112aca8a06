using System.Collections.Generic;

namespace Server76.Logic.World.Helpers;

public static class ActorUiKeywords
{
    /// <summary>keyword formId to actor-flag bit</summary>
    private static readonly Dictionary<uint, int> KeywordBit = new()
    {
        { 0x00013794, 8 },
        { 0x00013795, 28 },
        { 0x00535D27, 31 },
        { 0x004F5632, 50 },
    };

    public static void SetBit(uint[] flags, int bit)
    {
        // Bits outside 0..127 are dropped, matching the four 32-bit words that Build allocates.
        if (flags == null || bit < 0 || bit > 127) return;
        // The word is bit / 32 and the position is bit % 32, so bit 50 sets word 1 with mask 1u <<
        // 18.
        flags[bit >> 5] |= (1u << (bit & 31));
    }

    /// <summary>Apply the keyword bits named by <paramref name="keywords"/> to
    /// the 4-word flags array.</summary>
    public static void Apply(uint[] flags, System.Collections.Generic.IEnumerable<uint> keywords)
    {
        if (flags == null || keywords == null) return;

        foreach (var keyword in keywords)
        {
            // Keywords without a mapping are skipped, and a repeated keyword only ORs the same bit
            // again.
            if (KeywordBit.TryGetValue(keyword, out var bit))
                SetBit(flags, bit);
        }
    }

    /// <returns>4-word bit array carrying the bits for the given keywords</returns>
    public static uint[] Build(System.Collections.Generic.IEnumerable<uint> keywords)
    {
        var words = new uint[4];
        Apply(words, keywords);
        return words;
    }
}
