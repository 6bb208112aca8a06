using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ChargenCompleteEventMsg)]
    public class ChargenCompleteEventMsg : BaseGameNetworkMessage
    {
        public ChargenCompleteEventMsg(BitStream reader)
            : base(reader)
        {
            
        }

        public ChargenCompleteEventMsg(byte? messageFlag = null)
        {
            if (messageFlag.HasValue)
            {
                MessageFlag = messageFlag.Value;
            }
            else
            {
                MessageFlag = 0x62;
            }
        }

        public ChargenCompleteEventMsg()
        {
            
        }

        public override byte[] GetBytes()
        {
            return new byte[] { };
        }
    }
}
