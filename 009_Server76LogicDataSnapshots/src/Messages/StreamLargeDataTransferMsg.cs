/*
 * Reads and writes a follow-on chunk of a large data transfer: a bit-packed transfer type, a
 * 32-bit size, byte alignment, then raw body bytes. Unlike the start message, it carries no total
 * size or batch count and never parses the body.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.StreamLargeDataTransferMsg)]
public class StreamLargeDataTransferMsg : BaseGameNetworkMessage
{
    public LargeDataTransferTypes TransferType { get; set; } =
        LargeDataTransferTypes.YOU_FORGOT_A_DATATRANSFER_TYPE;

    public uint Size { get; set; }

    public byte[] Packet { get; set; }

    public StreamLargeDataTransferMsg(BitStream reader)
        : base(reader)
    {
        TransferType = (LargeDataTransferTypes)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(22, 23));
        Size = reader.ReadUInt32();
        reader.ByteAlign();
        // Takes every remaining byte as the body, so nothing can follow it in the message.
        Packet = reader.ReadToEnd();
    }

    public StreamLargeDataTransferMsg()
    {
        Packet = [];
    }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteUInt((uint)TransferType, Exponents.GetBitSizeForMaxValue(22, 23));
        // Zero means the body length is used: a Size of 0 with a 300-byte Packet writes 300.
        message.WriteUInt32((Size == 0) ? (uint)Packet.Length : Size);
        message.ByteAlign();
        message.WriteBytes(Packet, true);
        return message.GetBytes();
    }
}
