/*
 * Carries two uint ids, a one-byte multiplier and a signed 32-bit cap count, in that order. The
 * payload is 13 bytes: 4 + 4 + 1 + 4.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestPlaceBountyMsg)]
    public class RequestPlaceBountyMsg : BaseGameNetworkMessage
    {
        public uint uiPlayer { get; set; }
        public uint uiKiller { get; set; }
        public byte iMultiplier { get; set; }
        public int iNumCaps { get; set; }

        public RequestPlaceBountyMsg(BitStream reader) : base(reader)
        {
            uiPlayer = reader.ReadUInt32();
            uiKiller = reader.ReadUInt32();
            // The multiplier is an unsigned byte, so it ranges from 0 to 255. The cap count read
            // after it is signed, so a negative value from the stream is kept as is.
            iMultiplier = reader.ReadByte();
            iNumCaps = reader.ReadInt32();
        }
        
        public RequestPlaceBountyMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteUInt32(uiPlayer);
            writer.WriteUInt32(uiKiller);
            writer.WriteByte(iMultiplier);
            writer.WriteInt32(iNumCaps);
            
            return writer.GetBytes();
        }
    }
}
