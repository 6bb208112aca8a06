/*
 * Carries one entity's full inventory: a 32-bit entity id, a searched bit with an optional perk
 * index, then a variable-length item count followed by that many items. WriteBytes mirrors the
 * reading constructor field for field.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataInventorySync : LargeDataStreamBase
    {
        public uint entityId { get; set; }
        public bool hasBeenSearched { get; set; }
        public uint Perk { get; set; }
        public uint ItemCount { get; set; }
        public List<InventoryItemNetworkData> ItemList { get; set; }
        public LargeDataInventorySync(BitStream reader)
        {
            entityId = reader.ReadUInt32();
            // Perk is present in the stream only when this bit is set. When the bit is clear,
            // nothing is read and Perk keeps its default of 0.
            hasBeenSearched = reader.ReadBit();
            if (hasBeenSearched)
                Perk = reader.ReadPerkIndex();
            
            // The count uses the dynamic reverse-terminated encoding from BinaryReaderExtensions,
            // so the write side must use the matching Write helper.
            ItemCount = BinaryReaderExtensions.ReadDynamicUIntReverseTerminated(reader);
            ItemList = new List<InventoryItemNetworkData>();
            for (var i = 0; i < ItemCount; ++i)
                ItemList.Add(new InventoryItemNetworkData(reader));
        }

        public LargeDataInventorySync() : base()
        {
            ItemList = new List<InventoryItemNetworkData>();
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(entityId);
            bs.WriteBit(hasBeenSearched);
            if (hasBeenSearched)
                bs.WritePerkIndex(Perk);

            // The count written is ItemList.Count, not ItemCount, so ItemCount only has meaning on
            // a message that was read.
            BinaryReaderExtensions.WriteDynamicUIntReverseTerminated(bs, (uint)ItemList.Count);
            for (int i = 0; i < ItemList.Count; i++)
            {
                ItemList[i].WriteBytes(bs);
            }
        }
    }
}
