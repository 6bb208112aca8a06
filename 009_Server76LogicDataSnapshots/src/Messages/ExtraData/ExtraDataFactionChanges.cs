/*
 * Holds a list of faction changes, each a faction index with a signed rank, plus one trailing
 * faction index. The stream layout is a 16-bit count, then that many pairs, then the trailing
 * index. The reading constructor and WriteBytes follow this same order.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataFactionChanges : ExtraDataBase
{
    public ushort size { get; set; }
    public List<FactionChangesData> FactionChangeList { get; set; }
    public uint FactionIndex { get; set; }

    /// <summary>
    /// ExtraDataType ends up as Extra_Faction_Changes whatever type is passed, because the body
    /// assigns it after base(Type) runs.
    /// </summary>
    public ExtraDataFactionChanges(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
    {
        ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Faction_Changes;
        // The count read here is kept in size. WriteBytes writes FactionChangeList.Count instead,
        // so size is not consulted when writing.
        size = reader.ReadUInt16();
        FactionChangeList = [];
        for (int i = 0; i < size; i++)
            FactionChangeList.Add(new(reader));
        FactionIndex = reader.ReadFactionIndex();
    }

    public ExtraDataFactionChanges()
    {
        ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Faction_Changes;
        FactionChangeList = [];
    }

    public override void WriteBytes(BitStream writer)
    {
        // The count is written in 16 bits, so the list must hold at most 65535 entries for the
        // count to match the entries that follow.
        writer.WriteUInt16((ushort)FactionChangeList.Count);
        foreach (var item in FactionChangeList)
            item.WriteBytes(writer);
        writer.WriteFactionIndex(FactionIndex);
    }
    public override string ToString() => ObjectToString.ToString(this);

    public class FactionChangesData
    {
        public uint FactionIndex { get; set; }
        public sbyte Rank { get; set; }
        public FactionChangesData(BitStream reader)
        {
            FactionIndex = reader.ReadFactionIndex();
            Rank = reader.ReadSByte();
        }

        public FactionChangesData()
        {
        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteFactionIndex(FactionIndex);
            writer.WriteSByte(Rank);
        }

        public override string ToString() => ObjectToString.ToString(this);
    }
}
