/*
 * Carries one 32-bit TargetID. The constructor reads it, and GetBytes writes it right after
 * CreateStream.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestReconMarkMessage)]
    public class RequestReconMarkMessage : BaseGameNetworkMessage
    {
        public uint TargetID { get; set; }

        public RequestReconMarkMessage(BitStream reader) : base(reader)
        {
            // This is the only field read, so the payload past the base is four bytes.
            TargetID = reader.ReadUInt32();
        }
        
        public RequestReconMarkMessage() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(TargetID);
            return writer.GetBytes();
        }
    }
}
