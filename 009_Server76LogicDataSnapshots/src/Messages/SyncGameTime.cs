/*
 * Carries the single float Hour through matching float read and write calls.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SyncGameTime)]
public class SyncGameTime : BaseGameNetworkMessage
{
    public float Hour { get; set; }

    public SyncGameTime(BitStream reader)
        : base(reader)
    {
        Hour = reader.ReadFloat();
    }

    public SyncGameTime()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteFloat(Hour);
        return message.GetBytes();
    }
}
