/*
 * Message with no payload: the reader constructor reads nothing after the base, and GetBytes
 * returns an empty array without creating a stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TeamLeaderLeftInstanceCancelMsg)]
public class TeamLeaderLeftInstanceCancelMsg : BaseGameNetworkMessage
{
    public TeamLeaderLeftInstanceCancelMsg(BitStream reader)
        : base(reader)
    {
    }

    public TeamLeaderLeftInstanceCancelMsg()
    {
    }

    public override byte[] GetBytes()
    {
        return [];
    }
}
