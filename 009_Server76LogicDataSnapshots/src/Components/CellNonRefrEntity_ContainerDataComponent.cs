/*
 * Reads and writes a byte-counted list of container records, each made of three flag bits and a
 * lock-level byte. The reading constructor builds each nested ContainerDataComponent straight from
 * the shared stream. GetBytes walks the list and calls each entry's WriteBytes on one writer, so
 * every entry's fields stay together and in read order.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.CellNonRefrEntity_ContainerDataComponent, 406)]
    public class CellNonRefrEntity_ContainerDataComponent : Component
    {
        public List<ContainerDataComponent> ContainerDataComponents { get; set; }
        public CellNonRefrEntity_ContainerDataComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            ContainerDataComponents = [];
            // The count allows 0 to 255 entries; zero leaves the list empty but not null.
            byte count = reader.ReadByte();
            for (int i = 0; i < count; i++)
            {
                ContainerDataComponents.Add(new ContainerDataComponent(reader));
            }
        }

        public CellNonRefrEntity_ContainerDataComponent(ComponentActions action, uint entity, uint resource)
        {
            // The list starts empty, so GetBytes can run at once and emit only a zero count.
            ContainerDataComponents = [];
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            // The count is cast to a byte, so lists longer than 255 entries do not round-trip.
            writer.WriteByte((byte)ContainerDataComponents.Count);
            foreach (ContainerDataComponent containerDataComponent in ContainerDataComponents)
            {
                containerDataComponent.WriteBytes(writer);
            }
            return writer.GetBytes();
        }

        /// <summary>
        /// A nested record that must keep the order Disabled, DisableFade, Locked, LockLevel in
        /// both its reader constructor and WriteBytes, since the stream holds no field tags.
        /// </summary>
        public class ContainerDataComponent : ObjectToStringBase
        {
            public bool Disabled { get; set; }
            public bool DisableFade { get; set; }
            public bool Locked { get; set; }
            public byte LockLevel { get; set; }

            /// <summary>
            /// Reads exactly three bits and then one byte from wherever the shared stream currently
            /// stands.
            /// </summary>
            public ContainerDataComponent(BitStream reader)
            {
                Disabled = reader.ReadBit();
                DisableFade = reader.ReadBit();
                Locked = reader.ReadBit();
                LockLevel = reader.ReadByte();
            }

            public ContainerDataComponent()
            {

            }

            public void WriteBytes(BitStream writer)
            {
                writer.WriteBit(Disabled);
                writer.WriteBit(DisableFade);
                writer.WriteBit(Locked);
                writer.WriteByte(LockLevel);
            }
        }
    }
}
