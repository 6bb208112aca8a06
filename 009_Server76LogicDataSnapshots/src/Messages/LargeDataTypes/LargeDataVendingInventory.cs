/*
 * Describes a vending machine's stock: a 32-bit machine id, a 32-bit entry count, that many
 * entries, then a 32-bit stash id. Each entry is four 32-bit values in this order: item handle,
 * price, count and display slot.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public class LargeDataVendingInventory : LargeDataStreamBase
{
    public uint VendingMachineID { get; set; }
    public uint VendingMachineEntriesCount { get; set; }
    public List<VendingMachineEntry> VendingMachineEntries { get; set; }
    public uint StashID { get; set; }

    public LargeDataVendingInventory(BitStream reader)
    {
        VendingMachineID = reader.ReadUInt32();
        VendingMachineEntriesCount = reader.ReadUInt32();
        VendingMachineEntries = [];
        // With two entries, the reader consumes eleven 32-bit values: the id, the count 2, four
        // values per entry and the stash id.
        for (int i = 0; i < VendingMachineEntriesCount; i++)
            VendingMachineEntries.Add(new VendingMachineEntry(reader));
        // The stash id follows the entries, so it is read only after the loop has consumed every
        // entry.
        StashID = reader.ReadUInt32();
    }

    public LargeDataVendingInventory()
    {
        VendingMachineEntries = [];
    }

    public override void WriteBytes(BitStream bs)
    {
        bs.WriteUInt32(VendingMachineID);
        // Written from the list's size, so VendingMachineEntriesCount is not consulted when
        // writing.
        bs.WriteUInt32((uint)VendingMachineEntries.Count);
        for (int i = 0; i < VendingMachineEntries.Count; i++)
            VendingMachineEntries[i].WriteBytes(bs);
        bs.WriteUInt32(StashID);
    }

    public class VendingMachineEntry : ObjectToStringBase
    {
        public uint ItemHandle { get; set; }
        public uint Price { get; set; }
        public uint Count { get; set; }
        public uint DisplaySlot { get; set; }
        public VendingMachineEntry(BitStream reader)
        {
            ItemHandle = reader.ReadUInt32();
            Price = reader.ReadUInt32();
            Count = reader.ReadUInt32();
            DisplaySlot = reader.ReadUInt32();
        }

        public VendingMachineEntry()
        {
        }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(ItemHandle);
            bs.WriteUInt32(Price);
            bs.WriteUInt32(Count);
            bs.WriteUInt32(DisplaySlot);
        }
    }
}
