/*
 * Serializes a damage request: a weapon server id, an explosion position, then a UInt32-counted
 * list of targets, each an entity id and a byte value. The reading constructor builds
 * DestructibleObjectEntry objects from the stream. GetBytes writes each entry's two fields inline,
 * in the same order the entry constructor reads them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestDamageDestructibleObject)]
    public class RequestDamageDestructibleObject : BaseGameNetworkMessage {
        public uint uiWeaponServerID { get; set; }
        public Vector3i ExplosionPosition { get; set; }
        public uint uitargetCount { get; set; }
        public List<DestructibleObjectEntry> Targets { get; set; } = new List<DestructibleObjectEntry>();


        public RequestDamageDestructibleObject(BitStream reader) : base(reader) {
            uiWeaponServerID = reader.ReadUInt32();
            ExplosionPosition = reader.ReadVector3I();
            // uitargetCount is only filled on read; GetBytes writes Targets.Count instead.
            uitargetCount = reader.ReadUInt32();
            for (int i = 0; i < uitargetCount; i++) {
                Targets.Add(new DestructibleObjectEntry(reader));
            }
        }

        public RequestDamageDestructibleObject() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(uiWeaponServerID);
            w.WriteVector3I(ExplosionPosition);
            w.WriteUInt32((uint)Targets.Count);
            foreach (DestructibleObjectEntry o in Targets) {
                w.WriteUInt32(o.EntityId);
                w.WriteByte(o.Value);
            }
            return w.GetBytes();
        }

        /// <summary>
        /// Has only a reading constructor, so entries are created from a stream; any change to its
        /// field order must be matched by the inline writes in GetBytes.
        /// </summary>
        public class DestructibleObjectEntry {
            public uint EntityId { get; set; }
            public byte Value { get; set; }

            public DestructibleObjectEntry(BitStream reader) {
                EntityId = reader.ReadUInt32();
                Value = reader.ReadByte();
            }

            /// <summary>
            /// Formats as the id passed through ToHex, a dash, then the decimal value.
            /// </summary>
            public override string ToString() {
                return $"{EntityId.ToHex()} - {Value}";
            }
        }
    }
}
