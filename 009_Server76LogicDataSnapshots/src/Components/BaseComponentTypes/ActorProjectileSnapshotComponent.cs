/*
 * Reads and writes an actor's projectile snapshot as a fixed-layout run of fields on a BitStream,
 * with no element counts or tags in the stream. Each nested type has a constructor that reads its
 * fields in order, a parameterless constructor that builds a default instance, and a write method
 * that emits the same fields in the same order. The outer component chains these for four
 * projectile slots, three fire points and two fire-count blocks. Reading and writing must stay in
 * step, since any change to order, width or element count on one side shifts every field after it.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes
{
    public class ActorProjectileSnapshotComponent : ObjectToStringBase
    {
        public ProjectileSnapshot[] Projectiles { get; set; }
        /// <summary>
        /// One projectile slot, carried as a 32-bit fire count, then the weapon info array, then
        /// the fire count markers; the DataWeaponInfo array is neither read nor written by this
        /// class.
        /// </summary>
        public class ProjectileSnapshot : ObjectToStringBase
        {
            public uint FireCount { get; set; }
            public SlotDataWeaponInfo[] DataWeaponInfo { get; set; }
            public SlotDataWeaponInfoArray DataWeaponInfoArray { get; set; }
            public SlotDataFireCountMarkers DataFireCountMarkers { get; set; }

            public ProjectileSnapshot(BitStream reader)
            {
                // Allocated with two slots that nothing here fills, so both stay null after
                // reading.
                DataWeaponInfo = new SlotDataWeaponInfo[2];

                DataWeaponInfoArray = new SlotDataWeaponInfoArray();

                FireCount = reader.ReadUInt32();

                // Reads two weapon info entries and a signed queue count, replacing the instance
                // created above.
                DataWeaponInfoArray = new SlotDataWeaponInfoArray(reader);

                DataFireCountMarkers = new SlotDataFireCountMarkers(reader);
            }

            public ProjectileSnapshot()
            {
                DataWeaponInfo = new SlotDataWeaponInfo[]
                {
                new SlotDataWeaponInfo(),
                new SlotDataWeaponInfo()
                };

                DataWeaponInfoArray = new SlotDataWeaponInfoArray();

                DataFireCountMarkers = new SlotDataFireCountMarkers();
            }

            /// <summary>
            /// Same order as the reading constructor; both constructors leave DataWeaponInfoArray
            /// and DataFireCountMarkers non-null, which this method relies on.
            /// </summary>
            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(FireCount);
                DataWeaponInfoArray.WriteBytes(bs);
                DataFireCountMarkers.WriteBytes(bs);
            }
        }
        public bool InVATS { get; set; }
        public bool SteadyAim { get; set; }
        public bool VATSCriticalActive { get; set; }
        public uint VatsTargetId { get; set; }
        /// <summary>
        /// Block of four 32-bit values, read and written in index order.
        /// </summary>
        public class FireCount : ObjectToStringBase
        {
            public uint[] Fire { get; set; }

            public FireCount(BitStream reader)
            {
                Fire = new uint[4];

                for (int i = 0; i < 4; i++)
                    Fire[i] = reader.ReadUInt32();
            }

            public FireCount()
            {
                Fire = new uint[4];
            }

            /// <summary>
            /// Fire must hold at least four entries; a shorter array assigned through the property
            /// makes this loop throw.
            /// </summary>
            public void WriteBytes(BitStream bs)
            {
                for (int i = 0; i < 4; i++)
                    bs.WriteUInt32(Fire[i]);
            }
        }
        public FirePoint[] FirePoints { get; set; }
        public FireCount[] FireCounts { get; set; }
        public uint FirePointsQueueLength { get; set; }
        public uint FireCountsQueueLength { get; set; }

        /// <summary>
        /// Consumes the whole component in stream order, so the order of the steps below is the
        /// format itself.
        /// </summary>
        public ActorProjectileSnapshotComponent(BitStream reader)
        {
            Projectiles = new ProjectileSnapshot[4];
            FirePoints = new FirePoint[3];
            // Eight entries are allocated but only the first two are read below, so entries 2
            // through 7 stay null after reading.
            FireCounts = new FireCount[8];

            for (int i = 0; i < 4; i++)
            {
                Projectiles[i] = new ProjectileSnapshot(reader);
            }

            for (int i = 0; i < 3; i++)
            {
                FirePoints[i] = new FirePoint(reader);
            }

            FirePointsQueueLength = reader.ReadUInt32();
            // The three flags take one bit each, between the fire point queue length and the
            // target id.
            InVATS = reader.ReadBit();
            SteadyAim = reader.ReadBit();
            VATSCriticalActive = reader.ReadBit();
            VatsTargetId = reader.ReadUInt32();

            for (int i = 0; i < 2; i++)
            {
                FireCounts[i] = new FireCount(reader);
            }

            FireCountsQueueLength = reader.ReadUInt32();
        }

        /// <summary>
        /// Fills every array slot with a default instance, so GetBytes can run on a freshly built
        /// component without null entries.
        /// </summary>
        public ActorProjectileSnapshotComponent()
        {
            Projectiles = new ProjectileSnapshot[]
        {
        new ProjectileSnapshot(),
        new ProjectileSnapshot(),
        new ProjectileSnapshot(),
        new ProjectileSnapshot()
        };

            FirePoints = new FirePoint[]
            {
        new FirePoint(),
        new FirePoint(),
        new FirePoint()
            };

            FireCounts = new FireCount[]
            {
        new FireCount(),
        new FireCount(),
        new FireCount(),
        new FireCount(),
        new FireCount(),
        new FireCount(),
        new FireCount(),
        new FireCount()
            };
        }

        /// <summary>
        /// Mirrors the reading constructor step for step; it needs the first four Projectiles,
        /// first three FirePoints and first two FireCounts to be non-null.
        /// </summary>
        public void GetBytes(BitStream writer)
        {
            for (int i = 0; i < 4; i++)
                Projectiles[i].WriteBytes(writer);

            for (int i = 0; i < 3; i++)
                FirePoints[i].WriteBytes(writer);

            writer.WriteUInt32(FirePointsQueueLength);
            writer.WriteBit(InVATS);
            writer.WriteBit(SteadyAim);
            writer.WriteBit(VATSCriticalActive);
            writer.WriteUInt32(VatsTargetId);

            // Only FireCounts[0] and FireCounts[1] are written, matching the two that are read, so
            // values in later entries are not carried.
            for (int i = 0; i < 2; i++)
                FireCounts[i].WriteBytes(writer);

            writer.WriteUInt32(FireCountsQueueLength);
        }

        public class SlotDataWeaponInfo : ObjectToStringBase
        {
            public uint FireCountMarker { get; set; }
            public uint WeaponId { get; set; }
            public float AttackDelaySec { get; set; }

            public SlotDataWeaponInfo(BitStream reader)
            {
                FireCountMarker = reader.ReadUInt32();
                WeaponId = reader.ReadUInt32();
                // The 8-bit code is scaled by 0.25, the inverse of the writer's factor 4; for
                // example a 1.5 second delay is written as code 6 and read back as 6 × 0.25 = 1.5.
                AttackDelaySec = reader.ReadPackedFloat((0.25f), 8);
            }

            public SlotDataWeaponInfo()
            {

            }

            public void WriteBytes(BitStream writer)
            {
                writer.WriteUInt32(FireCountMarker);
                writer.WriteUInt32(WeaponId);
                // Codes are bounded by 0 and 255, so the delay carried lies between 0 and 255 ×
                // 0.25 = 63.75 seconds, in quarter-second steps.
                writer.WritePackedFloat(AttackDelaySec, 4, 8, 0, 255);
            }
        }

        /// <summary>
        /// Two weapon info entries followed by a signed 32-bit queue count; the count is carried as
        /// read and is not checked against the array length.
        /// </summary>
        public class SlotDataWeaponInfoArray : ObjectToStringBase
        {
            public SlotDataWeaponInfo[] DataWeaponInfos { get; set; }
            public int QueueCount { get; set; }

            public SlotDataWeaponInfoArray()
            {
                DataWeaponInfos = new SlotDataWeaponInfo[]
                {
                new SlotDataWeaponInfo(),
                new SlotDataWeaponInfo()
                };
            }

            public SlotDataWeaponInfoArray(BitStream reader)
            {
                DataWeaponInfos = new SlotDataWeaponInfo[2];

                for (int i = 0; i < 2; i++)
                {
                    DataWeaponInfos[i] = new SlotDataWeaponInfo(reader);
                }

                QueueCount = reader.ReadInt32();
            }

            public void WriteBytes(BitStream writer)
            {
                for (int i = 0; i < 2; i++)
                {
                    DataWeaponInfos[i].WriteBytes(writer);
                }

                writer.WriteInt32(QueueCount);
            }
        }

        /// <summary>
        /// Two 32-bit markers plus a signed queue count, laid out like SlotDataWeaponInfoArray but
        /// with bare values instead of entries.
        /// </summary>
        public class SlotDataFireCountMarkers : ObjectToStringBase
        {
            public uint[] FireCountMarkers { get; set; }
            public int QueueCount { get; set; }

            public SlotDataFireCountMarkers(BitStream reader)
            {
                FireCountMarkers = new uint[2];

                for (int i = 0; i < 2; i++)
                {
                    FireCountMarkers[i] = reader.ReadUInt32();
                }

                QueueCount = reader.ReadInt32();
            }

            public SlotDataFireCountMarkers()
            {
                // Both slots start at zero, so a default instance writes two zero markers and a
                // zero queue count.
                FireCountMarkers = new uint[2];
                for (int i = 0; i < 2; i++)
                {
                    FireCountMarkers[i] = 0;
                }
            }

            public void WriteBytes(BitStream bs)
            {
                for (int i = 0; i < 2; i++)
                {
                    bs.WriteUInt32(FireCountMarkers[i]);
                }

                bs.WriteInt32(QueueCount);
            }
        }

        /// <summary>
        /// A signed fire count paired with a packed three-axis aim position.
        /// </summary>
        public class FirePoint : ObjectToStringBase
        {
            public int FireCount { get; set; }
            public Vector3 AimPoint { get; set; }

            public FirePoint(BitStream reader)
            {
                FireCount = reader.ReadInt32();
                // Each axis is a 24-bit code scaled by 0.14285715, which is 1/7 to match the
                // writer's factor 7; for example X = 10 is written as code 70 and read back as
                // about 10.0, so positions are held in steps of about 0.143.
                AimPoint = new Vector3(reader.ReadPackedFloat(0.14285715f, 24), reader.ReadPackedFloat(0.14285715f, 24), reader.ReadPackedFloat(0.14285715f, 24));
            }

            public FirePoint()
            {
                FireCount = 0;
                AimPoint = Vector3.Zero;
            }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteInt32(FireCount);
                // Signed 24-bit codes, as the reader sign-extends them. With factor 7, the top code
                // 8388607 corresponds to about 1198372.
                bs.WritePackedFloat(AimPoint.X, 7, 24, -8388608, 8388607);
                bs.WritePackedFloat(AimPoint.Y, 7, 24, -8388608, 8388607);
                bs.WritePackedFloat(AimPoint.Z, 7, 24, -8388608, 8388607);
            }
        }
    }
}
