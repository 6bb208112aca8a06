/*
 * Serializes a wire reconnection. It holds a workshop id and a wire id as 32-bit values, then a
 * WorkshopObjectLocationData block and a WireData block. The constructor hands the shared reader
 * to each nested type, and GetBytes lets each append itself, in the same order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.Models;
using Server76.Logic.Data.Snapshots.Structs;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ReconnectWireMessage)]
    public class WorkshopNetworkReconnectWireMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint WireID { get; set; }
        public WorkshopObjectLocationData LocationData { get; set; } = new WorkshopObjectLocationData();
        /// <summary>
        /// Starts as an empty instance, like LocationData, so GetBytes never dereferences null on a
        /// message built by hand.
        /// </summary>
        public WireData WireConectionData { get; set; } = new WireData();

        public WorkshopNetworkReconnectWireMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            WireID = reader.ReadUInt32();
            LocationData = new WorkshopObjectLocationData(reader);
            WireConectionData = new WireData(reader);
        }

        public WorkshopNetworkReconnectWireMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(WireID);
            LocationData.WriteBytes(bitStream);
            WireConectionData.WriteBytes(bitStream);

            return bitStream.GetBytes();
        }
    }
}
