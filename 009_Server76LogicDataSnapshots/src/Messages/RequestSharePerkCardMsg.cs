/*
 * Carries one ushort value, perkCardToShare, which is read and written as a two-byte field.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestSharePerkCardMsg)]
    public class RequestSharePerkCardMsg : BaseGameNetworkMessage
    {
        public ushort perkCardToShare { get; set; }

        public RequestSharePerkCardMsg(BitStream reader) : base(reader)
        {
            // Read as 16 bits, narrower than the uint values other messages here carry. Values
            // therefore stay within 0 to 65,535.
            perkCardToShare = reader.ReadUInt16();
        }
        
        public RequestSharePerkCardMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt16(perkCardToShare);
            return writer.GetBytes();
        }
    }
}
