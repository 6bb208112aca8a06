/*
 * Carries a 32-bit item id followed by one bit saying whether to equip. Both are read and written
 * in that order.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestPowerArmorModMenuEquipState)]
    public class RequestPowerArmorModMenuEquipState : BaseGameNetworkMessage
    {
        public uint itemId { get; set; }
        public bool equip { get; set; }

        public RequestPowerArmorModMenuEquipState(BitStream reader) : base(reader)
        {
            itemId = reader.ReadUInt32();
            // equip takes a single bit cast from Bit, so it adds just one bit after the four-byte
            // id. GetBytes writes it back with the reverse cast.
            equip = (bool)reader.ReadBit();
        }
        
        public RequestPowerArmorModMenuEquipState() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteUInt32(itemId);
            writer.WriteBit((Bit)equip);
            
            return writer.GetBytes();
        }
    }
}
