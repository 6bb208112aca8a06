/*
 * Carries a one-shot distant sound as a sound descriptor and a 2D position. It has the same
 * leading layout as the looping variant, without the rate and id fields.
 */
using System.Numerics;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayDistantSoundMsg)]
public class PlayDistantSoundMsg : BaseGameNetworkMessage
{
    public SoundDescriptors FormID { get; set; }
    public Vector2 SoundPosition { get; set; }

    public PlayDistantSoundMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        FormID = reader.ReadSoundDescriptor();
        // The position follows the descriptor, and GetBytes keeps this order.
        SoundPosition = reader.ReadVector2();
    }

    public PlayDistantSoundMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteSoundDescriptor(FormID);
        writer.WriteVector2(SoundPosition);
        return writer.GetBytes();
    }
}
