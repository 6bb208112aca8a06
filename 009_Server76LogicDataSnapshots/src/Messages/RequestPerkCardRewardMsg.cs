/*
 * Carries one 32-bit value in perkCardFormID, which the constructor reads and GetBytes writes.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestPerkCardRewardMsg)]
    public class RequestPerkCardRewardMsg : BaseGameNetworkMessage
    {
        public uint perkCardFormID { get; set; }

        public RequestPerkCardRewardMsg(BitStream reader) : base(reader)
        {
            // Read as a plain uint. It does not use the perk index helper that
            // RequestRemovePerksMsg uses for its field.
            perkCardFormID = reader.ReadUInt32();
        }
        
        public RequestPerkCardRewardMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(perkCardFormID);
            return writer.GetBytes();
        }
    }
}
