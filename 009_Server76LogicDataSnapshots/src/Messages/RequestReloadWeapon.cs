/*
 * Carries one 32-bit equipIndex value. The constructor reads it, and GetBytes writes it back.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestReloadWeapon)]
    public class RequestReloadWeapon : BaseGameNetworkMessage
    {
        public uint equipIndex { get; set; }

        public RequestReloadWeapon(BitStream reader) : base(reader)
        {
            // Stored as a full uint, so any 32-bit value from the stream is accepted here with no
            // range check.
            equipIndex = reader.ReadUInt32();
        }
        
        public RequestReloadWeapon() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(equipIndex);
            return writer.GetBytes();
        }
    }
}
