/*
 * Decodes sky and weather state and writes it back in the same order: a region count, climate and
 * weather ids, region flags, an optional dynamic region and the last thunder event. The dynamic
 * region's radius and position appear only when the preceding flag bit is set. Reading and writing
 * therefore both branch on HasDynamicRegionData.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.SkyWeathersSnapshotComponent, 43u)]
public class SkyWeathersSnapshotComponent : Component
{
    public ushort regionCount { get; set; }
    public uint ClimateID { get; set; } // unsigned int : 32
    public uint CurrentWeatherID { get; set; } // unsigned int : 32
    public uint LastWeatherID { get; set; } // unsigned int : 32
    public uint OverrideWeatherID { get; set; } // unsigned int : 32
    public uint regionFlags { get; set; }
    public bool HasDynamicRegionData { get; set; } // bool
    public float DynamicRegionRadius { get; set; } // float
    public float DynamicRegionX { get; set; } // float
    public float DynamicRegionY { get; set; } // float
    public uint LastThunderEventTimestamp { get; set; } // unsigned int : 32
    public uint LastThunderSoundFormID { get; set; } // unsigned int : 32
    public uint LastThunderWeight { get; set; } // unsigned int : 32

    public SkyWeathersSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // The region count is only carried through; no region entries follow it in this layout.
        regionCount = reader.ReadUInt16();
        ClimateID = reader.ReadUInt32();
        CurrentWeatherID = reader.ReadUInt32();
        LastWeatherID = reader.ReadUInt32();
        OverrideWeatherID = reader.ReadUInt32();
        regionFlags = reader.ReadUInt32();
        HasDynamicRegionData = reader.ReadBit();
        // With the flag clear, the three floats are absent from the stream and keep their default
        // of 0 on a freshly read instance.
        if (HasDynamicRegionData)
        {
            DynamicRegionRadius = reader.ReadFloat();
            DynamicRegionX = reader.ReadFloat();
            DynamicRegionY = reader.ReadFloat();
        }
        LastThunderEventTimestamp = reader.ReadUInt32();
        LastThunderSoundFormID = reader.ReadUInt32();
        LastThunderWeight = reader.ReadUInt32();
    }

    /// <summary>
    /// The action constructor sets nothing, so every field starts at its default and the dynamic
    /// region flag starts false.
    /// </summary>
    public SkyWeathersSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        writer.WriteUInt16(regionCount);
        writer.WriteUInt32(ClimateID);
        writer.WriteUInt32(CurrentWeatherID);
        writer.WriteUInt32(LastWeatherID);
        writer.WriteUInt32(OverrideWeatherID);
        writer.WriteUInt32(regionFlags);
        writer.WriteBit(HasDynamicRegionData);
        // With HasDynamicRegionData false, the radius and position are left out of the output even
        // if they hold values, so a later read will not see them.
        if (HasDynamicRegionData)
        {
            writer.WriteFloat(DynamicRegionRadius);
            writer.WriteFloat(DynamicRegionX);
            writer.WriteFloat(DynamicRegionY);
        }
        writer.WriteUInt32(LastThunderEventTimestamp);
        writer.WriteUInt32(LastThunderSoundFormID);
        writer.WriteUInt32(LastThunderWeight);
        return writer.GetBytes();
    }
}
