using System;

namespace Server76.Logic
{
    /// <summary>
    /// Bits 0 to 30 are named and 0x80000000 has no member. Unlike XALGFlags, UnknownN here is bit
    /// N, e.g. Unknown17 is 0x020000.
    /// </summary>
    [Flags]
    public enum QuestFlags : uint
    {
        None                     = 0,
        StartGameEnabled         = 0x000001,
        /// <summary>
        /// Completed and Failed are separate bits, so the type alone allows both to be set at once.
        /// </summary>
        Completed                = 0x000002,
        AddIdleTopicToHello      = 0x000004,
        AllowRepeatedStages      = 0x000008,
        StartsEnabled            = 0x000010,
        DisplayedInHUD           = 0x000020,
        Failed                   = 0x000040,
        StageWait                = 0x000080,
        RunOnce                  = 0x000100,
        ExcludeFromDialogueExport = 0x000200,
        WarnOnAliasFillFailure   = 0x000400,
        Active                   = 0x000800,
        RepeatsConditions        = 0x001000,
        KeepInstance             = 0x002000,
        WantDormant              = 0x004000,
        HasDialogueData          = 0x008000,
        InstancedQuest           = 0x010000,
        Unknown17                = 0x020000,
        Unknown18                = 0x040000,
        HolotapeContainerQuest   = 0x080000,
        Unknown20                = 0x100000,
        Unknown21                = 0x200000,
        Unknown22                = 0x400000,
        Unknown23                = 0x800000,
        Unknown24                = 0x1000000,
        UsesDefaultQuestExpireTimer = 0x2000000,
        Unknown26                = 0x4000000,
        EventQuest               = 0x8000000,
        RaidQuest                = 0x10000000,
        Unknown29                = 0x20000000,
        Unknown30                = 0x40000000,
    }

    /// <summary>
    /// Displayed combines with an outcome, e.g. 3 is Displayed | Completed. Bits 3 to 7 are free.
    /// </summary>
    [Flags]
    public enum QuestObjectiveState : byte
    {
        None       = 0,
        Displayed  = 1 << 0,
        Completed  = 1 << 1,
        Failed     = 1 << 2,
    }
}
