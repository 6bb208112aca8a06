namespace Server76.Logic.Common
{
    /// <summary>
    /// Byte values 0 to 4 follow declaration order.
    /// </summary>
    public enum DifficultyLevel : byte
    {
        Easy      = 0,
        Normal    = 1,
        Hard      = 2,
        Hardcore  = 3,
        PermDeath = 4,
    }

    /// <summary>
    /// Not contiguous: 7 to 23 and several later numbers have no member, so the values cannot be
    /// walked as a range.
    /// </summary>
    public enum LogLevel
    {
        Error               = 0,
        Informational       = 1,
        Verbose             = 2,
        PacketLogging       = 3,
        PacketErrorLogging  = 4,
        RawPacketLogging    = 5,
        FragmentAggr        = 6,
        HTTPLogging         = 24,
        QueueLogging        = 25,
        Mod                 = 27,
        ObjectTracking      = 28,
        DeepDebug           = 29,
        StoryManager        = 31,
        InstancedCell       = 33,
        Papyrus             = 35,
        idNet               = 40,
        QuestLogging        = 41,
        ScriptLog           = 42,
        NetDiagnostics      = 43,
        StoryTeller         = 44,
        Behavior            = 45,
        AILogging           = 46,
        NodeOutput          = 47,
    }

    public enum SeasonRewardType
    {
        Entitlement = 0,
        Currency    = 1,
    }

    /// <summary>
    /// Invalid is 0, so an unset WorldTypes field reads as Invalid.
    /// </summary>
    public enum WorldTypes : byte
    {
        Invalid         = 0,
        Adventure       = 1,
        Survival        = 2,
        NwTemp          = 3,
        NuclearWinter   = 4,
        Private         = 5,
        OpenCustom      = 6,
        PrivateCustom   = 7,
    }
}
