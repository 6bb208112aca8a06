/*
 * Moves a book reference id and an inventory handle id between a bit stream and properties; the
 * reading constructor and GetBytes take them in the same order, book id first.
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
    [MessageTypeId(MessageType.ReadBookEventMessage)]
    public class ReadBookEventMessage : BaseGameNetworkMessage {
        public uint BookRefID { get; set; }
        public uint InventoryHandleID { get; set; }

        public ReadBookEventMessage(BitStream reader) : base(reader) {
            BookRefID = reader.ReadUInt32();
            InventoryHandleID = reader.ReadUInt32();
        }

        /// <summary>
        /// Leaves both ids at zero so a sender can fill them before calling GetBytes.
        /// </summary>
        public ReadBookEventMessage() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(BookRefID);
            w.WriteUInt32(InventoryHandleID);
            return w.GetBytes();
        }
    }
}
