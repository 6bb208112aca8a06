/*
 * Carries a sound id and an elapsed time as two 32-bit values. GetBytes writes them in the order
 * the reader constructor reads them, after the base class has handled its share of the stream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayQuestRadioSound)]
public class PlayQuestRadioSound : BaseGameNetworkMessage
{
    public uint SoundID { get; set; }
    public uint ElapsedTime { get; set; }

    public PlayQuestRadioSound(BitStream reader) : base(reader)
    {
        SoundID = reader.ReadUInt32();
        ElapsedTime = reader.ReadUInt32();
    }

    public PlayQuestRadioSound() : base()
    {

    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteUInt32(SoundID);
        stream.WriteUInt32(ElapsedTime);
        return stream.GetBytes();
    }
}
