/*
 * Placeholder component that reads nothing from the stream and serializes to an empty array,
 * logging a debug message if asked for bytes.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

public class NullComponent : Component
{
    /// <summary>
    /// No body fields are read from the reader.
    /// </summary>
    public NullComponent(ComponentHeader header, BitStream reader) : base(header)
    {
    }

    public NullComponent() : base()
    {
    }

    public NullComponent(ComponentActions action, uint entity, uint resource) : base()
    {
    }

    public override byte[] GetBytes()
    {
        Logging.Write(LogLevel.Debug, "Shouldn't do GetBytes() on a NullComponent....");
        return [];
    }
}
