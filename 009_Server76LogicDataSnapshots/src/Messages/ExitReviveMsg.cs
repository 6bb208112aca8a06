/*
 * Signals leaving revive with no payload: only the base header is read, and GetBytes returns an
 * empty array.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ExitReviveMsg)]
public class ExitReviveMsg : BaseGameNetworkMessage
{
    public ExitReviveMsg(BitStream reader)
        : base(reader) { }

    public ExitReviveMsg() { }

    public override byte[] GetBytes()
    {
        return [];
    }
}
