/*
 * Signals that the client's transport position is final. It has no payload fields, and GetBytes
 * returns an empty array instead of a stream built with CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_NotifyClientTransportPositionFinalizedMsg)]
public class TransportingNotifyClientTransportPositionFinalizedMsg : BaseGameNetworkMessage
{
    public TransportingNotifyClientTransportPositionFinalizedMsg(BitStream reader) : base(reader) { }

    public TransportingNotifyClientTransportPositionFinalizedMsg() { }

    public override byte[] GetBytes()
    {
        return [];
    }
}
