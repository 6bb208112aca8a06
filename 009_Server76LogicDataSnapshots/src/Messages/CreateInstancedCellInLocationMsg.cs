/*
 * Describes instanced cells made in a location: a location id, a counted list of cell instances,
 * an owning player id and one flag bit. Reading takes the count and then that many CellInstance
 * records straight from the shared reader. Writing recomputes the count from the list and appends
 * each record's own serialised bytes. The layout must therefore match field for field in both
 * directions.
 */
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.CreateInstancedCellInLocationMsg)]
    public class CreateInstancedCellInLocationMsg : BaseGameNetworkMessage
    {
        public uint LocationId { get; set; }

        public ushort CellInstanceCount { get; set; }

        public List<CellInstance> CellInstances { get; set; }= new List<CellInstance>();

        public uint OwningPlayerId { get; set; }

        public bool DisallowPrimeCells { get; set; }

        public CreateInstancedCellInLocationMsg(BitStream reader) : base(reader)
        {
            LocationId = reader.ReadUInt32();
            // CellInstanceCount is filled only here. GetBytes ignores it and writes
            // CellInstances.Count, so editing the list is enough before sending.
            CellInstanceCount = reader.ReadUInt16();
            for (int i = 0; i < CellInstanceCount; i++)
            {
                CellInstances.Add(new CellInstance(reader));
            }
            OwningPlayerId = reader.ReadUInt32();
            DisallowPrimeCells = reader.ReadBit();
        }

        public CreateInstancedCellInLocationMsg()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream stream = CreateStream();
            stream.WriteUInt32(LocationId);
            // The count is cast to ushort. A list longer than 65535 entries would send a count
            // that no longer matches the records that follow it.
            stream.WriteUInt16((ushort) CellInstances.Count);
            foreach (var cellInstance in CellInstances)
            {
                stream.WriteBytes(cellInstance.GetBytes(), true);
            }
            stream.WriteUInt32(OwningPlayerId);
            stream.WriteBit(DisallowPrimeCells);
            return stream.GetBytes();
        }

        public class CellInstance : ObjectToStringBase
        {
            public uint OriginalCellId { get; set; }

            public uint NewCellId { get; set; }

            public uint CellInstanceID { get; set; }

            public CellInstance(BitStream reader)
            {
                OriginalCellId = reader.ReadUInt32();
                NewCellId = reader.ReadUInt32();
                CellInstanceID = reader.ReadUInt32();
            }


            public CellInstance()
            {
            }

            public byte[] GetBytes()
            {
                // Each record is built in a separate stream with msb set to false and returned as
                // bytes for the outer stream to append.
                BitStream stream = new BitStream(msb: false);
                stream.WriteUInt32(OriginalCellId);
                stream.WriteUInt32(NewCellId);
                stream.WriteUInt32(CellInstanceID);
                return stream.GetBytes();
            }
        }
    }
}
