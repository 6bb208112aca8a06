/*
 * Holds a currency id and an amount; the id takes 32 bits but the amount only 14, so amounts from
 * 0 to 16383 round-trip.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Models
{
    public class CurrencyItem : ObjectToStringBase
    {
        public uint currencyID { get; set; }
        public uint currencyAmount { get; set; }

        public CurrencyItem() { }

        public CurrencyItem(BitStream reader)
        {
            currencyID = reader.ReadUInt32();
            // The writer uses the same 14-bit width.
            currencyAmount = reader.ReadUInt(14);
        }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(currencyID);
            bs.WriteUInt(currencyAmount, 14);
        }
    }
}
