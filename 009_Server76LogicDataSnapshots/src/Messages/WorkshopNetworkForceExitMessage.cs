/*
 * Has no body of its own. The reader constructor adds nothing beyond the base, and GetBytes
 * returns exactly the bytes CreateStream produced.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ForceExitMessage)]
    public class WorkshopNetworkForceExitMessage : BaseGameNetworkMessage
    {
        public WorkshopNetworkForceExitMessage(BitStream reader) : base(reader) { }

        public WorkshopNetworkForceExitMessage()
        {

        }

        public override byte[] GetBytes()
        {
            return CreateStream().GetBytes();
        }
    }
}
