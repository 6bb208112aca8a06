/*
 * Carries a beacon ID as a 32-bit integer, followed by two floats: rotation, then distance. The
 * reading constructor and GetBytes keep that order. Because both floats share one type, swapping
 * them on one side would exchange their values without any read error.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestUsePowerArmorBeacon)]
    public class RequestUsePowerArmorBeacon: BaseGameNetworkMessage
    {
        public uint BeaconId { get; set; }

        public float Rotation { get; set; }

        public float Distance { get; set; }

        public RequestUsePowerArmorBeacon(BitStream reader) : base(reader)
        {
            this.BeaconId = reader.ReadUInt32();
            this.Rotation = reader.ReadFloat();
            this.Distance = reader.ReadFloat();
        }

        public RequestUsePowerArmorBeacon()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.BeaconId);
            bs.WriteFloat(this.Rotation);
            bs.WriteFloat(this.Distance);
            return bs.GetBytes();
        }
    }
}
