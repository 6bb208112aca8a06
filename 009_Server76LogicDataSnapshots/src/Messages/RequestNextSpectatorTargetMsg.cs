/*
 * The payload is a single bit holding Reverse. The constructor reads it, and GetBytes writes it
 * after CreateStream.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestNextSpectatorTargetMsg)]
    public class RequestNextSpectatorTargetMsg : BaseGameNetworkMessage
    {
        public bool Reverse { get; set; }

        public RequestNextSpectatorTargetMsg(BitStream reader) : base(reader)
        {
            // Converts the Bit to bool explicitly. Writing uses the reverse cast, so the value
            // round-trips as one bit.
            Reverse = (bool)reader.ReadBit();
        }
        
        public RequestNextSpectatorTargetMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteBit((Bit)Reverse);
            
            return writer.GetBytes();
        }
    }
}
