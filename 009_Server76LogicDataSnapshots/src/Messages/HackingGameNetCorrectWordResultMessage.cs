/*
 * Signals a correct word result in the hacking game with no payload: only the base header is read,
 * and GetBytes returns an empty array.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.HackingGameNet_CorrectWordResultMessage)]
public class HackingGameNetCorrectWordResultMessage : BaseGameNetworkMessage
{
    // size: 0
    public HackingGameNetCorrectWordResultMessage(BitStream reader)
        : base(reader) { }

    public HackingGameNetCorrectWordResultMessage() { }

    public override byte[] GetBytes()
    {
        return [];
    }
}
