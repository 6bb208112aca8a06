/*
 * Asks for the count of fully enabled actors on the server; it has no payload, so only the base
 * header is read and GetBytes returns an empty array.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.GetFullyEnabledActorCountOnServerMsg)]
public class GetFullyEnabledActorCountOnServerMsg : BaseGameNetworkMessage
{
    public GetFullyEnabledActorCountOnServerMsg(BitStream reader)
        : base(reader) { }

    public GetFullyEnabledActorCountOnServerMsg() { }

    public override byte[] GetBytes()
    {
        return [];
    }
}
