/*
 * Requests that a decoration item be shown in a vending machine slot. The payload is four 32-bit
 * ids and amounts followed by two single-bit flags, and the reader constructor and GetBytes share
 * this exact order.
 */
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerDecorating_RequestDisplayDecorateItemInSlot)]
public class PlayerDecoratingRequestDisplayDecorateItemInSlot : BaseGameNetworkMessage
{
    public uint VendingMachineID { get; set; }
    public uint ItemServerId { get; set; }
    public uint ItemPrice { get; set; }
    public uint ItemQuantity { get; set; }
    public bool PartialOffer { get; set; }
    public bool DecorationRequest { get; set; }

    public PlayerDecoratingRequestDisplayDecorateItemInSlot(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        VendingMachineID = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        ItemPrice = reader.ReadUInt32();
        ItemQuantity = reader.ReadUInt32();
        // The two flags are packed as single bits after the four uints, with PartialOffer first.
        // Swapping them on one side would exchange their meanings on the other.
        PartialOffer = reader.ReadBit();
        DecorationRequest = reader.ReadBit();
    }

    public PlayerDecoratingRequestDisplayDecorateItemInSlot() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(VendingMachineID);
        writer.WriteUInt32(ItemServerId);
        writer.WriteUInt32(ItemPrice);
        writer.WriteUInt32(ItemQuantity);
        writer.WriteBit(PartialOffer);
        writer.WriteBit(DecorationRequest);
        return writer.GetBytes();
    }
}
