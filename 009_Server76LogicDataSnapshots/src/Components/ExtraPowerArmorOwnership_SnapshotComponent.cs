/*
 * Wraps one optional power-armor ownership extra-data record as a presence bit followed, only when
 * set, by the ExtraDataPowerArmorOwnership payload. Decoding and encoding share this order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.ExtraPowerArmorOwnership_SnapshotComponent, 0U)]
public class ExtraPowerArmorOwnership_SnapshotComponent : Component
{
    public bool ExtraExists { get; set; }

    public ExtraDataPowerArmorOwnership Data { get; set; } = new();

    public ExtraPowerArmorOwnership_SnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // The record is read only if this bit is 1; otherwise Data keeps its default instance.
        ExtraExists = (bool)reader.ReadBit();
        if (ExtraExists)
        {
            Data = new ExtraDataPowerArmorOwnership(reader, ExtraData.Extra_Power_Armor_Ownership);
        }
    }

    public ExtraPowerArmorOwnership_SnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        // Data is written only when ExtraExists is true, so the flag alone decides whether the
        // payload is sent.
        bitStream.WriteBit((Bit)ExtraExists);
        if (ExtraExists)
        {
            Data.WriteBytes(bitStream);
        }

        return bitStream.GetBytes();
    }
}
