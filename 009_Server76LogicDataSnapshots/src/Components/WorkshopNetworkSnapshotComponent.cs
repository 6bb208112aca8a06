/*
 * Reads and writes a workshop's network state: two bit-packed state fields, a transition byte, a
 * 16-bit timeout, nine 32-bit values, a wall flag and a camp-center vector. The constructor and
 * GetBytes walk the fields in the same order. Each enum's width comes from
 * Exponents.GetBitSizeForMaxValue, called with matching arguments on both sides.
 */
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.WorkshopNetworkSnapshotComponent)]
public class WorkshopNetworkSnapshotComponent : Component
{
    public WorkshopState WorkshopState { get; set; }
    public WorkshopState WorkshopFlagStatus { get; set; }
    public byte StateTransition { get; set; }
    public ushort StateTimeout { get; set; }
    public uint Budget { get; set; }
    public uint Level { get; set; }
    public uint Health { get; set; }
    public uint Owner { get; set; }
    public uint Claimant { get; set; }
    public uint Contestant { get; set; }
    public uint QPContextId { get; set; }
    public uint QPContextDefenderIdx { get; set; }
    public uint QPContextAttackerIdx { get; set; }
    public bool WallActive { get; set; }
    public Vector3 CampCenterOverride { get; set; }

    public WorkshopNetworkSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // The two state fields share the WorkshopState type but are packed with different maximum
        // values, 12 and 3, so they can occupy different bit widths.
        WorkshopState = reader.ReadEnum<WorkshopState>(Exponents.GetBitSizeForMaxValue(12.0f, 23));
        WorkshopFlagStatus = reader.ReadEnum<WorkshopState>(Exponents.GetBitSizeForMaxValue(3.0f, 23));
        StateTransition = reader.ReadByte();
        StateTimeout = reader.ReadUInt16();
        Budget = reader.ReadUInt32();
        Level = reader.ReadUInt32();
        Health = reader.ReadUInt32();
        Owner = reader.ReadUInt32();
        Claimant = reader.ReadUInt32();
        Contestant = reader.ReadUInt32();
        QPContextId = reader.ReadUInt32();
        QPContextDefenderIdx = reader.ReadUInt32();
        QPContextAttackerIdx = reader.ReadUInt32();
        WallActive = reader.ReadBit();
        CampCenterOverride = reader.ReadVector3();
    }

    /// <summary>
    /// Leaves all fields at their defaults, so GetBytes on a fresh instance writes zeros, false and
    /// a zero vector.
    /// </summary>
    public WorkshopNetworkSnapshotComponent(ComponentActions action, uint entity, uint resource) : base()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream writer = new BitStream();
        // Order and widths here must match the decoding constructor exactly; a change on one side
        // alone misaligns every field after it.
        writer.WriteEnum<WorkshopState>(WorkshopState, Exponents.GetBitSizeForMaxValue(12.0f, 23));
        writer.WriteEnum<WorkshopState>(WorkshopFlagStatus, Exponents.GetBitSizeForMaxValue(3.0f, 23));
        writer.WriteByte(StateTransition);
        writer.WriteUInt16(StateTimeout);
        writer.WriteUInt32(Budget);
        writer.WriteUInt32(Level);
        writer.WriteUInt32(Health);
        writer.WriteUInt32(Owner);
        writer.WriteUInt32(Claimant);
        writer.WriteUInt32(Contestant);
        writer.WriteUInt32(QPContextId);
        writer.WriteUInt32(QPContextDefenderIdx);
        writer.WriteUInt32(QPContextAttackerIdx);
        writer.WriteBit(WallActive);
        writer.WriteVector3(CampCenterOverride);
        return writer.GetBytes();
    }
}
