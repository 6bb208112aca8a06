/*
 * Reads and writes a challenge block on a bit stream: a 16-bit count, that many ChallengeData
 * records, then a 64-bit sync time. The outer constructor passes the same reader to each record in
 * turn, so each record must consume exactly its own fields before the next one starts. Each record
 * reads its fields in a fixed order, and WriteBytes emits them in that same order. Any change to
 * one side must be mirrored on the other, or every later field is misread.
 */
using Server76.Logic.Common.BitStream;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataChallenges : LargeDataStreamBase
    {
        public class ChallengeData : Common.ObjectToStringBase
        {
            public uint formID { get; set; }
            public uint ChallengeID{ get; set; }
            public bool Completed{ get; set; }
            public ushort AtomsReward{ get; set; }
            public byte ChallengeType{ get; set; }
            public bool Active{ get; set; }
            public ulong ExpirationTime{ get; set; }
            public uint Threshold{ get; set; }

            /// <summary>
            /// The field order here must match WriteBytes exactly. Completed and Active are single
            /// bits, so the fields after them do not start on byte boundaries.
            /// </summary>
            public ChallengeData(BitStream reader)
            {
                formID = reader.ReadUInt32();
                ChallengeID = reader.ReadUInt32();
                Completed = reader.ReadBit();
                AtomsReward = reader.ReadUInt16();
                ChallengeType = reader.ReadByte();
                Active = reader.ReadBit();
                ExpirationTime = reader.ReadUInt64(false);
                Threshold = reader.ReadUInt32();
            }

            public ChallengeData() { }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(formID); 
                bs.WriteUInt32(ChallengeID); 
                bs.WriteBit(Completed); 
                bs.WriteUInt16(AtomsReward); 
                bs.WriteByte(ChallengeType); 
                bs.WriteBit(Active); 
                bs.WriteUInt64(ExpirationTime); 
                bs.WriteUInt32(Threshold);
            }
        }

		/// <summary>
		/// Holds only the count that was read. WriteBytes writes challengeDataList.Count instead,
		/// so editing the list never requires updating this value.
		/// </summary>
		public ushort size { get; set; }
        public List<ChallengeData> challengeDataList{ get; set; } = new List<ChallengeData>();
		public ulong syncTime{ get; set; }

		public LargeDataChallenges(BitStream reader)
        {
            size = reader.ReadUInt16();
            for(int i = 0; i<size; i++)
            {
                challengeDataList.Add(new ChallengeData(reader));
            }
            syncTime = reader.ReadUInt64(false);
		}

        public LargeDataChallenges() 
        {
            challengeDataList = new List<ChallengeData>();
        }

        public override void WriteBytes(BitStream bs)
        {
            // The count is cast to ushort. The list must stay at or under 65535 entries for the
            // written count to match the number of records that follow.
            bs.WriteUInt16((ushort)challengeDataList.Count);
            foreach(var challenge in challengeDataList)
            {
                challenge.WriteBytes(bs);
            }
            bs.WriteUInt64(syncTime);
        }
    }
}
