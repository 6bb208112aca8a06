/*
 * Plain property bags hold quest data: general settings, stages that own ordered log entries, and
 * objectives that own targets. A log entry can nest further entries in RewardRows and carries
 * condition and reward-item lists. Only HasLegendaryReward computes anything, from the entry and
 * its direct rows.
 */
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using System.Collections.Generic;

namespace Server76.Logic.ESM.Signatures
{
    using Common = Server76.Common;
    using Server76.Common.Common;

    public class QuestGeneral
    {
        public bool IsDATA { get; set; }
        public QuestFlags64 Flags64 { get; set; }
        public QuestFlags16 Flags16 { get; set; }
        public byte Priority { get; set; }
        public float DelayTime { get; set; }
        public QuestType QuestType { get; set; }
    }

    public class QuestStage
    {
        public ushort StageIndex { get; set; }
        public Common.Common.StageIndexFlags Flags { get; set; }
        public byte Unknown { get; set; }
        public List<QuestLogEntry> LogEntries { get; set; } = new();
    }

    public class QuestLogEntry
    {
        public QuestLogEntryFlags StageFlags { get; set; }
        public string? Note { get; set; }
        public string? Comments { get; set; }
        public string? LogEntry { get; set; }


        /// <summary>
        /// Nullable reward fields use null for absent, unlike LegendaryRewardList, where 0 means no
        /// list.
        /// </summary>
        public uint? NextQuest { get; set; }
        public uint? RewardForm { get; set; }
        public uint LegendaryRewardList { get; set; }
        public bool LegendaryRankRandom { get; set; }

        /// <summary>
        /// True when this entry or any direct row has a nonzero list; rows nested deeper are not
        /// checked. Example: entry list 0 with one row whose list is 5 gives true; list 0 with
        /// empty RewardRows gives false.
        /// </summary>
        public bool HasLegendaryReward => LegendaryRewardList != 0 || RewardRows.Exists(row => row.LegendaryRewardList != 0);
        /// <summary>
        /// New entries start at rank 1, not 0.
        /// </summary>
        public uint LegendaryRewardRank { get; set; } = 1;
        public uint? MessageForm { get; set; }
        public uint? XpAmountGlobal { get; set; }
        public uint? CurrencyAmountGlobal { get; set; }
        public uint? RewardCurrency { get; set; }
        public float? XpAmount { get; set; }


        /// <summary>
        /// Starts as an empty list, so the Exists call in HasLegendaryReward works unless the
        /// property is later set to null.
        /// </summary>
        public List<QuestLogEntry> RewardRows { get; set; } = new();

        public List<SubSignatures.CTDA.ConditionsStruct> Conditions { get; set; } = new();
        public List<RewardeditemStruct> RewardedItems { get; set; } = new();


    }

    public class QuestObjective
    {
        public ushort Index { get; set; }
        public QuestObjectiveFlags Flags { get; set; }
        public uint? QOTM_Glob { get; set; }
        public ushort? StageToSet { get; set; }
        public string? Notes { get; set; }
        public string? Comments { get; set; }
        public string? PBLT { get; set; }
        public string? PBRT { get; set; }
        public string? DisplayText { get; set; }
        /// <summary>
        /// Starts empty rather than null, as do the conditions of each target.
        /// </summary>
        public List<QuestObjectiveTarget> Targets { get; set; } = new();
    }

    public class QuestObjectiveTarget
    {
        public int Alias { get; set; }

        public byte? TargetFlags158 { get; set; }
        public byte? AreaFlags158 { get; set; }
        public uint? Keyword { get; set; }
        public byte[]? AreaBytes4 { get; set; }
        public List<SubSignatures.CTDA.ConditionsStruct> Conditions { get; set; } = new();
    }
}
