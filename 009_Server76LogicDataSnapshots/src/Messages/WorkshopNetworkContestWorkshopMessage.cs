/*
 * Carries one 32-bit workshop id. The base constructor runs on the reader first, so WorkshopID is
 * read from wherever the base leaves the stream. GetBytes mirrors this by writing it after
 * CreateStream.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ContestWorkshopMessage)]
    public class WorkshopNetworkContestWorkshopMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }

        public WorkshopNetworkContestWorkshopMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
        }

        public WorkshopNetworkContestWorkshopMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);

            return bitStream.GetBytes();
        }
    }
}
