/*
 * Serializes a new-wire request. The stream holds a workshop id and a client reference form id,
 * then a WorkshopObjectLocationData block and a WireData block. The constructor hands the same
 * reader to each nested type in that order, and GetBytes lets each append itself in the same
 * order.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages.Models;
using System.Numerics;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_NewWireMessage)]
    public class WorkshopNetworkNewWireMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ClientReferenceFormID { get; set; }
        public uint ParentCellFormID { get; set; }
        public uint WorldSpaceFormID { get; set; }
        public Vector3 Position { get; set; }
        public float ZRotation { get; set; }
        /// <summary>
        /// Both nested blocks start as empty instances, so a message built with the parameterless
        /// constructor can be serialized without null checks.
        /// </summary>
        public WorkshopObjectLocationData LocationData { get; set; } = new WorkshopObjectLocationData();
        public WireData WireConnectionData { get; set; } = new WireData();

        public WorkshopNetworkNewWireMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            ClientReferenceFormID = reader.ReadUInt32();
            LocationData = new WorkshopObjectLocationData(reader);
            WireConnectionData = new WireData(reader);
        }

        public WorkshopNetworkNewWireMessage()
        {

        }

        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ClientReferenceFormID);
            LocationData.WriteBytes(bitStream);
            WireConnectionData.WriteBytes(bitStream);

            return bitStream.GetBytes();
        }
    }
}
