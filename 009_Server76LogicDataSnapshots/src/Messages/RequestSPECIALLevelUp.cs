/*
 * Carries one byte in the SPECIAL property. The constructor reads it, and GetBytes writes it.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestSPECIALLevelUp)]
    public class RequestSPECIALLevelUp : BaseGameNetworkMessage
    {
        public byte SPECIAL { get; set; }

        public RequestSPECIALLevelUp(BitStream reader) : base(reader)
        {
            // A single unsigned byte, so the stream can supply any value from 0 to 255. Nothing
            // here limits it further.
            SPECIAL = reader.ReadByte();
        }
        
        public RequestSPECIALLevelUp() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteByte(SPECIAL);
            return writer.GetBytes();
        }
    }
}
