/*
 * Wraps a PerkCardNetworkData payload. Reading and writing are handed to that type's reader
 * constructor and its WriteBytes.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Models;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PerkCardChangesMsg)]
public class PerkCardChangesMsg : BaseGameNetworkMessage
{
    /// <summary>
    /// Initialized so that a message built with the parameterless constructor still has data to
    /// write. The reader constructor replaces it.
    /// </summary>
    public PerkCardNetworkData PerkCardNetworkData { get; set; } = new();

    public PerkCardChangesMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        PerkCardNetworkData = new PerkCardNetworkData(reader);
    }

    public PerkCardChangesMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        PerkCardNetworkData.WriteBytes(writer);
        return writer.GetBytes();
    }
}
