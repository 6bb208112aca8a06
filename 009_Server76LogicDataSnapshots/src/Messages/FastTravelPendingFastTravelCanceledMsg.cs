/*
 * Notifies that a pending fast travel was canceled. It has no payload, and GetBytes returns the
 * bytes of a fresh CreateStream result with nothing written to it.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.FastTravel_PendingFastTravelCanceledMsg)]
public class FastTravelPendingFastTravelCanceledMsg : BaseGameNetworkMessage
{
    // No payload

    public FastTravelPendingFastTravelCanceledMsg(BitStream reader)
        : base(reader) { }

    public FastTravelPendingFastTravelCanceledMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        return writer.GetBytes();
    }
}
