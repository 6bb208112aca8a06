/*
 * Carries one perk value stored as a uint. Both reading and writing go through the BitStream perk
 * index helpers.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestRemovePerksMsg)]
    public class RequestRemovePerksMsg : BaseGameNetworkMessage
    {
        public uint PerkFormID { get; set; }

        public RequestRemovePerksMsg(BitStream reader) : base(reader)
        {
            // ReadPerkIndex and WritePerkIndex must be used as a pair, because their encoding, not
            // a plain uint, sets the wire form.
            PerkFormID = reader.ReadPerkIndex();
        }
        
        public RequestRemovePerksMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WritePerkIndex(PerkFormID);
            return writer.GetBytes();
        }
    }
}
