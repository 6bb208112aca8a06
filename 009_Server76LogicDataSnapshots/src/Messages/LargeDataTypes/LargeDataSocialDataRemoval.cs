/*
 * Lists entity ids to remove, serialized as a one-byte count followed by that many 32-bit ids.
 */
using Server76.Logic.Common.BitStream;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public class LargeDataSocialDataRemoval : LargeDataStreamBase
{
    public byte dataSize { get; set; }
    public List<uint> entityIds { get; set; }

    public LargeDataSocialDataRemoval(BitStream reader)
    {
        dataSize = reader.ReadByte();
        entityIds = [];
        for (int i = 0; i < dataSize; i++)
            entityIds.Add(reader.ReadUInt32());
    }

    public LargeDataSocialDataRemoval()
    {
        entityIds = [];
    }

    public override void WriteBytes(BitStream bs)
    {
        // The count fits in one byte, so the list must hold at most 255 ids for the count to match
        // the ids that follow.
        bs.WriteByte((byte)entityIds.Count);
        for (int i = 0; i < entityIds.Count; i++)
            bs.WriteUInt32(entityIds[i]);
    }
}
