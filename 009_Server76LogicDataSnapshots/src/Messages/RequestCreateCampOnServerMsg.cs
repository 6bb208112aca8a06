/*
 * Carries two floats, heading then distance, read by the constructor and written by GetBytes in
 * that order.
 */
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestCreateCampOnServerMsg)]
    public class RequestCreateCampOnServerMsg : BaseGameNetworkMessage {
        public float heading { get; set; }
        public float distance { get; set; }

        public RequestCreateCampOnServerMsg(BitStream reader) : base(reader) {
            // Both values are plain floats with no tag, so swapping the two reads or the two
            // writes would exchange heading and distance without any error.
            heading = reader.ReadFloat();
            distance = reader.ReadFloat();
        }

        public RequestCreateCampOnServerMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteFloat(heading);
            w.WriteFloat(distance);
            return w.GetBytes();
        }
    }
}
