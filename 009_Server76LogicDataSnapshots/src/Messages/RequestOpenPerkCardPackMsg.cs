/*
 * Carries one 32-bit Handle. The constructor reads it, and GetBytes writes it in the same position
 * after CreateStream.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestOpenPerkCardPackMsg)]
    public class RequestOpenPerkCardPackMsg : BaseGameNetworkMessage
    {
        public uint Handle { get; set; }

        public RequestOpenPerkCardPackMsg(BitStream reader) : base(reader)
        {
            // No further field is read after the handle, so this message has four payload bytes.
            Handle = reader.ReadUInt32();
        }
        
        public RequestOpenPerkCardPackMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(Handle);
            return writer.GetBytes();
        }
    }
}
