/*
 * Reports a voice connection's status and reason as two unsigned values. Each is packed in a width
 * from Exponents.GetBitSizeForMaxValue, with maximum 4 for status and 6 for reason.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.VivoxConnectionReportMsg)]
public class VivoxConnectionReportMsg : BaseGameNetworkMessage
{
    public uint VIVOX_CONNECTION_REPORT_STATUS { get; set; }
    public uint VIVOX_CONNECTION_REPORT_REASON { get; set; }

    public VivoxConnectionReportMsg(BitStream reader) : base(reader)
    {
        VIVOX_CONNECTION_REPORT_STATUS = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4, 23));
        VIVOX_CONNECTION_REPORT_REASON = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(6, 23));
    }

    public VivoxConnectionReportMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        // The width calls and order match the reader. Status must be written first, since the
        // reader takes it first with its own width.
        b.WriteUInt(VIVOX_CONNECTION_REPORT_STATUS, Exponents.GetBitSizeForMaxValue(4, 23));
        b.WriteUInt(VIVOX_CONNECTION_REPORT_REASON, Exponents.GetBitSizeForMaxValue(6, 23));

        return b.GetBytes();
    }
}
