/*
 * Request with no payload: nothing is read after the base constructor, and GetBytes returns an
 * empty array without building a stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TerminalNet_RequestTakePreloadedHolotapeMessage)]
public class TerminalNetRequestTakePreloadedHolotapeMessage : BaseGameNetworkMessage
{
    public TerminalNetRequestTakePreloadedHolotapeMessage(BitStream reader)
        : base(reader)
    {
    }

    public TerminalNetRequestTakePreloadedHolotapeMessage()
    {
    }

    public override byte[] GetBytes()
    {
        return [];
    }
}
