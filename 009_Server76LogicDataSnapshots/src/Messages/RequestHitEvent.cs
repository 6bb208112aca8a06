/*
 * Carries a list of hit records. The reading constructor takes a ushort count and then that many
 * HitData records of four uints each. GetBytes writes the same layout back from Items.
 */
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestHitEvent)]
    public class RequestHitEvent : BaseGameNetworkMessage
    {
        /// <summary>
        /// Set only by the reading constructor. GetBytes writes Items.Count instead, so changing
        /// this alone does not change the output.
        /// </summary>
        public ushort ItemCount { get; set; }
        public List<HitData> Items { get; set; } = new List<HitData>();

        public RequestHitEvent(BitStream reader) : base(reader)
        {
            ItemCount = reader.ReadUInt16();
            for (int i = 0; i < ItemCount; i++)
            {
                Items.Add(new HitData(reader));
            }
        }
        
        public RequestHitEvent() { }
        
        public override byte[] GetBytes()
        {
            // Builds a new BitStream(false) directly instead of calling CreateStream.
            BitStream writer = new BitStream(false);
            
            // The count is cast to ushort, so Items must hold at most 65,535 entries. With 65,536
            // entries the count would be written as 0.
            writer.WriteUInt16((ushort)Items.Count);
            
            foreach (var h in Items)
            {
                // The field order must match the HitData constructor: target, material, source,
                // projectile. Each record takes 16 bytes.
                writer.WriteUInt32(h.TargetID);
                writer.WriteUInt32(h.MaterialID);
                writer.WriteUInt32(h.SourceID);
                writer.WriteUInt32(h.ProjectileID);
            }
            
            return writer.GetBytes();
        }
        
        
        public struct HitData
        {
            public uint TargetID { get; set; }
            public uint MaterialID { get; set; }
            public uint SourceID { get; set; }
            public uint ProjectileID { get; set; }
            
            public HitData(BitStream reader)
            {
                TargetID = reader.ReadUInt32();
                MaterialID = reader.ReadUInt32();
                SourceID = reader.ReadUInt32();
                ProjectileID = reader.ReadUInt32();
            }
            
            public override string ToString() => ObjectToString.ToString(this);
        }
        
        public override string ToString() => ObjectToString.ToString(this);
    }
}
