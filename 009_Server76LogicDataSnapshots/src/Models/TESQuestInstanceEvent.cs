/*
 * Carries one quest-instance update as a bit-packed record. It holds event type, quest key, flags,
 * stage data and a time manager, then alias, global-value and text-variable lists, rewards,
 * currency and trailing flags. The reading constructor consumes fields in the same order
 * WriteBytes emits them, and each nested type reads or writes itself from the shared stream.
 * Counts read from the stream are kept in their own properties, but WriteBytes takes counts from
 * the lists themselves, so after editing a list only the list needs updating.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.Data.Snapshots.Models
{
    public class TESQuestInstanceEvent : ObjectToStringBase
    {
        public TESQuestInstanceEventType TESQuestInstanceEventType { get; set; }
        public QuestKey questKey { get; set; }
        public QuestFlags Flags { get; set; }
        public uint CurrentRadiantID { get; set; }
        public ushort Stage { get; set; }
        public byte StageItem { get; set; }
        public ushort LastValidLogStage { get; set; }
        public byte LastValidLogStageItem { get; set; }
        public NetworkedTimeManager timeManager { get; set; }
        /// <summary>
        /// Set only by the reading constructor; WriteBytes writes aliasArray.Count instead, and the
        /// same holds for the other two size properties.
        /// </summary>
        public byte aliasArraySize { get; set; }
        public byte globalValArraySize { get; set; }
        public byte textVarValArraySize { get; set; }
        public bool IsExistingInstance { get; set; }
        public List<Alias> aliasArray { get; set; }
        public List<GlobalValue> globalValArray { get; set; }
        public List<TextVarVal> TextVarValArray { get; set; }
        public uint totalXPRewarded { get; set; }
        public byte numberOfRewardItems { get; set; }
        public List<RewardItem> RewardItems { get; set; }
        public List<CurrencyItem> CurrencyItems { get; set; }
        public uint OptionalRefHandle { get; set; }
        public uint Reserved1 { get; set; }
        public bool Reserved2 { get; set; }

        public bool ShowFanfare { get; set; }

        /// <summary>
        /// Starts with empty lists and fresh nested objects so WriteBytes can run without meeting a
        /// null; the counts and scalar fields stay zero.
        /// </summary>
        public TESQuestInstanceEvent()
        {
            CurrencyItems = new List<CurrencyItem>();
            RewardItems = new List<RewardItem>();
            TextVarValArray = new List<TextVarVal>();
            globalValArray = new List<GlobalValue>();
            aliasArray = new List<Alias>();
            questKey = new QuestKey();
            timeManager = new NetworkedTimeManager();
        }
        public TESQuestInstanceEvent(BitStream reader)
        {
            // The event type width is derived from a maximum value of 16 and must equal the width
            // used in WriteBytes.
            TESQuestInstanceEventType = (TESQuestInstanceEventType)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(16, 23));
            questKey = new QuestKey(reader);
            Flags = (QuestFlags)reader.ReadUInt32();
            CurrentRadiantID = reader.ReadUInt32();
            Stage = reader.ReadUInt16();
            StageItem = reader.ReadByte();
            LastValidLogStage = reader.ReadUInt16();
            LastValidLogStageItem = reader.ReadByte();
            timeManager = new NetworkedTimeManager(reader);
            // All three counts come before any list contents, so the lists are read back
            // afterwards in alias, global, text-variable order.
            aliasArraySize = reader.ReadByte();
            globalValArraySize = reader.ReadByte();
            textVarValArraySize = reader.ReadByte();
            aliasArray = new List<Alias>(aliasArraySize);
            globalValArray = new List<GlobalValue>(globalValArraySize);
            TextVarValArray = new List<TextVarVal>(textVarValArraySize);
            for (int i = 0; i < aliasArraySize; i++)
            {
                aliasArray.Add(new Alias(reader));
            }
            for (int i = 0; i < globalValArraySize; i++)
            {
                globalValArray.Add(new GlobalValue(reader));
            }
            for (int i = 0; i < textVarValArraySize; i++)
            {
                TextVarValArray.Add(new TextVarVal(reader));
            }
            OptionalRefHandle = reader.ReadUInt32();
            // XP uses a width derived from a maximum of 30000, unlike the full 32-bit fields
            // around it.
            totalXPRewarded = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(30000, 23));
            // The reward item count occupies 7 bits, so it lies between 0 and 127.
            numberOfRewardItems = reader.ReadByte(7);
            RewardItems = new List<RewardItem>(numberOfRewardItems);
            for (int i = 0; i < numberOfRewardItems; i++)
            {
                RewardItems.Add(new RewardItem(reader));
            }
            // The currency count occupies 4 bits, so it lies between 0 and 15; it is stored in a
            // uint property declared after this constructor.
            numberOfCurrencyItems = reader.ReadByte(4);
            CurrencyItems = new List<CurrencyItem>((int)numberOfCurrencyItems);
            for (int i = 0; i < numberOfCurrencyItems; i++)
            {
                CurrencyItems.Add(new CurrencyItem(reader));
            }
            Reserved1 = reader.ReadUInt32();
            // Reserved2 and ShowFanfare are single bits that close the record.
            Reserved2 = reader.ReadBit();
            ShowFanfare = reader.ReadBit();
        }
        public uint numberOfCurrencyItems { get; set; }

        public override string ToString()
        {
            return Server76.Logic.Common.ObjectToString.ToString(this);
        }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt((uint)TESQuestInstanceEventType, Exponents.GetBitSizeForMaxValue(16, 23));
            questKey.WriteBytes(bs);
            bs.WriteUInt32((uint)Flags);
            bs.WriteUInt32(CurrentRadiantID);
            bs.WriteUInt16(Stage);
            bs.WriteByte(StageItem);
            bs.WriteUInt16(LastValidLogStage);
            bs.WriteByte(LastValidLogStageItem);
            timeManager.WriteBytes(bs);

            // Each count is the list's Count cast to byte, so a list above 255 entries would wrap
            // to its low eight bits.
            bs.WriteByte((byte)aliasArray.Count);
            bs.WriteByte((byte)globalValArray.Count);
            bs.WriteByte((byte)TextVarValArray.Count);

            for (int i = 0; i < aliasArray.Count; i++)
            {
                aliasArray[i].WriteBytes(bs);
            }
            for (int i = 0; i < globalValArray.Count; i++)
            {
                globalValArray[i].WriteBytes(bs);
            }
            for (int i = 0; i < TextVarValArray.Count; i++)
            {
                TextVarValArray[i].WriteBytes(bs);
            }
            bs.WriteUInt32(OptionalRefHandle);
            bs.WriteUInt(totalXPRewarded, Exponents.GetBitSizeForMaxValue(30000, 23));

            // Only counts up to 127 survive the 7-bit field, and only up to 15 for the 4-bit
            // currency count below. The item loops still write every entry, so the lists must stay
            // within those sizes for the reader to stay in step.
            bs.WriteByte((byte)RewardItems.Count, 7);
            for (int i = 0; i < RewardItems.Count; i++)
            {
                RewardItems[i].WriteBytes(bs);
            }
            bs.WriteByte((byte)CurrencyItems.Count, 4);
            for (int i = 0; i < CurrencyItems.Count; i++)
            {
                CurrencyItems[i].WriteBytes(bs);
            }
            bs.WriteUInt32(Reserved1);
            bs.WriteBit(Reserved2);
            bs.WriteBit(ShowFanfare);
        }
    }
}
