/*
 * Reads and writes a byte-counted list of per-entity activator records as one snapshot component.
 * The reading constructor takes the count and then each NonRefrEntity from the same stream, in
 * order. GetBytes writes them back in the same layout, so a change to the reader must be mirrored
 * in the writer.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.CellNonRefrEntity_ActivatorDataComponent, 174)]
    public class CellNonRefrEntity_ActivatorDataComponent : Component
    {
        /// <summary>
        /// Set inline so the list exists before the reading constructor starts adding to it.
        /// </summary>
        public List<NonRefrEntity> CellNonRefrEntities { get; set; } = new List<NonRefrEntity>();

        public CellNonRefrEntity_ActivatorDataComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            // The count is one byte, so a snapshot carries 0 to 255 entries, and zero leaves the
            // list empty.
            int count = reader.ReadByte();
            for (int i = 0; i < count; i++)
            {
                CellNonRefrEntities.Add(new NonRefrEntity(reader));
            }
        }

        public CellNonRefrEntity_ActivatorDataComponent(ComponentActions action, uint entity, uint resource)
        {
            CellNonRefrEntities = [];
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            // A null list writes nothing at all, not even the count, so the payload then has no
            // count field.
            if (CellNonRefrEntities != null)
            {
                // The count is cast to a byte, so only lists of up to 255 entries round-trip.
                writer.WriteByte((byte)CellNonRefrEntities.Count);
                foreach (NonRefrEntity nonRefrEntity in CellNonRefrEntities)
                {
                    nonRefrEntity.WriteBytes(writer);
                }
            }
            return writer.GetBytes();
        }
    }

    /// <summary>
    /// A record of five fields per entity. The reader constructor and WriteBytes use the same field
    /// order, because the stream carries no tags.
    /// </summary>
    public class NonRefrEntity : ObjectToStringBase
    {
        public bool HasStateId { get; set; }
        public byte SimpleStateId { get; set; }
        public bool Destroyed { get; set; }
        public bool Disabled { get; set; }
        public bool DisableFade { get; set; }

        public NonRefrEntity(BitStream reader)
        {
            HasStateId = reader.ReadBit();
            // The state byte is read whether or not HasStateId is set, so it always takes space in
            // the stream.
            SimpleStateId = reader.ReadByte();
            Destroyed = reader.ReadBit();
            Disabled = reader.ReadBit();
            DisableFade = reader.ReadBit();
        }

        public NonRefrEntity()
        {

        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteBit(HasStateId);
            writer.WriteByte(SimpleStateId);
            writer.WriteBit(Destroyed);
            writer.WriteBit(Disabled);
            writer.WriteBit(DisableFade);
        }
    }
}
