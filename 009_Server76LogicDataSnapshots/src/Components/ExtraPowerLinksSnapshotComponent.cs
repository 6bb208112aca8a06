/*
 * Decodes and encodes a list of power-link extra-data records behind a presence bit. When the bit
 * is set, a 16-bit count follows, then that many ExtraDataPowerLinks payloads read in order from
 * the same BitStream.
 */
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.ExtraPowerLinksSnapshotComponent, 0U)]
public class ExtraPowerLinksSnapshotComponent : Component
{
    public bool ExtraExists { get; set; }

    /// <summary>
    /// Holds the count read from the stream; GetBytes ignores it and writes WiredLinks.Count
    /// instead.
    /// </summary>
    public ushort size { get; set; }

    public List<ExtraDataPowerLinks> WiredLinks { get; set; } = [];

    public ExtraPowerLinksSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        ExtraExists = (bool)reader.ReadBit();
        if (ExtraExists)
        {
            size = reader.ReadUInt16();
            WiredLinks = [];
            for (var i = 0; i < size; i++)
            {
                WiredLinks.Add(new ExtraDataPowerLinks(reader, ExtraData.Extra_Power_Links));
            }
        }
    }

    public ExtraPowerLinksSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        bitStream.WriteBit((Bit)ExtraExists);
        if (ExtraExists)
        {
            // The count is cast to ushort, so the list must hold at most 65535 entries. Example:
            // three links write 3, then three payloads in list order.
            bitStream.WriteUInt16((ushort)WiredLinks.Count);
            for (var i = 0; i < WiredLinks.Count; i++)
            {
                WiredLinks[i].WriteBytes(bitStream);
            }
        }

        return bitStream.GetBytes();
    }
}
