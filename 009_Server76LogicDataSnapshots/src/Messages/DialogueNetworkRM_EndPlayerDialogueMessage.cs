/*
 * Has no fields of its own. The reading constructor reads nothing after the base constructor, and
 * GetBytes returns only what CreateStream produced.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_EndPlayerDialogueMessage)]
public class DialogueNetworkRM_EndPlayerDialogueMessage : BaseGameNetworkMessage
{
    public DialogueNetworkRM_EndPlayerDialogueMessage(BitStream reader) : base(reader)
    {
    }
    public DialogueNetworkRM_EndPlayerDialogueMessage(){}

    public override byte[] GetBytes()
    {
        return CreateStream().GetBytes();
    }
}
