namespace Server76.Common.Common;

/// <summary>
/// Bits 0 to 7. Unknown1 is bit 0, while Unknown4 to Unknown6 match their bits.
/// </summary>
[Flags]
public enum StageIndexFlags : uint
{
    Unknown1 = 1 << 0,
    RunOnStart = 1 << 1,
    RunOnStop = 1 << 2,
    KeepInstanceData = 1 << 3,
    Unknown4 = 1 << 4,
    Unknown5 = 1 << 5,
    Unknown6 = 1 << 6,

    // A stage that completes the quest, which the bits above do not name.
    CompleteQuest = 1 << 7,

    // Other spellings the callers use.
    StartStage = RunOnStart,
    StartUp = RunOnStart,
    StartUpStage = RunOnStart,
    StartsQuest = RunOnStart,
    StartupOnly = RunOnStart,
    StartUpShutdown = RunOnStart,
    BRIGHTREDFLAG = RunOnStart,
    SHUTDOWN = RunOnStop,
    StopQuestStage = RunOnStop,
    EndData = RunOnStop,
    CompletesQuest = CompleteQuest,
    StageCompletesQuestIfZeroUpdates = CompleteQuest
}
