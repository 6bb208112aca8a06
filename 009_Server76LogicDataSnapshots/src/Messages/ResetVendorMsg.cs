/*
 * Has no fields. GetBytes returns a zero-length array instead of a stream from CreateStream, so
 * nothing is written for it.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ResetVendorMsg)]
    public class ResetVendorMsg: BaseGameNetworkMessage
    {
        public ResetVendorMsg(BitStream reader) : base(reader)
        {
        }

        public ResetVendorMsg()
        {
        }

        public override byte[] GetBytes() => new byte[0];
    }
}
