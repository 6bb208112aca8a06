/*
 * Abstract base for snapshot components that carry Havok physics state. The nested
 * HavokPhysicsInfo reads and writes position, velocity, rotation, drag and an activation flag over
 * a BitStream in one fixed order.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

using System;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes
{
    public abstract class PhysicsSnapshotComponent : Component
    {
        /// <summary>
        /// Neither constructor here assigns this field, so it stays null until a subclass or caller
        /// sets it.
        /// </summary>
        public HavokPhysicsInfo havokInfo;

        public PhysicsSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
        {
        }

        public PhysicsSnapshotComponent()
        {

        }

        override public byte[] GetBytes()
        {
            return Array.Empty<byte>();
        }

        public class HavokPhysicsInfo : ObjectToStringBase
        {
            public System.Numerics.Vector3 Position { get; set; }
            public System.Numerics.Vector3 Velocity { get; set; }
            public System.Numerics.Vector3 Rotation { get; set; }
            public float Drag { get; set; }
            public bool HavokActivatedCacheA { get; set; }

            /// <summary>
            /// Reads the fields in the same order that WriteBytes emits them: three vectors, a
            /// float, then one bit. Changing either order breaks the round trip.
            /// </summary>
            public HavokPhysicsInfo(BitStream reader)
            {
                Position = reader.ReadVector3();
                Velocity = reader.ReadVector3();
                Rotation = reader.ReadVector3();
                Drag = reader.ReadFloat();
                HavokActivatedCacheA = (bool)reader.ReadBit();
            }

            public HavokPhysicsInfo()
            {

            }

            public void WriteBytes(BitStream writer)
            {
                writer.WriteVector3(Position);
                writer.WriteVector3(Velocity);
                writer.WriteVector3(Rotation);
                writer.WriteFloat(Drag);
                writer.WriteBit((Bit)HavokActivatedCacheA);
            }
        }

    }
}
