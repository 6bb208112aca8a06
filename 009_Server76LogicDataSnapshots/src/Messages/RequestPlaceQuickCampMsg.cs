/*
 * Carries two floats, Rotation then Distance. Reading and writing use the same order.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestPlaceQuickCampMsg)]
    public class RequestPlaceQuickCampMsg : BaseGameNetworkMessage
    {
        public float Rotation { get; set; }
        public float Distance { get; set; }

        public RequestPlaceQuickCampMsg(BitStream reader) : base(reader)
        {
            // Uses the same float pair as RequestOpenPowerArmorChassis but without the leading
            // handle. Both fields are floats, so swapping the order would parse without error but
            // exchange the values.
            Rotation = reader.ReadFloat();
            Distance = reader.ReadFloat();
        }
        
        public RequestPlaceQuickCampMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteFloat(Rotation);
            writer.WriteFloat(Distance);
            
            return writer.GetBytes();
        }
    }
}
