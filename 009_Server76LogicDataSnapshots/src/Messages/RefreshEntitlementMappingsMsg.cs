/*
 * Defines a message with no payload of its own: the reading constructor reads nothing beyond the
 * base part.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RefreshEntitlementMappingsMsg)]
    public class RefreshEntitlementMappingsMsg : BaseGameNetworkMessage {
        public RefreshEntitlementMappingsMsg(BitStream reader) : base(reader) {
        }

        public RefreshEntitlementMappingsMsg() {
        }

        public override byte[] GetBytes() {
            // Returns a zero-length array directly; unlike its siblings, it never calls
            // CreateStream.
            return new byte[0];
        }
    }
}
