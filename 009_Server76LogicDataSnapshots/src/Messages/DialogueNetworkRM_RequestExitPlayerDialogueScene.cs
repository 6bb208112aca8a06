/*
 * Has an empty payload. The reading constructor reads nothing after the base constructor, and
 * GetBytes returns the CreateStream output unchanged, so nothing beyond what CreateStream writes
 * is sent.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_RequestExitPlayerDialogueScene)]
public class DialogueNetworkRM_RequestExitPlayerDialogueScene : BaseGameNetworkMessage
{
    public DialogueNetworkRM_RequestExitPlayerDialogueScene(BitStream reader) : base(reader)
    {
    }
    public DialogueNetworkRM_RequestExitPlayerDialogueScene(){}

    public override byte[] GetBytes()
    {
        return CreateStream().GetBytes();
    }
}
