/*
 * Reads and writes a workshop receipt message. After the base fields come an item form ID, request
 * type, operation, signed error code and status bit; only for operations 110 and 111 do a build
 * count and a counted list of component records follow. The nested component type reads and writes
 * its four fields straight on the shared stream, so each record lands wherever the parent's loop
 * has reached. Field order in the reading constructor and in GetBytes must match exactly.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using System;
using System.Collections.Generic;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ReceiptMessage)]
    public class WorkshopNetworkReceiptMessage : BaseGameNetworkMessage
    {
        public uint ItemFormID { get; set; }
        public ushort RequestType { get; set; }
        public ushort Operation { get; set; }
        public sbyte ErrorCode { get; set; }
        public bool Status { get; set; }
        public uint BuildCount { get; set; }
        public uint ComponentCount { get; set; }
        /// <summary>
        /// Starts as an empty list so GetBytes can enumerate it after the parameterless
        /// constructor. For operations other than 110 and 111 it stays empty after reading.
        /// </summary>
        public List<WorkshopComponent> Components { get; set; } = new List<WorkshopComponent>();

        public WorkshopNetworkReceiptMessage(BitStream reader) : base(reader) {
            ItemFormID = reader.ReadUInt32();
            RequestType = reader.ReadUInt16();
            Operation = reader.ReadUInt16();
            ErrorCode = reader.ReadSByte();
            Status = reader.ReadBit();

            // For any other operation value the message ends after the status bit, and BuildCount
            // and ComponentCount stay zero.
            switch (Operation)
            {
                case 110:
                case 111:
                    BuildCount = reader.ReadUInt32();
                    ComponentCount = reader.ReadUInt32();
                    Components = new List<WorkshopComponent>();
                    // ComponentCount comes straight from the stream. For example, a value of 3
                    // reads three consecutive component records.
                    for (int i = 0; i < ComponentCount; i++)
                    {
                        Components.Add(new WorkshopComponent(reader));
                    }
                    break;
            }
        }
        public WorkshopNetworkReceiptMessage()
        {

        }

        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(ItemFormID);
            bitStream.WriteUInt16(RequestType);
            bitStream.WriteUInt16(Operation);
            bitStream.WriteSByte(ErrorCode);
            bitStream.WriteBit(Status);

            // As when reading, only operations 110 and 111 add the block. The count written is
            // Components.Count, not ComponentCount.
            switch (Operation)
            {
                case 110:
                case 111:
                    bitStream.WriteUInt32(BuildCount);
                    bitStream.WriteUInt32((uint)Components.Count);
                    foreach(var component in Components)
                    {
                        component.GetBytes(bitStream);
                    }
                    break;
            }
            return bitStream.GetBytes();
        }

        public class WorkshopComponent : ObjectToStringBase
        {
            public uint ComponentID { get; set; }
            public ushort RequiredCount { get; set; }
            public ushort AvailableCount { get; set; }
            public ushort AvailableCountAtWorkshop { get; set; }

            public WorkshopComponent(BitStream reader) {
                ComponentID = reader.ReadUInt32();
                RequiredCount = reader.ReadUInt16();
                AvailableCount = reader.ReadUInt16();
                AvailableCountAtWorkshop = reader.ReadUInt16();
            }
            public WorkshopComponent()
            {

            }

            /// <summary>
            /// Appends to the caller's stream instead of returning bytes, so the parent's GetBytes
            /// must call it at the point where the record belongs.
            /// </summary>
            public void GetBytes(BitStream bs)
            {
                bs.WriteUInt32(ComponentID);
                bs.WriteUInt16(RequiredCount);
                bs.WriteUInt16(AvailableCount);
                bs.WriteUInt16(AvailableCountAtWorkshop);
            }
        }
    }
}
