/*
 * Describes one reward entry: item id, count, handle and leveled-list form id. All are 32-bit
 * except the count, which takes 13 bits and so holds 0 to 8191.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Models
{
    public class RewardItem : ObjectToStringBase
    {
        public uint itemID { get; set; }
        public uint numOfRewardedItems { get; set; }
        public uint itemHandle { get; set; }
        public uint LeveledListFormID { get; set; }

        public RewardItem() { }

        public RewardItem(BitStream reader)
        {
            itemID = reader.ReadUInt32();
            // The writer uses the same 13-bit width, so a larger count does not round-trip.
            numOfRewardedItems = reader.ReadUInt(13);
            itemHandle = reader.ReadUInt32();
            LeveledListFormID = reader.ReadUInt32();
        }
        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(itemID);
            bs.WriteUInt(numOfRewardedItems, 13);
            bs.WriteUInt32(itemHandle);
            bs.WriteUInt32(LeveledListFormID);
        }
    }
}
