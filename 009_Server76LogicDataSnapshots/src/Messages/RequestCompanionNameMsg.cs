/*
 * Carries a single companion id as a UInt32, read in the constructor and written back in GetBytes.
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
    [MessageTypeId(MessageType.RequestCompanionNameMsg)]
    public class RequestCompanionNameMsg : BaseGameNetworkMessage {
        public uint CompanionID { get; set; }

        public RequestCompanionNameMsg(BitStream reader) : base(reader) {
            CompanionID = reader.ReadUInt32();
        }

        /// <summary>
        /// Leaves CompanionID at zero; GetBytes writes only that one value into the stream from
        /// CreateStream.
        /// </summary>
        public RequestCompanionNameMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(CompanionID);
            return w.GetBytes();
        }
    }
}
