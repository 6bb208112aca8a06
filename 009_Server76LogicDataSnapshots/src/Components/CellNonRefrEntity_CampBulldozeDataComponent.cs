/*
 * Reads and writes a 16-bit-counted list of 32-bit bulldozed entity values. Reading fills the list
 * from the stream, and GetBytes writes the list back in the same layout.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.CellNonRefrEntity_CampBulldozeDataComponent, 176)]
    public class CellNonRefrEntity_CampBulldozeDataComponent : Component
    {
        public uint EntityCount { get; set; }
        public List<uint> BulldozedEntities { get; set; }
        public CellNonRefrEntity_CampBulldozeDataComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            BulldozedEntities = [];
            // EntityCount keeps the count as read. GetBytes ignores it and writes the list's own
            // Count, so EntityCount can differ from the list after edits.
            EntityCount = reader.ReadUInt16();
            for (int i = 0; i < EntityCount; i++)
            {
                BulldozedEntities.Add(reader.ReadUInt32());
            }
        }

        public CellNonRefrEntity_CampBulldozeDataComponent(ComponentActions action, uint entity, uint resource)
        {
            BulldozedEntities = [];
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            // The count is cast to ushort, so at most 65535 entries round-trip.
            writer.WriteUInt16((ushort)BulldozedEntities.Count);
            foreach (uint bulldozedEntity in BulldozedEntities)
            {
                writer.WriteUInt32(bulldozedEntity);
            }
            return writer.GetBytes();
        }
    }
}
