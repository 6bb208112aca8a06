/*
 * Warns a player before an idle disconnect. It carries no fields, so GetBytes returns only the
 * bytes of a fresh CreateStream stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.WarnPlayerBeforeAFKDisconnectMsg)]
public class WarnPlayerBeforeAFKDisconnectMsg : BaseGameNetworkMessage
{
    public WarnPlayerBeforeAFKDisconnectMsg(BitStream reader) : base(reader) { }

    public WarnPlayerBeforeAFKDisconnectMsg() { }

    public override byte[] GetBytes()
    {
        return CreateStream().GetBytes();
    }
}
