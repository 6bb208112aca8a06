/*
 * Carries a chassis handle plus two floats, Rotation then Distance. Reading and writing use that
 * same fixed order.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestOpenPowerArmorChassis)]
    public class RequestOpenPowerArmorChassis : BaseGameNetworkMessage
    {
        public uint ChassisHandle { get; set; }
        public float Rotation { get; set; }
        public float Distance { get; set; }

        public RequestOpenPowerArmorChassis(BitStream reader) : base(reader)
        {
            ChassisHandle = reader.ReadUInt32();
            // Rotation and Distance are both floats. Swapping these two reads would still parse
            // but would silently exchange the values, so keep the order identical to GetBytes.
            Rotation = reader.ReadFloat();
            Distance = reader.ReadFloat();
        }
        
        public RequestOpenPowerArmorChassis() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteUInt32(ChassisHandle);
            writer.WriteFloat(Rotation);
            writer.WriteFloat(Distance);
            
            return writer.GetBytes();
        }
    }
}
