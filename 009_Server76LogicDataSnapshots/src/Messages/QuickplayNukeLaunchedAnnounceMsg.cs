/*
 * Announces a nuke launch with the 32-bit id of the entity involved and a sound descriptor. The id
 * is read and written first, then the descriptor, so GetBytes produces the layout the reader
 * constructor expects.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.QuickplayNukeLaunchedAnnounceMsg)]
public class QuickplayNukeLaunchedAnnounceMsg : BaseGameNetworkMessage
{
    public uint EntityID { get; set; }
    public SoundDescriptors SoundDescriptor { get; set; }

    public QuickplayNukeLaunchedAnnounceMsg(BitStream reader) : base(reader)
    {
        EntityID = reader.ReadUInt32();
        SoundDescriptor = reader.ReadSoundDescriptor();
    }

    public QuickplayNukeLaunchedAnnounceMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteUInt32(EntityID);
        stream.WriteSoundDescriptor(SoundDescriptor);
        return stream.GetBytes();
    }
}
