/*
 * Carries an item id and a count as two UInt32 values, read by the constructor and written by
 * GetBytes with the item id first.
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
    [MessageTypeId(MessageType.RequestGrantItem)]
    public class RequestGrantItem : BaseGameNetworkMessage {
        public uint ItemId { get; set; }
        /// <summary>
        /// Unsigned 32-bit, so negative counts cannot be expressed; nothing here limits the upper
        /// value.
        /// </summary>
        public uint Count { get; set; }

        public RequestGrantItem(BitStream reader) : base(reader) {
            ItemId = reader.ReadUInt32();
            Count = reader.ReadUInt32();
        }

        public RequestGrantItem() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(ItemId);
            w.WriteUInt32(Count);
            return w.GetBytes();
        }
    }
}
