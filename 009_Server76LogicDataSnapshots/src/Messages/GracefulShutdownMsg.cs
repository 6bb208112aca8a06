/*
 * Announces a graceful shutdown with a 32-bit countdown in seconds and a shutdown reason code. The
 * reason is packed into the bit width from Exponents.GetBitSizeForMaxValue(20.0f, 23), and the
 * reading constructor and GetBytes make that same call so the widths match.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.GracefulShutdownMsg)]
public class GracefulShutdownMsg : BaseGameNetworkMessage
{
    // m_countdownSecs
    public uint CountdownSecs { get; set; }

    // m_shutdownReason: UInt<20, 23, ...>
    public uint ShutdownReason { get; set; }

    public GracefulShutdownMsg(BitStream reader)
        : base(reader)
    {
        CountdownSecs = reader.ReadUInt32();
        ShutdownReason = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(20.0f, 23));
    }

    public GracefulShutdownMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(CountdownSecs);
        writer.WriteUInt(ShutdownReason, Exponents.GetBitSizeForMaxValue(20.0f, 23));
        return writer.GetBytes();
    }
}
