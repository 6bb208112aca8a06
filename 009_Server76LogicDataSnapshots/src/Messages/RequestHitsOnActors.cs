/*
 * Carries three count-prefixed lists in a fixed order: hit records, a raw byte block, then unique
 * hit data. The reading constructor consumes them in that order and GetBytes writes them in the
 * same order. Each record is written through RequestHitData.WriteBytes or HitUniqueData.Write.
 */
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestHitsOnActors)]
    public class RequestHitsOnActors : BaseGameNetworkMessage
    {
        /// <summary>
        /// HitCount, MergedHitDataCount and UniqueDataListCount are set only when reading. GetBytes
        /// takes each prefix from the list's Count.
        /// </summary>
        public ushort HitCount { get; set; }
        public List<RequestHitData> HitsList { get; set; } = new List<RequestHitData>();
        public ushort MergedHitDataCount { get; set; }
        public List<byte> MergedHitData { get; set; } = new List<byte>();
        public ushort UniqueDataListCount { get; set; }
        public List<HitUniqueData> UniqueDataList { get; set; } = new List<HitUniqueData>();

        public RequestHitsOnActors(BitStream reader) : base(reader)
        {
            HitCount = reader.ReadUInt16();
            for (int i = 0; i < HitCount; i++)
                HitsList.Add(new RequestHitData(reader));
            
            // Each list is read right after the previous one ends. If a record type reads a
            // different number of bits than it writes, every later field shifts.
            MergedHitDataCount = reader.ReadUInt16();
            for (int i = 0; i < MergedHitDataCount; i++)
                MergedHitData.Add(reader.ReadByte());
            
            UniqueDataListCount = reader.ReadUInt16();
            for (int i = 0; i < UniqueDataListCount; i++)
                UniqueDataList.Add(new HitUniqueData(reader));
        }
        
        public RequestHitsOnActors() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            // Each ushort cast wraps above 65,535, so every list must stay within that size.
            writer.WriteUInt16((ushort)HitsList.Count);
            foreach (var hit in HitsList)
                hit.WriteBytes(writer);
            
            writer.WriteUInt16((ushort)MergedHitData.Count);
            foreach (var data in MergedHitData)
                writer.WriteByte(data);
            
            writer.WriteUInt16((ushort)UniqueDataList.Count);
            foreach (var uniqueData in UniqueDataList)
                uniqueData.Write(writer);
            
            return writer.GetBytes();
        }
    }
}
