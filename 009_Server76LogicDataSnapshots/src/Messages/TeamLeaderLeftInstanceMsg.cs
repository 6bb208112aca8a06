/*
 * Message with no payload: nothing is read after the base constructor, and GetBytes returns an
 * empty array directly.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TeamLeaderLeftInstanceMsg)]
public class TeamLeaderLeftInstanceMsg : BaseGameNetworkMessage
{
    public TeamLeaderLeftInstanceMsg(BitStream reader)
        : base(reader)
    {
    }

    public TeamLeaderLeftInstanceMsg()
    {
    }

    public override byte[] GetBytes()
    {
        return [];
    }
}
