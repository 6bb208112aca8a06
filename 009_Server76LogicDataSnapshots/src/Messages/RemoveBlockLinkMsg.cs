/*
 * Carries one entity id, BlockedEntityID, as a single UInt32 read in the constructor and written
 * in GetBytes.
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
    [MessageTypeId(MessageType.RemoveBlockLinkMsg)]
    public class RemoveBlockLinkMsg : BaseGameNetworkMessage {
        public uint BlockedEntityID { get; set; }

        public RemoveBlockLinkMsg(BitStream reader) : base(reader) {
            BlockedEntityID = reader.ReadUInt32();
        }

        /// <summary>
        /// Leaves BlockedEntityID at zero; GetBytes writes whatever value it holds at that point.
        /// </summary>
        public RemoveBlockLinkMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(BlockedEntityID);
            return w.GetBytes();
        }
    }
}
