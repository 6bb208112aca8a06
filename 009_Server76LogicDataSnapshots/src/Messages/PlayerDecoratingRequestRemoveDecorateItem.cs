/*
 * Requests that a decorated item be removed from a vendor. The item is given by vendor id, item
 * server id and quantity, each a full 32-bit unsigned value.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerDecorating_RequestRemoveDecorateItem)]
public class PlayerDecoratingRequestRemoveDecorateItem : BaseGameNetworkMessage
{
    public uint VendorId { get; set; }
    public uint ItemServerId { get; set; }
    public uint ItemQuantity { get; set; }

    public PlayerDecoratingRequestRemoveDecorateItem(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        // The field order here is the wire order, and GetBytes writes the same three fields in the
        // same sequence.
        VendorId = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        ItemQuantity = reader.ReadUInt32();
    }

    public PlayerDecoratingRequestRemoveDecorateItem() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(VendorId);
        writer.WriteUInt32(ItemServerId);
        writer.WriteUInt32(ItemQuantity);
        return writer.GetBytes();
    }
}
