/*
 * Carries a single 32-bit camp id. The constructor reads it after the base constructor has
 * consumed its share of the reader, and GetBytes appends it to the stream returned by
 * CreateStream.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_CampPlacedSendPowered)]
    public class WorkshopNetworkCampPlacedSendPowered : BaseGameNetworkMessage
    {
        public uint CampID { get; set; }

        public WorkshopNetworkCampPlacedSendPowered(BitStream reader) : base(reader) {
            CampID = reader.ReadUInt32();
        }

        public WorkshopNetworkCampPlacedSendPowered()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(CampID);

            return bitStream.GetBytes();
        }
    }
}
