using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.CloseMaintenanceTimerMsg)]
    public class CloseMaintenanceTimerMsg : BaseGameNetworkMessage
    {

        public CloseMaintenanceTimerMsg(BitStream reader) : base(reader)
        {

        }

        public CloseMaintenanceTimerMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            return writer.GetBytes();
        }
    }
}
