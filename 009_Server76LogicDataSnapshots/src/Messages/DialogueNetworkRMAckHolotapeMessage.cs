/*
 * Holds HolotapeTaken as a single bit, so the whole payload after the CreateStream output is one
 * bit. The ReadBit in the reading constructor and the WriteBit in GetBytes must stay paired.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_AckHolotapeMessage)]
public class DialogueNetworkRMAckHolotapeMessage : BaseGameNetworkMessage
{
    public bool HolotapeTaken { get; set; }

    public DialogueNetworkRMAckHolotapeMessage(BitStream reader) : base(reader)
    {
        HolotapeTaken = reader.ReadBit();
    }

    public DialogueNetworkRMAckHolotapeMessage()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream b=CreateStream();
        b.WriteBit(HolotapeTaken);
        return b.GetBytes();
    }
}
