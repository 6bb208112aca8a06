using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using System;
using Server76.Logic.Common.BitStream; 

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.PlayerConnectMsg)]
    public class ConnectClientMsg : BaseGameNetworkMessage
    {
        public ConnectClientMsg(BitStream reader) : base(reader)
        {

        }

        public ConnectClientMsg()
        {
            MessageType = MessageType.PlayerConnectMsg;
        }

        public override byte[] GetBytes()
        {
            return Array.Empty<byte>();
        }
    }
}
