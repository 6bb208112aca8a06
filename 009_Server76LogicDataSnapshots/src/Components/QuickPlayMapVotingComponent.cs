/*
 * Reads and writes a map vote as exactly two eligible-map entries followed by a 32-bit end time;
 * no count is sent. EligibleMap encodes one entry as a 32-bit entity id plus a keyword index,
 * using matching read and write calls.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayMapVotingComponent, 0U)]
public class QuickPlayMapVotingComponent : Component
{
    /// <summary>
    /// The reader constructor appends to this initialized list, so after parsing it holds exactly
    /// two entries.
    /// </summary>
    public List<EligibleMap> EligibleMaps { get; set; } = [];
    public uint EndTime { get; set; }

    public QuickPlayMapVotingComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // The number of entries is fixed at two on the wire, so this loop always reads two entries
        // whatever the data holds.
        for (var i = 0u; i < 2; i++)
        {
            EligibleMaps.Add(new EligibleMap(reader));
        }

        EndTime = reader.ReadUInt32();
    }

    public QuickPlayMapVotingComponent(ComponentActions action, uint entity, uint resource)
    {
        // Two zeroed entries are put in place so that GetBytes, which indexes 0 and 1, has entries
        // to write.
        EligibleMaps = new List<EligibleMap>
        {
            new() { EntityID = 0, MapKeyword = 0 },
            new() { EntityID = 0, MapKeyword = 0 }
        };
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();
        // Only the first two entries are written and any extras are ignored; a list with fewer
        // than two throws ArgumentOutOfRangeException.
        for (var i = 0; i < 2; i++)
        {
            EligibleMaps[i].WriteBytes(writer);
        }

        writer.WriteUInt32(EndTime);

        return writer.GetBytes();
    }
}

public class EligibleMap : ObjectToStringBase
{
    public uint EntityID { get; set; }
    public uint MapKeyword { get; set; }

    public EligibleMap(BitStream reader)
    {
        EntityID = reader.ReadUInt32();
        // The keyword goes through the keyword-index reader, not a plain 32-bit read, and
        // WriteBytes mirrors this with WriteKeywordIndex.
        MapKeyword = reader.ReadKeywordIndex();
    }

    public EligibleMap()
    {
    }

    public void WriteBytes(BitStream writer)
    {
        writer.WriteUInt32(EntityID);
        writer.WriteKeywordIndex(MapKeyword);
    }
}
