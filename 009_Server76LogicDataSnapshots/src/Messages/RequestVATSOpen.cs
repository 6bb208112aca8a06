/*
 * Has no payload. GetBytes returns an empty array without calling CreateStream, so nothing at all
 * is written, not even what CreateStream would add.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestVATSOpen)]
    public class RequestVATSOpen: BaseGameNetworkMessage
    {
        public RequestVATSOpen(BitStream reader) : base(reader)
        {
        }

        public RequestVATSOpen()
        {
        }

        public override byte[] GetBytes() => new byte[0];
    }
}
