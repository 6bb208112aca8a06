/*
 * Carries an angle vector, a position vector named Transform and a location ID, decoded by the
 * constructor and re-encoded by GetBytes in that same order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.TESObjectREFRTransformSnapshotComponent)]
public class TESObjectREFRTransformSnapshotComponent : Component
{
    public Vector3 Angle { get; set; }
    public Vector3 Transform { get; set; }
    public uint LocationId { get; set; }

    public TESObjectREFRTransformSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // Angle comes before Transform on the wire; swapping them on one side only would exchange
        // the two vectors on a round trip.
        Angle = reader.ReadVector3();
        Transform = reader.ReadVector3();
        LocationId = reader.ReadUInt32();
    }

    public TESObjectREFRTransformSnapshotComponent(ComponentActions action, uint entity, uint resource) : base()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream writer = new BitStream();
        writer.WriteVector3(Angle);
        writer.WriteVector3(Transform);
        writer.WriteUInt32(LocationId);
        return writer.GetBytes();
    }
}
