/*
 * Has no payload. The reading constructor has an empty body, and GetBytes returns an empty array
 * without calling CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ResetPlayerAFKTimerMsg)]
    public class ResetPlayerAFKTimerMsg: BaseGameNetworkMessage
    {
        public ResetPlayerAFKTimerMsg(BitStream reader) : base(reader)
        {
        }

        public ResetPlayerAFKTimerMsg()
        {
        }

        public override byte[] GetBytes() => new byte[0];
    }
}
