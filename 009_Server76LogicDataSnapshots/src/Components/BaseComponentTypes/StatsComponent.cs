/*
 * Parses an account's statistics: an Int64 account id, then repeated pairs of a UInt32 key and an
 * Int64 value, read while enough bytes remain.
 */
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes
{
    public class StatsComponent
    {
        public long AccountId { get; set; }
        public Dictionary<uint, long> Stats { get; set; }

        public StatsComponent(BitStream reader)
        {
            AccountId = reader.ReadInt64();
            Stats = new Dictionary<uint, long>();
            // Each pair takes 4 + 8 = 12 bytes. Dictionary.Add throws if a key repeats.
            while (reader.EnsureBytes(12))
            {
                Stats.Add(reader.ReadUInt32(), reader.ReadInt64());
            }
        }

        public StatsComponent()
        {
            Stats = new Dictionary<uint, long>();
        }

        public void GetBytes(BitStream writer)
        {
        }

        public override string ToString()
        {
            return Logic.Common.ObjectToString.ToString(this);
        }
    }
}
