/*
 * Has no fields. Its bytes are exactly what CreateStream produces, and the reader constructor
 * consumes nothing beyond the base.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ReserveItemMessageCancel)]
    public class WorkshopNetworkReserveItemMessageCancel : BaseGameNetworkMessage
    {
        public WorkshopNetworkReserveItemMessageCancel(BitStream reader) : base(reader) { }
        public WorkshopNetworkReserveItemMessageCancel()
        {

        }
        public override byte[] GetBytes()
        {
            return CreateStream().GetBytes();
        }
    }
}
