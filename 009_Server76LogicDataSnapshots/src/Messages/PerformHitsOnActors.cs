/*
 * Carries a batch of hits in three counted sections: hit records, single-byte merged hits and
 * unique hit data. Each section is a 16-bit count followed by that many entries. PerformHitData
 * and HitUniqueData read and write their own entries, so this class only fixes the section order
 * and the counts.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages.Models;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PerformHitsOnActors)]
public class PerformHitsOnActors : BaseGameNetworkMessage
{
    public ushort HitDataCount { get; set; }
    /// <summary>
    /// The lists start empty so the reader constructor can append to them. A message from the
    /// parameterless constructor writes three zero counts.
    /// </summary>
    public List<PerformHitData> HitDatas { get; set; } = [];
    public ushort MergedHitCount { get; set; }
    public List<byte> MergedHits { get; set; } = [];
    public ushort UniqueDataCount { get; set; }
    public List<HitUniqueData> UniqueDatas { get; set; } = [];

    public PerformHitsOnActors(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        // The counts are stored in properties on read, but GetBytes derives each count from its
        // list size. After a list is edited, the count properties no longer match what is sent.
        HitDataCount = reader.ReadUInt16();

        for (int i = 0; i < HitDataCount; i++)
            HitDatas.Add(new PerformHitData(reader));

        MergedHitCount = reader.ReadUInt16();

        for (int i = 0; i < MergedHitCount; i++)
            MergedHits.Add(reader.ReadByte());

        UniqueDataCount = reader.ReadUInt16();

        for (int i = 0; i < UniqueDataCount; i++)
            UniqueDatas.Add(new HitUniqueData(reader));
    }

    public PerformHitsOnActors() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt16((ushort)HitDatas.Count);

        foreach (var hit in HitDatas)
            hit.Write(writer);

        writer.WriteUInt16((ushort)MergedHits.Count);

        foreach (var mergedHit in MergedHits)
            writer.WriteByte(mergedHit);

        writer.WriteUInt16((ushort)UniqueDatas.Count);
        
        foreach (var unique in UniqueDatas)
            unique.Write(writer);
        
        return writer.GetBytes();
    }
}
