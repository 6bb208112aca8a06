/*
 * Carries whether a target actor is in a private dialogue scene. The reading constructor decodes
 * it after the base header, and GetBytes encodes it back in the same order: one bit for the flag,
 * then a 32-bit actor ID.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_SetActorInPrivateSceneDialogueMessage)]
public class DialogueNetworkRM_SetActorInPrivateSceneDialogueMessage : BaseGameNetworkMessage
{
    // m_inPrivateScene
    public bool InPrivateScene { get; set; }

    // m_targetActorID
    public uint TargetActorID { get; set; }

    public DialogueNetworkRM_SetActorInPrivateSceneDialogueMessage(BitStream reader)
        : base(reader)
    {
        InPrivateScene = (bool)reader.ReadBit();
        TargetActorID = reader.ReadUInt32();
    }

    public DialogueNetworkRM_SetActorInPrivateSceneDialogueMessage() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        // The write order must mirror the reading constructor, with the bit before the ID, or the
        // peer misreads both fields.
        writer.WriteBit(InPrivateScene);
        writer.WriteUInt32(TargetActorID);
        return writer.GetBytes();
    }
}
