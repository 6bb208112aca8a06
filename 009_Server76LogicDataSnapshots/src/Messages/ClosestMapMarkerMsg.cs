using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ClosestMapMarkerMsg)]
    public class ClosestMapMarkerMsg : BaseGameNetworkMessage
    {
        public uint MapMarkerID { get; set; }

        public ClosestMapMarkerMsg(BitStream reader)
            : base(reader)
        {
            MapMarkerID = reader.ReadUInt32();
        }

        public ClosestMapMarkerMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(MapMarkerID);
            return writer.GetBytes();
        }
    }
}
