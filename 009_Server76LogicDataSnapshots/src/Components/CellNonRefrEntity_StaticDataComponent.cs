/*
 * Reads and writes a 16-bit-counted list of static-object records, each only two flag bits. The
 * reading constructor builds StaticData entries from the shared stream. GetBytes writes the list's
 * count followed by each entry's bits through one writer.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.CellNonRefrEntity_StaticDataComponent, 402)]
    public class CellNonRefrEntity_StaticDataComponent : Component
    {
        public ushort Count { get; set; }
        public List<StaticData> StaticDataComponents { get; set; }
        public CellNonRefrEntity_StaticDataComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            StaticDataComponents = new List<StaticData>();
            // Count keeps the value as read, from 0 to 65535; GetBytes writes the list's Count
            // instead of this property.
            Count = reader.ReadUInt16();
            for (int i = 0; i < Count; i++)
            {
                StaticDataComponents.Add(new StaticData(reader));
            }
        }

        public CellNonRefrEntity_StaticDataComponent(ComponentActions action, uint entity, uint resource)
        {
            StaticDataComponents = [];
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            // The count is cast to ushort, so at most 65535 entries round-trip.
            writer.WriteUInt16((ushort)StaticDataComponents.Count);
            foreach (StaticData staticData in StaticDataComponents)
            {
                staticData.WriteBytes(writer);
            }
            return writer.GetBytes();
        }

        /// <summary>
        /// Two bits per entry, Disabled then DisableFade, in that order in both the reader and
        /// WriteBytes.
        /// </summary>
        public class StaticData : ObjectToStringBase
        {
            public bool Disabled { get; set; }
            public bool DisableFade { get; set; }
            public StaticData(BitStream reader)
            {
                Disabled = reader.ReadBit();
                DisableFade = reader.ReadBit();
            }

            /// <summary>
            /// Lets code build entries directly; for example, new StaticData(true, false) writes
            /// the bit 1 and then the bit 0.
            /// </summary>
            public StaticData(bool disabled, bool disableFade)
            {
                Disabled = disabled;
                DisableFade = disableFade;
            }

            public void WriteBytes(BitStream writer)
            {
                writer.WriteBit(Disabled);
                writer.WriteBit(DisableFade);
            }
        }
    }
}
