/*
 * Defines a message with no fields: the reading constructor consumes nothing beyond the base part.
 */
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestBackCreditChallengesMsg)]
    public class RequestBackCreditChallengesMsg : BaseGameNetworkMessage {
        public RequestBackCreditChallengesMsg(BitStream reader) : base(reader) {
        }

        public RequestBackCreditChallengesMsg() {
        }

        public override byte[] GetBytes() {
            // Unlike returning a bare empty array, the result comes from CreateStream, so whatever
            // that stream starts with is still returned.
            BitStream w = CreateStream();
            return w.GetBytes();
        }
    }
}
