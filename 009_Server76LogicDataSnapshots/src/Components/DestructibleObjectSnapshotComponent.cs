/*
 * Decodes and encodes a destructible object's snapshot: a reference id, health, two flag bits and
 * a fixed block of eight entity/value pairs. The reading constructor pulls fields from a BitStream
 * in a fixed order, and GetBytes writes them back in the same order. The second constructor fills
 * the header and creates eight zeroed pairs for building a new component. Each pair handles its
 * own fields through AckIndexObjects.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.DestructibleObjectSnapshotComponent)]
    public class DestructibleObjectSnapshotComponent : Component
    {
        public uint Reference { get; set; }
        public float Health { get; set; }
        public bool IgnoreDamage { get; set; }
        public bool RefrDestroyed { get; set; }
        public AckIndexObjects[] AckIndex { get; set; }

        public DestructibleObjectSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            // Read order must match the write order in GetBytes, or every later field shifts.
            Reference = reader.ReadUInt32();
            Health = reader.ReadFloat();
            IgnoreDamage = reader.ReadBit();
            RefrDestroyed = reader.ReadBit();
            // Reading always takes exactly eight entries, so AckIndex must still hold eight when
            // GetBytes runs for the bytes to read back the same way.
            AckIndex = new AckIndexObjects[8];
            for (int i = 0; i < AckIndex.Length; i++)
            {
                AckIndex[i] = new AckIndexObjects(reader);
            }
        }

        public DestructibleObjectSnapshotComponent(ComponentActions action, uint entity, uint resource)
        {
            Header.SetValues(action, entity, (uint)ComponentType.DestructibleObjectSnapshotComponent, resource, this);
            AckIndex = new AckIndexObjects[8];
            for (int i = 0; i < AckIndex.Length; i++)
            {
                // Zeroed entries let GetBytes run without meeting a null element.
                AckIndex[i] = new AckIndexObjects();
            }
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            writer.WriteUInt32(Reference);
            writer.WriteFloat(Health);
            writer.WriteBit(IgnoreDamage);
            writer.WriteBit(RefrDestroyed);
            // Each entry adds 32 bits of EntityId then 8 bits of Value, so eight entries add 320
            // bits after the two flags.
            foreach (var index in AckIndex)
            {
                index.WriteBytes(writer);
            }

            return writer.GetBytes();
        }
    }

    public class AckIndexObjects : ObjectToStringBase
    {
        public uint EntityId { get; set; }
        public byte Value { get; set; }

        public AckIndexObjects(BitStream reader)
        {
            // EntityId precedes Value, matching WriteBytes.
            EntityId = reader.ReadUInt32();
            Value = reader.ReadByte();
        }

        public AckIndexObjects()
        {
            EntityId = 0;
            Value = 0;
        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteUInt32(EntityId);
            writer.WriteByte(Value);
        }
    }
}
