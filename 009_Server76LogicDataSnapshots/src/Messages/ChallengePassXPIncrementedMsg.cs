using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages
{
    public class CurrencyReward : ObjectToStringBase
    {
        public uint Currency { get; set; }
        public byte Amount { get; set; }

        public CurrencyReward(BitStream reader)
        {
            Currency = reader.ReadUInt32();
            Amount = reader.ReadByte();
        }

        public CurrencyReward()
        {
            
        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteUInt32(Currency);
            writer.WriteByte(Amount);
        }
    }

    public class EntitlementReward : ObjectToStringBase
    {
        public uint LevelIndex { get; set; }
        public uint EntitlementID { get; set; }

        public EntitlementReward(BitStream reader)
        {
            LevelIndex = reader.ReadUInt32();
            EntitlementID = reader.ReadUInt32();
        }

        public EntitlementReward()
        {

        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteUInt32(LevelIndex);
            writer.WriteUInt32(EntitlementID);
        }
    }

    [MessageTypeId(MessageType.ChallengePassXPIncrementedMsg)]
    public class ChallengePassXPIncrementedMsg : BaseGameNetworkMessage
    {
        public uint Delta { get; set; }
        public uint Level { get; set; }
        public uint XP { get; set; }
        public string Season { get; set; }
        public ushort CurrencyRewardsSize { get; set; }
        public ushort EntitlementRewardsSize { get; set; }
        public List<CurrencyReward> CurrencyRewards { get; set; } = new List<CurrencyReward>();
        public List<EntitlementReward> EntitlementRewards { get; set; } = new List<EntitlementReward>();

        public ChallengePassXPIncrementedMsg(BitStream reader) : base(reader)
        {
            Delta = reader.ReadUInt32();
            Level = reader.ReadUInt32();
            XP = reader.ReadUInt32();
            Season = reader.ReadCString();
            CurrencyRewardsSize = reader.ReadUInt16();
            for (int i = 0; i < CurrencyRewardsSize; ++i)
            {
                CurrencyRewards.Add(new CurrencyReward(reader));
            }
            EntitlementRewardsSize = reader.ReadUInt16();
            for (int i = 0; i < EntitlementRewardsSize; ++i)
            {
                EntitlementRewards.Add(new EntitlementReward(reader));
            }
        }

        public ChallengePassXPIncrementedMsg()
        {
            
        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(Delta);
            writer.WriteUInt32(Level);
            writer.WriteUInt32(XP);
            writer.WriteCString(Season, 64);
            writer.WriteUInt16((ushort)CurrencyRewards.Count);
            foreach (CurrencyReward x in CurrencyRewards)
            {
                x.WriteBytes(writer);
            }
            writer.WriteUInt16((ushort)EntitlementRewards.Count);
            foreach (EntitlementReward y in EntitlementRewards)
            {
                y.WriteBytes(writer);
            }
            return writer.GetBytes();
        }
    }
}
