/*
 * Wraps a WorkshopNetworkReceiptMessage. Reading lets the message parse itself from the stream,
 * and writing emits the message's GetBytes output.
 */
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public class LargeDataWorkshopNetworkReceiptMessage : LargeDataStreamBase
{
    public WorkshopNetworkReceiptMessage Data { get; set; }

    public LargeDataWorkshopNetworkReceiptMessage(BitStream reader)
    {
        Data = new(reader);
    }

    public override void WriteBytes(BitStream bs)
    {
        bs.WriteBytes(Data.GetBytes(), true);
    }
}
