/*
 * Carries a server handle id and a count, both UInt32, read by the constructor and written by
 * GetBytes in that order.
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
    [MessageTypeId(MessageType.RequestDropItemMsg)]
    public class RequestDropItemMsg : BaseGameNetworkMessage {
        public uint ServerHandleId { get; set; }
        /// <summary>
        /// Any uint is accepted here, zero included; nothing in this class checks the amount.
        /// </summary>
        public uint Count { get; set; }

        public RequestDropItemMsg(BitStream reader) : base(reader) {
            ServerHandleId = reader.ReadUInt32();
            Count = reader.ReadUInt32();
        }

        /// <summary>
        /// Leaves both fields at zero until set.
        /// </summary>
        public RequestDropItemMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(ServerHandleId);
            w.WriteUInt32(Count);
            return w.GetBytes();
        }
    }
}
