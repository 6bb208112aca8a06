/*
 * Carries a list of spawn-picker locations behind a one-byte count. Each SpawnPickerLocation is a
 * 32-bit data id plus a two-component point, written and read by paired methods.
 */
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlaySpawnPickerComponent, 90)]
public class QuickPlaySpawnPickerComponent : Component
{
    /// <summary>
    /// Filled only when reading; GetBytes writes the list length instead, so this can differ from
    /// the list after edits.
    /// </summary>
    public byte SpawnPickerLocationCount { get; set; }
    public List<SpawnPickerLocation> SpawnPickerLocations { get; set; } = [];

    public QuickPlaySpawnPickerComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        SpawnPickerLocationCount = reader.ReadByte();

        // A zero count leaves the list empty and reads nothing more.
        for (var i = 0; i < SpawnPickerLocationCount; i++)
        {
            SpawnPickerLocations.Add(new SpawnPickerLocation(reader));
        }
    }

    /// <summary>
    /// The list stays empty from its initializer, so GetBytes writes a zero count.
    /// </summary>
    public QuickPlaySpawnPickerComponent(ComponentActions action, uint entityId, uint resourceId)
    {
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();
        // The byte cast limits the list to 255 locations before the count no longer matches the
        // entries written.
        writer.WriteByte((byte)SpawnPickerLocations.Count);
        foreach(var x in SpawnPickerLocations)
            x.WriteBytes(writer);
        return writer.GetBytes();
    }
}

public class SpawnPickerLocation : ObjectToStringBase
{
    public uint DataId { get; set; }
    public Vector2 Point { get; set; }

    public SpawnPickerLocation(BitStream reader)
    {
        DataId = reader.ReadUInt32();
        // The point is read as a Vector2 and written back with WriteVector2, so the two paths
        // match.
        Point = reader.ReadVector2();
    }

    public SpawnPickerLocation()
    {
    }

    public void WriteBytes(BitStream writer)
    {
        writer.WriteUInt32(DataId);
        writer.WriteVector2(Point);
    }
}
