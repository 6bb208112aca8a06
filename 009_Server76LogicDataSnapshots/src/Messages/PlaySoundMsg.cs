/*
 * Pairs a sound descriptor with the 32-bit id of the entity the sound comes from. The descriptor
 * goes first in both the reader constructor and GetBytes, so the two stay mirror images of each
 * other.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlaySoundMsg)]
public class PlaySoundMsg : BaseGameNetworkMessage
{
    public SoundDescriptors FormID { get; set; }
    public uint SourceEntityID { get; set; }

    public PlaySoundMsg(BitStream reader) : base(reader)
    {
        FormID = reader.ReadSoundDescriptor();
        SourceEntityID = reader.ReadUInt32();
    }

    public PlaySoundMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteSoundDescriptor(FormID);
        stream.WriteUInt32(SourceEntityID);
        return stream.GetBytes();
    }
}
