/*
 * Carries one 16-bit sound ID, which the reader constructor and GetBytes handle as the only field.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.StopDistantLoopingMsg)]
public class StopDistantLoopingMsg : BaseGameNetworkMessage
{
    public ushort uiSoundId { get; set; }

    public StopDistantLoopingMsg()
    {
    }

    public StopDistantLoopingMsg(BitStream reader)
        : base(reader)
    {
        uiSoundId = reader.ReadUInt16();
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteUInt16(uiSoundId);
        return message.GetBytes();
    }
}
