/*
 * Signals a reset of guesses and has no payload. The reading constructor reads nothing past the
 * base, and GetBytes returns a new empty array without creating a stream.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.HackingGameNet_ResetGuessesResultMessage)]
public class HackingGameNetResetGuessesResultMessage : BaseGameNetworkMessage
{
    public HackingGameNetResetGuessesResultMessage(BitStream reader) : base(reader)
    {
    }

    public HackingGameNetResetGuessesResultMessage()
    {
    }

    public override byte[] GetBytes()
    {
        return new byte[] { };
    }
}
