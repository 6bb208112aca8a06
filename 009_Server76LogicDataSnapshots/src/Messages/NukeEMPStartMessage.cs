/*
 * Marks the start of a nuke EMP with no payload. The reader constructor reads nothing, and
 * GetBytes writes nothing after CreateStream.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.NukeEMPStartMessage)]
public class NukeEMPStartMessage : BaseGameNetworkMessage
{
    public NukeEMPStartMessage(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
    }
  
    public NukeEMPStartMessage() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        return writer.GetBytes();
    }
}
