/*
 * Lists reference ids deleted from a cell: a 32-bit cell id, then a 16-bit count, then that many
 * 32-bit ids. Only the reading constructor exists, so instances come from a stream.
 */
using Server76.Logic.Common.BitStream;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public class LargeDataSyncDeleteRef : LargeDataStreamBase
{
    public uint CellID { get; set; }
    public ushort size { get; set; }
    public List<uint> DeletedRefIDList { get; set; }

    public LargeDataSyncDeleteRef(BitStream reader)
    {
        CellID = reader.ReadUInt32();
        size = reader.ReadUInt16();
        DeletedRefIDList = [];
        for (int i = 0; i < size; i++)
            DeletedRefIDList.Add(reader.ReadUInt32());
    }

    public override void WriteBytes(BitStream bs)
    {
        bs.WriteUInt32(CellID);
        // Written from the list's size rather than from size, which must stay at or below 65535.
        bs.WriteUInt16((ushort)DeletedRefIDList.Count);
        for (int i = 0; i < DeletedRefIDList.Count; i++)
            bs.WriteUInt32(DeletedRefIDList[i]);
    }
}
