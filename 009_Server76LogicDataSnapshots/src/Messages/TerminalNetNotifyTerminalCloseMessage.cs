/*
 * Notice with no payload. GetBytes returns the bytes of a new CreateStream stream with nothing
 * added, unlike the similar messages that return an empty array directly.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TerminalNet_NotifyTerminalCloseMessage)]
public class TerminalNetNotifyTerminalCloseMessage : BaseGameNetworkMessage
{
    public TerminalNetNotifyTerminalCloseMessage(BitStream reader)
        : base(reader)
    {
    }

    public TerminalNetNotifyTerminalCloseMessage()
    {
    }

    public override byte[] GetBytes()
    {
        return CreateStream().GetBytes();
    }
}
