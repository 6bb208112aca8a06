/*
 * Carries one 32-bit alchemy item id, which the reader constructor and GetBytes handle as a full
 * unsigned value.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.NotifyPlayerAddictionMsg)]
public class NotifyPlayerAddictionMsg : BaseGameNetworkMessage
{
    public uint AlchemyItemId { get; set; }

    public NotifyPlayerAddictionMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        AlchemyItemId = reader.ReadUInt32();
    }

    public NotifyPlayerAddictionMsg() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(AlchemyItemId);
        return writer.GetBytes();
    }
}
