/*
 * Serializes a stop-dialogue request: a 16-bit speaker count, that many 32-bit speaker IDs, then a
 * bit-packed dialogue track type.
 */
using System.Collections.Generic;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.StopDialogueMsg)]
public class StopDialogueMsg : BaseGameNetworkMessage
{
    /// <summary>
    /// Set only when decoding. GetBytes writes SpeakerIDs.Count instead, so changing this value
    /// alone does not affect the output.
    /// </summary>
    public ushort SpeakerIDCount { get; set; }

    public List<uint> SpeakerIDs { get; set; } = [];

    public uint DialogueTrackType { get; set; }

    public StopDialogueMsg(BitStream reader)
        : base(reader)
    {
        SpeakerIDCount = reader.ReadUInt16();
        for (var i = 0; i < SpeakerIDCount; i++)
        {
            SpeakerIDs.Add(reader.ReadUInt32());
        }

        // The width comes from Exponents.GetBitSizeForMaxValue(4, 23), the same call GetBytes
        // uses.
        DialogueTrackType = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4, 23));
    }

    public StopDialogueMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        // The ushort cast keeps only the low 16 bits, so a list of more than 65535 IDs would write
        // a count that does not match the IDs that follow.
        message.WriteUInt16((ushort)SpeakerIDs.Count);
        foreach (var sid in SpeakerIDs)
        {
            message.WriteUInt32(sid);
        }

        message.WriteUInt(DialogueTrackType, Exponents.GetBitSizeForMaxValue(4, 23));
        return message.GetBytes();
    }
}
