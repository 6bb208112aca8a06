/*
 * Describes a scripted head-tracking change in dialogue: the tracking actor, the target it tracks,
 * whether it should also face that target, and the previous target. The reading constructor and
 * GetBytes walk the fields in one fixed order: three 32-bit IDs with a single flag bit between the
 * second and the last.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_SetScriptHeadTrackTargetDialogueMessage)]
public class DialogueNetworkRM_SetScriptHeadTrackTargetDialogueMessage : BaseGameNetworkMessage
{
    // m_trackingActorID
    public uint TrackingActorID { get; set; }

    // m_targetTrackID
    public uint TargetTrackID { get; set; }

    // m_faceTarget
    public bool FaceTarget { get; set; }

    // m_previousTargetID
    public uint PreviousTargetID { get; set; }

    public DialogueNetworkRM_SetScriptHeadTrackTargetDialogueMessage(BitStream reader)
        : base(reader)
    {
        TrackingActorID = reader.ReadUInt32();
        TargetTrackID = reader.ReadUInt32();
        // FaceTarget sits between the IDs on the wire, so reordering the reads here or the writes
        // in GetBytes shifts every later field.
        FaceTarget = (bool)reader.ReadBit();
        PreviousTargetID = reader.ReadUInt32();
    }

    public DialogueNetworkRM_SetScriptHeadTrackTargetDialogueMessage() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(TrackingActorID);
        writer.WriteUInt32(TargetTrackID);
        writer.WriteBit(FaceTarget);
        writer.WriteUInt32(PreviousTargetID);
        return writer.GetBytes();
    }
}
