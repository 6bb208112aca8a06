/*
 * Serializes an item placement. After the base class has handled the reader or created the stream,
 * the layout is five 32-bit ids, a one-byte item count, a float scale, the scrap-to-build item id,
 * and finally a nested location block. Read and write follow this exact order, so a field added on
 * one side must go at the same spot on the other.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.Models;
using Server76.Logic.Data.Snapshots.Structs;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_PlaceItemMessage)]
    public class WorkshopNetworkPlaceItemMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ClientReferenceFormID { get; set; }
        public uint WorkshopItemID { get; set; }
        public uint PlacedItemFormID { get; set; }
        public uint ParentReferenceFormID { get; set; }
        /// <summary>
        /// ItemCount is a single byte on the wire, so counts are limited to the range 0 to 255.
        /// </summary>
        public byte ItemCount { get; set; }
        public float Scale { get; set; }
        public uint ScrapToBuildItemID { get; set; }
        /// <summary>
        /// Starts as an empty instance so GetBytes works on a message built by hand.
        /// </summary>
        public WorkshopObjectLocationData LocationData { get; set; } = new WorkshopObjectLocationData();

        public WorkshopNetworkPlaceItemMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            ClientReferenceFormID = reader.ReadUInt32();
            WorkshopItemID = reader.ReadUInt32();
            PlacedItemFormID = reader.ReadUInt32();
            ParentReferenceFormID = reader.ReadUInt32();
            ItemCount = reader.ReadByte();
            Scale = reader.ReadFloat();
            ScrapToBuildItemID = reader.ReadUInt32();
            LocationData = new WorkshopObjectLocationData(reader);
        }

        public WorkshopNetworkPlaceItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ClientReferenceFormID);
            bitStream.WriteUInt32(WorkshopItemID);
            bitStream.WriteUInt32(PlacedItemFormID);
            bitStream.WriteUInt32(ParentReferenceFormID);
            bitStream.WriteByte(ItemCount);
            bitStream.WriteFloat(Scale);
            bitStream.WriteUInt32(ScrapToBuildItemID);
            LocationData.WriteBytes(bitStream);

            return bitStream.GetBytes();
        }
    }
}
