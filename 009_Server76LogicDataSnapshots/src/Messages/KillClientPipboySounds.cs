/*
 * A command with no payload: nothing is read past the base, and GetBytes returns a new empty
 * array, so only the message type carries meaning.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.KillClientPipboySounds)]
public class KillClientPipboySounds : BaseGameNetworkMessage
{
    public KillClientPipboySounds(BitStream reader) : base(reader)
    {
    }

    public KillClientPipboySounds()
    {
    }

    public override byte[] GetBytes()
    {
        return new byte[] { };
    }
}
