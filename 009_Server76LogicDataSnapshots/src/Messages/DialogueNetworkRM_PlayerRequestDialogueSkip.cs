/*
 * Holds one 32-bit actor id, ActorIDToRequestSkipFor. The payload after the CreateStream output is
 * that value alone, read by the constructor and written by GetBytes at the same position.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_PlayerRequestDialogueSkip)]
public class DialogueNetworkRM_PlayerRequestDialogueSkip : BaseGameNetworkMessage
{
    public uint ActorIDToRequestSkipFor { get; set; }

    public DialogueNetworkRM_PlayerRequestDialogueSkip(BitStream reader) : base(reader)
    {
        ActorIDToRequestSkipFor=reader.ReadUInt32();
    }
    public DialogueNetworkRM_PlayerRequestDialogueSkip(){}

    public override byte[] GetBytes()
    {
        BitStream b=CreateStream();
        b.WriteUInt32(ActorIDToRequestSkipFor);
        return b.GetBytes();
    }
}
