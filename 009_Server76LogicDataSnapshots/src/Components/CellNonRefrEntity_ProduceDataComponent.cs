/*
 * Reads and writes a byte-counted list of produce records. Each record holds an empty flag, a
 * flora index and a fixed block of 52 per-instance empty bits. The reading constructor builds each
 * ProduceData from the shared stream, and GetBytes writes them back in the same field order
 * through one writer.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.CellNonRefrEntity_ProduceDataComponent, 225)]
    public class CellNonRefrEntity_ProduceDataComponent : Component
    {
        public byte ProduceDataCount { get; set; }
        public List<ProduceData> ProduceDataList { get; set; }
        public CellNonRefrEntity_ProduceDataComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            // ProduceDataCount keeps the count as read. GetBytes writes ProduceDataList.Count
            // instead, so this property can differ from the list after edits.
            ProduceDataCount = reader.ReadByte();
            ProduceDataList = [];
            for (int i = 0; i < ProduceDataCount; i++)
            {
                ProduceDataList.Add(new ProduceData(reader));
            }
        }

        public CellNonRefrEntity_ProduceDataComponent(ComponentActions action, uint entity, uint resource)
        {
            // The list starts empty, so GetBytes yields only a zero count byte.
            ProduceDataList = [];
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            writer.WriteByte((byte)ProduceDataList.Count);
            foreach (ProduceData produceData in ProduceDataList)
            {
                produceData.WriteBytes(writer);
            }
            return writer.GetBytes();
        }

        public class ProduceData : ObjectToStringBase
        {
            public bool IsEmpty { get; set; }
            public uint FloraID { get; set; }
            public bool[] InstancedEmptyState { get; set; }
            public ProduceData()
            {
                // The array is allocated at 52, so a record built in code writes the same number
                // of bits the reader expects.
                InstancedEmptyState = new bool[52];
            }

            public ProduceData(BitStream reader)
            {
                IsEmpty = reader.ReadBit();
                FloraID = reader.ReadFloraIndex();
                InstancedEmptyState = new bool[52];
                // Always exactly 52 bits, with no length prefix in the stream.
                for (int i = 0; i < 52; i++)
                {
                    InstancedEmptyState[i] = reader.ReadBit();
                }
            }

            public void WriteBytes(BitStream writer)
            {
                writer.WriteBit(IsEmpty);
                writer.WriteFloraIndex(FloraID);
                // Writes InstancedEmptyState.Length bits, so the array must stay 52 long; any
                // other length shifts every later field for the reader.
                for (int i = 0; i < InstancedEmptyState.Length; i++)
                {
                    writer.WriteBit(InstancedEmptyState[i]);
                }
            }
        }
    }
}
