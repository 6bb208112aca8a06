/*
 * Message with no payload: the reader constructor consumes nothing after the base, and GetBytes
 * returns an empty array without calling CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TerminalNet_ServerFragmentDoneMessage)]
public class TerminalNetServerFragmentDoneMessage : BaseGameNetworkMessage
{
    public TerminalNetServerFragmentDoneMessage(BitStream reader)
        : base(reader)
    {
    }

    public TerminalNetServerFragmentDoneMessage()
    {
    }

    public override byte[] GetBytes()
    {
        return [];
    }
}
