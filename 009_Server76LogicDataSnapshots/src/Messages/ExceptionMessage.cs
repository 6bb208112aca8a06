using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

/// <summary>
/// Wraps an Exception in a message that has no type ID attribute and no reading constructor;
/// GetBytes returns an empty array.
/// </summary>
public class ExceptionMessage : BaseGameNetworkMessage
{
    public Exception? Exception { get; set; }

    public ExceptionMessage() { }

    public override byte[] GetBytes()
    {
        return [];
    }
}
