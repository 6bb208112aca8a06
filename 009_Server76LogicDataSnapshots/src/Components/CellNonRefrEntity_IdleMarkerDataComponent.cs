/*
 * Serializes a component holding one disabled flag per idle marker, as a 16-bit count followed by
 * one bit per flag; the stream constructor reads this layout and GetBytes writes it back.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.CellNonRefrEntity_IdleMarkerDataComponent)]
public class CellNonRefrEntity_IdleMarkerDataComponent : Component
{
    public ushort size { get; set; }
    public List<bool> IdleMarkersDisabled { get; set; }

    public CellNonRefrEntity_IdleMarkerDataComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        size = reader.ReadUInt16();
        IdleMarkersDisabled = new List<bool>(size);
        for (int i = 0; i < size; i++)
        {
            IdleMarkersDisabled.Add(reader.ReadBit());
        }
    }

    /// <summary>
    /// The action, entity and resource arguments are not kept, and size stays zero.
    /// </summary>
    public CellNonRefrEntity_IdleMarkerDataComponent(ComponentActions action, uint entity, uint resource) : base()
    {
        IdleMarkersDisabled = [];
    }

    public override byte[] GetBytes()
    {
        BitStream writer = new BitStream();
        // The count comes from the list's current length rather than the size property, so flags
        // added after reading are included.
        writer.WriteUInt16((ushort)IdleMarkersDisabled.Count);
        foreach (bool marker in IdleMarkersDisabled)
        {
            writer.WriteBit(marker);
        }
        return writer.GetBytes();
    }
}
