/*
 * Sends a 32-bit NoteFormID followed by the bStart bit. The id is read and written before the flag
 * on both sides, and swapping that order on one side alone would misread both fields.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_PlayStopHolotapeMessage)]
public class DialogueNetworkRMPlayStopHolotapeMessage : BaseGameNetworkMessage
{
    public uint NoteFormID { get; set; }

    public bool bStart { get; set; }

    public DialogueNetworkRMPlayStopHolotapeMessage(BitStream reader) : base(reader)
    {
        NoteFormID = reader.ReadUInt32();
        bStart = reader.ReadBit();
    }

    public DialogueNetworkRMPlayStopHolotapeMessage()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteUInt32(NoteFormID);
        b.WriteBit(bStart);
        return b.GetBytes();
    }
}
