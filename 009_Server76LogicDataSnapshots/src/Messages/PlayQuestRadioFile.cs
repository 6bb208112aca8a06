/*
 * Carries four 32-bit values for a quest radio file. The reader constructor lets the base class
 * consume its part of the stream first, then reads DirID, FileID, ExtID and FileStartTime in that
 * order. GetBytes writes them in the same order, so reordering either side alone shifts every
 * later field.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayQuestRadioFile)]
public class PlayQuestRadioFile : BaseGameNetworkMessage
{
    public uint DirID { get; set; }
    public uint FileID { get; set; }
    public uint ExtID { get; set; }
    public uint FileStartTime { get; set; }

    public PlayQuestRadioFile(BitStream reader) : base(reader)
    {
        DirID = reader.ReadUInt32();
        FileID = reader.ReadUInt32();
        ExtID = reader.ReadUInt32();
        FileStartTime = reader.ReadUInt32();
    }

    public PlayQuestRadioFile() : base()
    {

    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteUInt32(DirID);
        stream.WriteUInt32(FileID);
        stream.WriteUInt32(ExtID);
        stream.WriteUInt32(FileStartTime);
        return stream.GetBytes();
    }
}
