/*
 * Signals that the client area has loaded. The message carries no fields of its own, and GetBytes
 * returns an empty array without calling CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_NotifyClientAreaLoadedMsg)]
public class TransportingNotifyClientAreaLoadedMsg : BaseGameNetworkMessage
{
    public TransportingNotifyClientAreaLoadedMsg(BitStream reader) : base(reader) { }

    public TransportingNotifyClientAreaLoadedMsg() { }

    public override byte[] GetBytes()
    {
        return [];
    }
}
