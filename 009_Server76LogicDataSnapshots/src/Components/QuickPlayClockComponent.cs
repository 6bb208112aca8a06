/*
 * Holds a match clock: elapsed milliseconds, a float time scale, a pause bit and server time. Both
 * constructors rewrite the header's third value to 0x80000052 while keeping its action, entity and
 * resource ids.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayClockComponent, 0U)]
public class QuickPlayClockComponent : Component
{
    public uint elapsedTimeMS { get; set; }
    public float TimeScale { get; set; }
    public bool Paused { get; set; }
    public uint serverTimeMS { get; set; }

    public QuickPlayClockComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // The header passed in is altered here, so its third value on this component is always the
        // constant, whatever was parsed.
        Header.SetValues(Header.Action, Header.EntityId, 0x80000052, Header.ResourceId, this);
        elapsedTimeMS = reader.ReadUInt32();
        TimeScale = reader.ReadFloat();
        // The pause flag is one bit, so serverTimeMS starts off the byte boundary.
        Paused = (bool)reader.ReadBit();
        serverTimeMS = reader.ReadUInt32();
    }

    public QuickPlayClockComponent(ComponentActions action, uint entity, uint resource)
    {
        // Uses the same constant as the reader constructor, so both construction paths produce an
        // identical header apart from the ids.
        Header.SetValues(action, entity, 0x80000052, resource, this);
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();
        writer.WriteUInt32(elapsedTimeMS);
        writer.WriteFloat(TimeScale);
        writer.WriteBit((Bit)Paused);
        writer.WriteUInt32(serverTimeMS);
        return writer.GetBytes();
    }

    /// <summary>
    /// The text form is built by the shared ObjectToString helper from this object's properties.
    /// </summary>
    public override string ToString()
    {
        return Common.ObjectToString.ToString(this);
    }
}
