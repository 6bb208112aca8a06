/*
 * Extends the shared physics snapshot with projectile state. The base constructor parses its own
 * fields from the reader first, and this constructor continues in five sections: an authority bit,
 * a counted list of Havok physics entries, ids and flags, two impact vectors, and a sync-type
 * byte. GetBytes emits the same five sections in the same order, so the two must stay in step.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.ProjectilePhysicsSnapshotComponent, 0U)]
public class ProjectilePhysicsSnapshotComponent : PhysicsSnapshotComponent
{
    public bool        HavokAuthorityReady       { get; set; }
    /// <summary>
    /// Set only when reading; GetBytes writes PhysicsInfo.Count instead, so this value is not kept
    /// in sync with later list edits.
    /// </summary>
    public short       PhysicsInfoSize           { get; set; }
    public List<HavokPhysicsInfo> PhysicsInfo              { get; set; }
    public uint        LocationID                { get; set; }
    public ushort      EventSeqNumber            { get; set; }
    public bool        TriggeredExplosionTimer   { get; set; }
    public bool        DisarmedProjectile        { get; set; }
    public bool        HasFinalImpactResults     { get; set; }
    public Vector3     ImpactLocation            { get; set; }
    public Vector3     ImpactRotationEuler       { get; set; }
    public ProjectileSyncType     SyncType                  { get; set; }

    /// <summary>
    /// Because base(header, reader) runs first, the base class's fields are consumed before the
    /// authority bit read here.
    /// </summary>
    public ProjectilePhysicsSnapshotComponent(ComponentHeader header, BitStream reader) : base(header, reader)
    {
        // 1) havok-authority gate
        HavokAuthorityReady       = (bool)reader.ReadBit();

        // 2) physics-info
        PhysicsInfoSize = reader.ReadInt16(16);
        PhysicsInfo = new List<HavokPhysicsInfo>();
        // A zero or negative size reads no entries and leaves the list empty.
        for (int i = 0; i < PhysicsInfoSize; i++)
        {
            // Each HavokPhysicsInfo parses its own fields, advancing the shared reader.
            PhysicsInfo.Add(new HavokPhysicsInfo(reader));
        }
        // 3) scalars
        LocationID                = reader.ReadUInt32();
        EventSeqNumber            = reader.ReadUInt16();
        // The three flags are single bits packed right after the 16-bit sequence number, in this
        // fixed order.
        TriggeredExplosionTimer   = (bool)reader.ReadBit();
        DisarmedProjectile        = (bool)reader.ReadBit();
        HasFinalImpactResults     = (bool)reader.ReadBit();

        // 4) impact info
        ImpactLocation            = reader.ReadVector3();
        // Both vectors are read with the same call, so the location and the rotation share one
        // encoding.
        ImpactRotationEuler       = reader.ReadVector3();

        // 5) sync‐mode enum
        SyncType                  = (ProjectileSyncType)reader.ReadByte();
    }

    public ProjectilePhysicsSnapshotComponent(ComponentActions action, uint entity, uint resource) : base()
    {
        // The list starts empty and the other fields keep their defaults, so GetBytes emits a zero
        // count and zeroed impact data.
        PhysicsInfo = new List<HavokPhysicsInfo>();
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();

        // 1) havok-authority gate
        writer.WriteBit((Bit)HavokAuthorityReady);

        // 2) physics-info
        writer.WriteInt16((short)PhysicsInfo.Count);
        foreach(var x in PhysicsInfo)
            x.WriteBytes(writer);
        
        // 3) scalars
        writer.WriteUInt32(       LocationID);
        writer.WriteUInt16(       EventSeqNumber);
        writer.WriteBit((Bit)      TriggeredExplosionTimer);
        writer.WriteBit((Bit)      DisarmedProjectile);
        writer.WriteBit((Bit)      HasFinalImpactResults);

        // 4) impact info
        writer.WriteVector3(      ImpactLocation);
        writer.WriteVector3(      ImpactRotationEuler);

        // 5) sync‐mode enum
        writer.WriteByte((byte)    SyncType);

        return writer.GetBytes();
    }
}
