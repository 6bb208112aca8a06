/*
 * Decodes a storm zone's constriction and writes it back in the same order. The layout is a start
 * circle given as a position and radius, a target circle in the same form, start and end times,
 * and two flags. Each Vector3 travels as three floats in X, Y, Z order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.StormZoneComponent)]
public class StormZoneComponent : Component
{
    public Vector3 Constriction_FromPosition { get; set; }
    public float Constriction_FromRadius { get; set; }
    public Vector3 Constriction_ToPosition { get; set; }
    public float Constriction_ToRadius { get; set; }
    public uint Constriction_StartTime { get; set; }
    public uint Constriction_EndTime { get; set; }
    public bool Enabled { get; set; }
    public bool ForceUpdateConstriction { get; set; }

    public StormZoneComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // C# evaluates the three ReadFloat arguments left to right, which ties them to X, Y and Z
        // in that order.
        Constriction_FromPosition = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        Constriction_FromRadius = reader.ReadFloat();
        Constriction_ToPosition = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        Constriction_ToRadius = reader.ReadFloat();
        Constriction_StartTime = reader.ReadUInt32();
        Constriction_EndTime = reader.ReadUInt32();
        // The two flags are single bits at the end. The payload is ten 32-bit words plus 2 bits,
        // 322 bits in all.
        Enabled = reader.ReadBit();
        ForceUpdateConstriction = reader.ReadBit();
    }

    public StormZoneComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        writer.WriteFloat(Constriction_FromPosition.X);
        writer.WriteFloat(Constriction_FromPosition.Y);
        writer.WriteFloat(Constriction_FromPosition.Z);
        writer.WriteFloat(Constriction_FromRadius);
        writer.WriteFloat(Constriction_ToPosition.X);
        writer.WriteFloat(Constriction_ToPosition.Y);
        writer.WriteFloat(Constriction_ToPosition.Z);
        writer.WriteFloat(Constriction_ToRadius);
        writer.WriteUInt32(Constriction_StartTime);
        writer.WriteUInt32(Constriction_EndTime);
        writer.WriteBit(Enabled);
        writer.WriteBit(ForceUpdateConstriction);
        return writer.GetBytes();
    }
}
