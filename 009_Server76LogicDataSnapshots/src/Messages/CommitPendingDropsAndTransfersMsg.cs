using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages;
using System;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.CommitPendingDropsAndTransfersMsg)]
    public class CommitPendingDropsAndTransfersMsg : BaseGameNetworkMessage
    {

        public CommitPendingDropsAndTransfersMsg(BitStream reader) : base(reader)
        {

        }

        public CommitPendingDropsAndTransfersMsg()
        {

        }

        public override byte[] GetBytes()
        {
            return Array.Empty<byte>();
        }
    }
}
