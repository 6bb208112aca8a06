/*
 * Serializes a UInt16-counted list of hit records, each a target id, a projectile id, a location
 * and a direction. The constructor builds HavokHitData values from the stream one after another.
 * GetBytes writes each record's four fields inline, in the same order that HavokHitData's
 * constructor reads them.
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
    [MessageTypeId(MessageType.RequestHavokImpulses)]
    public class RequestHavokImpulses : BaseGameNetworkMessage {
        public ushort ItemCount { get; set; }
        public List<HavokHitData> Items { get; set; } = new List<HavokHitData>();

        public RequestHavokImpulses(BitStream reader) : base(reader) {
            ItemCount = reader.ReadUInt16();
            for (int i = 0; i < ItemCount; i++) {
                Items.Add(new HavokHitData(reader));
            }
        }

        public RequestHavokImpulses() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            // Written from Items.Count, not from ItemCount, which only reflects what was read.
            w.WriteUInt16((ushort)Items.Count);
            foreach (HavokHitData item in Items) {
                w.WriteUInt32(item.targetId);
                w.WriteUInt32(item.projectileId);
                w.WriteVector3(item.Location);
                w.WriteVector3(item.Direction);
            }
            return w.GetBytes();
        }

        /// <summary>
        /// As a struct, entries in Items are copies; changing one means assigning a new value back
        /// to the list slot.
        /// </summary>
        public struct HavokHitData {
            public uint targetId { get; set; }
            public uint projectileId { get; set; }
            public Vector3 Location { get; set; }
            public Vector3 Direction { get; set; }

            public HavokHitData(BitStream reader) {
                targetId = reader.ReadUInt32();
                projectileId = reader.ReadUInt32();
                // Location is read before Direction; both are Vector3 with nothing to tell them
                // apart, so the inline writes in GetBytes must keep this order.
                Location = reader.ReadVector3();
                Direction = reader.ReadVector3();
            }
        }
    }
}
