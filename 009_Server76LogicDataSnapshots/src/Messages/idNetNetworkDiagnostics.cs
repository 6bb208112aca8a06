/*
 * Reports network diagnostics as four 32-bit values followed by exactly five 64-bit decompression
 * error codes. The array is sent after the scalars even though it is declared first. Both sides
 * loop a fixed five times, and no count for it goes on the wire.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.idNetNetworkDiagnostics)]
public class idNetNetworkDiagnostics : BaseGameNetworkMessage
{
    /// <summary>
    /// GetBytes reads elements 0 to 4. An array set with fewer than five entries makes it throw
    /// IndexOutOfRangeException, and entries after the fifth are never sent.
    /// </summary>
    public ulong[] DecompressionErrorCodes { get; set; } = new ulong[5];
    public uint TargetBandwidth { get; set; }
    public uint CompressionErrorCodes { get; set; }
    public uint TargetInboundRMICount { get; set; }
    public uint TargetOutboundRMICount { get; set; }

    public idNetNetworkDiagnostics(BitStream reader) : base(reader)
    {
        TargetBandwidth = reader.ReadUInt32();
        CompressionErrorCodes = reader.ReadUInt32();
        TargetInboundRMICount = reader.ReadUInt32();
        TargetOutboundRMICount = reader.ReadUInt32();

        for (int i = 0; i < 5; i++)
            DecompressionErrorCodes[i] = reader.ReadUInt64(false);
    }

    public idNetNetworkDiagnostics() { }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(TargetBandwidth);
        writer.WriteUInt32(CompressionErrorCodes);
        writer.WriteUInt32(TargetInboundRMICount);
        writer.WriteUInt32(TargetOutboundRMICount);

        for (int i = 0; i < 5; i++)
            writer.WriteUInt64(DecompressionErrorCodes[i]);

        return writer.GetBytes();
    }
}
