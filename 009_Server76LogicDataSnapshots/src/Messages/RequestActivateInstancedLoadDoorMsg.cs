/*
 * Serializes a target object id and an instance entrance option, in the same order on read and
 * write.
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
    [MessageTypeId(MessageType.RequestActivateInstancedLoadDoorMsg)]
    public class RequestActivateInstancedLoadDoorMsg : BaseGameNetworkMessage {
        public uint targetObjectEID { get; set; }
        public byte InstanceEntranceOption { get; set; }

        public RequestActivateInstancedLoadDoorMsg(BitStream reader) : base(reader) {
            targetObjectEID = reader.ReadUInt32();
            // The option is read into a byte using a bit width from GetBitSizeForMaxValue, not a
            // full byte; the write in GetBytes repeats the same width expression so both sides
            // consume equal bits.
            InstanceEntranceOption = reader.ReadByte(3f.GetBitSizeForMaxValue(23));
        }

        public RequestActivateInstancedLoadDoorMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(targetObjectEID);
            w.WriteByte(InstanceEntranceOption, 3f.GetBitSizeForMaxValue(23));
            return w.GetBytes();
        }
    }
}
