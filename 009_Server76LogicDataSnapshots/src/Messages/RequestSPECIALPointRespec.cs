/*
 * Carries a two-byte payload: SPECIALToDeduct first, then SPECIALToAdd. Reading and writing use
 * that same order.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestSPECIALPointRespec)]
    public class RequestSPECIALPointRespec : BaseGameNetworkMessage
    {
        public byte SPECIALToDeduct { get; set; }
        public byte SPECIALToAdd { get; set; }

        public RequestSPECIALPointRespec(BitStream reader) : base(reader)
        {
            // Both fields are plain bytes, so swapping these reads would still parse but would
            // silently exchange the two values.
            SPECIALToDeduct = reader.ReadByte();
            SPECIALToAdd = reader.ReadByte();
        }
        
        public RequestSPECIALPointRespec() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteByte(SPECIALToDeduct);
            writer.WriteByte(SPECIALToAdd);
            
            return writer.GetBytes();
        }
    }
}
