/*
 * Serializes a list of item ids as a UInt16 count followed by that many UInt32 values; the
 * constructor reads the count and then loops, and GetBytes writes the list the same way.
 */
using System;
using System.Collections.Generic;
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
    [MessageTypeId(MessageType.RequestClearFavoriteItemsMsg)]
    public class RequestClearFavoriteItemsMsg : BaseGameNetworkMessage {
        public ushort ItemCount { get; set; }
        public List<uint> ItemIds { get; set; } = new List<uint>();

        public RequestClearFavoriteItemsMsg(BitStream reader) : base(reader) {
            ItemCount = reader.ReadUInt16();
            for (int i = 0; i < ItemCount; i++) {
                ItemIds.Add(reader.ReadUInt32());
            }
        }

        public RequestClearFavoriteItemsMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            // The prefix comes from ItemIds.Count, not from ItemCount, which is only set when
            // reading; for example, two ids give a count of 2 followed by both values.
            w.WriteUInt16((ushort)ItemIds.Count);
            foreach (uint item in ItemIds) {
                w.WriteUInt32(item);
            }
            return w.GetBytes();
        }
    }
}
