namespace Server76.Logic.ESM.Signatures
{
    /// <summary>Quest DNAM flags, bits as EsmSchemas names them.</summary>
    [Flags]
    public enum QuestFlags64 : ulong
    {
        StartGameEnabled = 1UL << 0,
        StartsEnabled = 1UL << 4,
        ExcludeFromDialogueExport = 1UL << 9,
        HasDialogueData = 1UL << 15,
        /// <summary>"Unique Instance" is off for a quest that may run more than once at a time.</summary>
        AllowMultipleInstances = 1UL << 16,
        ContainerQuest = 1UL << 19,
        UpdateShields = 1UL << 20,
    }

    [Flags]
    public enum QuestFlags16 : ushort
    {
    }

    /// <summary>QSDT log entry flags.</summary>
    [Flags]
    public enum QuestLogEntryFlags : byte
    {
        CompleteQuest = 0x1,
        FailQuest = 0x2,
        NoRepeatUnique = 0x4,
        RewardItemsInBothStoryMode = 0x8,

        Complete = CompleteQuest, CompletesQuest = CompleteQuest, QuestComplete = CompleteQuest,
        QuestCompleted = CompleteQuest, EndQuest = CompleteQuest, WriteToLog = CompleteQuest,
        QuestFailed = FailQuest,
    }

    [Flags]
    public enum QuestObjectiveFlags : uint
    {
        IsTimerObjective = 1u << 3,
    }

    [Flags]
    public enum RefAliasFlags : ulong
    {
    }
}
