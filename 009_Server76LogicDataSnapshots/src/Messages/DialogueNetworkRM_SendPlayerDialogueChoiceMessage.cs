/*
 * Holds the chosen form id as a single 32-bit value with nothing after it. The constructor's one
 * ReadUInt32 and the one WriteUInt32 in GetBytes define the whole payload.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_SendPlayerDialogueChoiceMessage)]
public class DialogueNetworkRM_SendPlayerDialogueChoiceMessage : BaseGameNetworkMessage
{
    public uint ChosenFormID { get; set; }

    public DialogueNetworkRM_SendPlayerDialogueChoiceMessage(BitStream reader) : base(reader)
    {
        ChosenFormID=reader.ReadUInt32();
    }
    public DialogueNetworkRM_SendPlayerDialogueChoiceMessage(){}

    public override byte[] GetBytes()
    {
        BitStream b=CreateStream();
        b.WriteUInt32(ChosenFormID);
        return b.GetBytes();
    }
}
