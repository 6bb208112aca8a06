/*
 * Defines a message with no payload of its own: the reading constructor consumes nothing beyond
 * what the base constructor reads, and GetBytes returns an empty byte array.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.AbortTransportToInstancedCellMsg)]
    public class AbortTransportToInstancedCellMsg : BaseGameNetworkMessage
    {
        public AbortTransportToInstancedCellMsg(BitStream reader) : base(reader)
        {
        }

        public AbortTransportToInstancedCellMsg() : base()
        {
        }

        public override byte[] GetBytes()
        {
            return [];
        }
    }
}
