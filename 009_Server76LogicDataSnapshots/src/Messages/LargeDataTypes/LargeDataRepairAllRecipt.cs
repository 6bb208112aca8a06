/*
 * Carries a WorkshopNetworkReceiptMessage as a large-data payload. Reading delegates parsing to
 * that message, and writing copies the message's GetBytes output into the stream.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataRepairAllRecipt : LargeDataStreamBase
    {
        public WorkshopNetworkReceiptMessage Data { get; set; }

        public LargeDataRepairAllRecipt(BitStream reader)
        {
            this.Data = new WorkshopNetworkReceiptMessage(reader);
        }


        public override void WriteBytes(BitStream bs)
        {
            bs.WriteBytes(this.Data.GetBytes(), true);
        }
    }
}
