/*
 * Serializes the target object id plus an ActivationResult enum value, read and written in that
 * order.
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
    [MessageTypeId(MessageType.RequestActivateRefResultMsg)]
    public class RequestActivateRefResultMsg : BaseGameNetworkMessage {
        public uint TargetObjectEID { get; set; }
        public ActivationResult ActivationResult { get; set; }

        public RequestActivateRefResultMsg(BitStream reader) : base(reader) {
            TargetObjectEID = reader.ReadUInt32();
            // The enum goes through ReadEnum with a width from GetBitSizeForMaxValue, and
            // WriteEnum in GetBytes passes the identical expression so both sides use the same
            // number of bits.
            ActivationResult = reader.ReadEnum<ActivationResult>(23f.GetBitSizeForMaxValue(23));
        }

        public RequestActivateRefResultMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(TargetObjectEID);
            w.WriteEnum<ActivationResult>(ActivationResult, 23f.GetBitSizeForMaxValue(23));
            return w.GetBytes();
        }
    }
}
