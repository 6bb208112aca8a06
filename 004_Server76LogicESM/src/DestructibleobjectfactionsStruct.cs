/*
 * Serializable pairing of an unsigned integer identifier with a signed byte rank.
 */
using System;

namespace Server76.Logic.ESM
{
    [Serializable]
    public class DestructibleobjectfactionsStruct()
    {
        public uint Faction { get; set; }

        public sbyte Rank { get; set; }
    }
}
