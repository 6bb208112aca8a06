/*
 * Serializes a 32-bit workshop id and a 32-bit item id. The constructor and GetBytes keep that
 * order, so both must change together if a field is added.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ScrapItemMessage)]
    public class WorkshopNetworkScrapItemMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ItemID { get; set; }

        public WorkshopNetworkScrapItemMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            ItemID = reader.ReadUInt32();
        }

        public WorkshopNetworkScrapItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ItemID);

            return bitStream.GetBytes();
        }
    }
}
