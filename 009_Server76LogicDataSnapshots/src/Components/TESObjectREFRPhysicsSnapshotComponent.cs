/*
 * Extends the shared physics snapshot component with authority, per-body Havok info, location,
 * event sequence and sync type. The decoding constructor lets the base constructor read its part
 * of the reader first, then reads these fields. GetBytes writes the same fields in the same order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.TESObjectREFRPhysicsSnapshotComponent)]
public class TESObjectREFRPhysicsSnapshotComponent : PhysicsSnapshotComponent
{
    public bool HavokAuthorityReady { get; set; }
    public uint PhysicsInfoCount { get; set; }
    public List<HavokPhysicsInfo> PhysicsInfo { get; set; }
    public uint LocationID { get; set; }
    public ushort EventSeqNumber { get; set; }
    public ProjectileSyncType SyncType { get; set; }

    public TESObjectREFRPhysicsSnapshotComponent(ComponentHeader header, BitStream reader) : base(header, reader)
    {
        HavokAuthorityReady = reader.ReadBit();
        // A 32-bit count sets how many HavokPhysicsInfo entries are decoded; with 0 the list stays
        // empty and LocationID follows directly.
        PhysicsInfoCount = reader.ReadUInt32();
        PhysicsInfo = [];
        for (int i = 0; i < PhysicsInfoCount; i++)
        {
            PhysicsInfo.Add(new HavokPhysicsInfo(reader));
        }
        LocationID = reader.ReadUInt32();
        EventSeqNumber = reader.ReadUInt16();
        SyncType = (ProjectileSyncType)reader.ReadByte();
    }

    public TESObjectREFRPhysicsSnapshotComponent(ComponentActions action, uint entity, uint resource) : base()
    {
        PhysicsInfo = [];
    }

    public override byte[] GetBytes()
    {
        BitStream writer = new BitStream();
        writer.WriteBit(HavokAuthorityReady);
        // The count is taken from the list itself, so entries added or removed after decoding are
        // reflected.
        writer.WriteUInt32((uint)PhysicsInfo.Count);
        foreach (HavokPhysicsInfo info in PhysicsInfo)
        {
            info.WriteBytes(writer);
        }
        writer.WriteUInt32(LocationID);
        writer.WriteUInt16(EventSeqNumber);
        writer.WriteByte((byte)SyncType);
        return writer.GetBytes();
    }
}
