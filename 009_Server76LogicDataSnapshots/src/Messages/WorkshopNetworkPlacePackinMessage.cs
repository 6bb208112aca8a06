/*
 * Serializes a packin placement. The scale travels first as one byte in steps of 0.04. It is
 * followed by four 32-bit ids and then a WorkshopPackinObjectLocationData block, in that order on
 * both read and write.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.Models;
using Server76.Logic.Data.Snapshots.Structs;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_PlacePackinMessage)]
    public class WorkshopNetworkPlacePackinMessage : BaseGameNetworkMessage
    {
        public float Scale;
        public uint WorkshopID { get; set; }
        public uint ClientReferenceFormID { get; set; }
        public uint PlacedPackinFormID { get; set; }
        public uint ParentReferenceFormID { get; set; }
        public WorkshopPackinObjectLocationData LocationData { get; set; } = new WorkshopPackinObjectLocationData();

        public WorkshopNetworkPlacePackinMessage(BitStream reader) : base(reader) {
            // The byte is multiplied by 0.04f, so the reachable scales run from 0 to 10.2 (255 *
            // 0.04). For example, a stored byte of 25 decodes to about 1.0.
            Scale = reader.ReadByte() * 0.04f;
            WorkshopID = reader.ReadUInt32();
            ClientReferenceFormID = reader.ReadUInt32();
            PlacedPackinFormID = reader.ReadUInt32();
            ParentReferenceFormID = reader.ReadUInt32();
            LocationData = new WorkshopPackinObjectLocationData(reader);
        }

        public WorkshopNetworkPlacePackinMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            // Dividing by 0.04f and casting to byte truncates toward zero. For example, a scale of
            // 0.05 becomes 1.25, is sent as 1, and comes back as 0.04.
            bitStream.WriteByte((byte)(Scale / 0.04f)) ;
            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ClientReferenceFormID);
            bitStream.WriteUInt32(PlacedPackinFormID);
            bitStream.WriteUInt32(ParentReferenceFormID);
            LocationData.WriteBytes(bitStream);

            return bitStream.GetBytes();
        }
    }
}
