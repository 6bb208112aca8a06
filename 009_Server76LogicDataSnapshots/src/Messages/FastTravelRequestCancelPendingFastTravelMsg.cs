/*
 * Requests cancelling a pending fast travel with no payload, so only the base header is read and
 * GetBytes returns an empty array.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.FastTravel_RequestCancelPendingFastTravelMsg)]
public class FastTravelRequestCancelPendingFastTravelMsg : BaseGameNetworkMessage
{
    public FastTravelRequestCancelPendingFastTravelMsg(BitStream reader)
        : base(reader) { }

    public FastTravelRequestCancelPendingFastTravelMsg() { }

    public override byte[] GetBytes()
    {
        return [];
    }
}
