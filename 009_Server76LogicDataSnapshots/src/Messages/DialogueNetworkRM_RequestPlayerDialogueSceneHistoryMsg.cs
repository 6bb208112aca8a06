/*
 * Holds one 32-bit player id, PlayerToGetHistoryFrom, as its only field. The constructor reads it
 * and GetBytes writes it right after the CreateStream output, so both must change together if
 * fields are added.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_RequestPlayerDialogueSceneHistoryMsg)]
public class DialogueNetworkRM_RequestPlayerDialogueSceneHistoryMsg : BaseGameNetworkMessage
{
    public uint PlayerToGetHistoryFrom { get; set; }

    public DialogueNetworkRM_RequestPlayerDialogueSceneHistoryMsg(BitStream reader) : base(reader)
    {
        PlayerToGetHistoryFrom=reader.ReadUInt32();
    }
    public DialogueNetworkRM_RequestPlayerDialogueSceneHistoryMsg(){}

    public override byte[] GetBytes()
    {
        BitStream b=CreateStream();
        b.WriteUInt32(PlayerToGetHistoryFrom);
        return b.GetBytes();
    }
}
