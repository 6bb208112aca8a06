/*
 * Holds match statistics as a flat run of twelve fixed-size fields: nine unsigned 32-bit integers
 * and three floats. The reader constructor and GetBytes share one field order, with no counts and
 * no optional parts.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayBabylonDataComponent, 0U)]
public class QuickPlayBabylonDataComponent : Component
{
    public uint PlayerKills { get; set; }
    public uint PlayerDowns { get; set; }
    public uint NonEliteAIKills { get; set; }
    public uint EliteAIKills { get; set; }
    public uint Viewers { get; set; }
    public uint OverseerRank { get; set; }
    public uint PreMatchLevel { get; set; }
    /// <summary>
    /// serverTimeMS is an unsigned 32-bit count of milliseconds and wraps after about 49.7 days.
    /// </summary>
    public uint serverTimeMS { get; set; }
    public float MaxBleedoutTimeMS { get; set; }
    public float MaxBleedoutHealth { get; set; }
    public uint ReviverId { get; set; }
    public float BleedoutCachedDuration { get; set; }

    /// <summary>
    /// The order here has to match GetBytes exactly; the eight integer counters come first, then
    /// two floats, ReviverId, and a final float.
    /// </summary>
    public QuickPlayBabylonDataComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        PlayerKills = reader.ReadUInt32();
        PlayerDowns = reader.ReadUInt32();
        NonEliteAIKills = reader.ReadUInt32();
        EliteAIKills = reader.ReadUInt32();
        Viewers = reader.ReadUInt32();
        OverseerRank = reader.ReadUInt32();
        PreMatchLevel = reader.ReadUInt32();
        serverTimeMS = reader.ReadUInt32();
        // MaxBleedoutTimeMS is a float even though the surrounding time values are integers; the
        // read and the write both use the float form.
        MaxBleedoutTimeMS = reader.ReadFloat();
        MaxBleedoutHealth = reader.ReadFloat();
        // ReviverId is an integer that sits between the floats, so the floats are not contiguous
        // in the stream.
        ReviverId = reader.ReadUInt32();
        BleedoutCachedDuration = reader.ReadFloat();
    }

    /// <summary>
    /// All fields stay zero, so a fresh component serializes as twelve zero values.
    /// </summary>
    public QuickPlayBabylonDataComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        // The writer comes from CreateStream here, not new BitStream() as in some sibling
        // components.
        var writer = CreateStream();
        writer.WriteUInt32(this.PlayerKills);
        writer.WriteUInt32(this.PlayerDowns);
        writer.WriteUInt32(this.NonEliteAIKills);
        writer.WriteUInt32(this.EliteAIKills);
        writer.WriteUInt32(this.Viewers);
        writer.WriteUInt32(this.OverseerRank);
        writer.WriteUInt32(this.PreMatchLevel);
        writer.WriteUInt32(this.serverTimeMS);
        writer.WriteFloat(this.MaxBleedoutTimeMS);
        writer.WriteFloat(this.MaxBleedoutHealth);
        writer.WriteUInt32(this.ReviverId);
        // The last field written is the cached bleedout duration, closing the fixed-length block.
        writer.WriteFloat(this.BleedoutCachedDuration);
        return writer.GetBytes();
    }
}
