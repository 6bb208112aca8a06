/*
 * Carries a distant looping sound: a sound descriptor, a 2D position, a shots-per-second rate and
 * a sound id. The reader constructor and GetBytes handle these in that order.
 */
using System.Numerics;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayDistantLoopingSoundMsg)]
public class PlayDistantLoopingSoundMsg : BaseGameNetworkMessage
{
    public SoundDescriptors FormID { get; set; }
    public Vector2 SoundPosition { get; set; }
    /// <summary>
    /// The rate and the id are each 16-bit unsigned, so each ranges from 0 to 65535.
    /// </summary>
    public ushort uiShotsPerSecond { get; set; }
    public ushort uiSoundId { get; set; }

    public PlayDistantLoopingSoundMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        // The descriptor goes through a BitStream helper specific to SoundDescriptors, and
        // GetBytes uses the paired writer helper.
        FormID = reader.ReadSoundDescriptor();
        SoundPosition = reader.ReadVector2();
        uiShotsPerSecond = reader.ReadUInt16();
        uiSoundId = reader.ReadUInt16();
    }

    public PlayDistantLoopingSoundMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteSoundDescriptor(FormID);
        writer.WriteVector2(SoundPosition);
        writer.WriteUInt16(uiShotsPerSecond);
        writer.WriteUInt16(uiSoundId);
        return writer.GetBytes();
    }
}
