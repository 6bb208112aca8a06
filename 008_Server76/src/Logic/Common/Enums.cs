/*
 * Declares the shared enumerations for difficulty, log channels, workshop takeover, season rewards
 * and world modes, and adds extension properties that give world modes extra names. Many members
 * are aliases declared equal to another member, so several names compile to one value. Code that
 * switches on or compares these values cannot tell aliases apart, and only the number is kept when
 * a value is stored or sent. Turning a value back into a name yields one name per value, so some
 * world-mode spellings are extension properties rather than members.
 */
namespace Server76.Logic.Common
{
    /// <summary>
    /// Byte-backed with five distinct values, 0 through 4. The aliases reuse 3 and 4, so any byte
    /// above 4 names no member and prints as its number.
    /// </summary>
    public enum DifficultyLevel : byte
    {
        Easy      = 0,
        Normal    = 1,
        Hard      = 2,
        Hardcore  = 3,
        PermDeath = 4,

        // Other spellings the callers use; DifficultyManager indexes its profiles by value.
        Nightmare = Hardcore,
        Insanity = PermDeath,
    }

    /// <summary>
    /// Int-backed with gaps in the numbering: 7 to 23, 26, 30, 32, 34 and 36 to 39 are unused. Each
    /// channel keeps the number listed, and a new channel must take an unused number so that it
    /// does not merge with an existing one.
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

        // Other spellings the callers use, each the same value as the level it names.
        ERROR = Error,
        Critical = Error,
        CRITICAL = Error,
        FatalError = Error,
        DebugError = Error,
        DebugException = Error,
        Info = Informational,
        INFO = Informational,
        info = Informational,
        Information = Informational,
        INFORMATION = Informational,
        INFORMATIONAL = Informational,
        Nfo = Informational,
        Notice = Informational,
        Normal = Informational,
        Always = Informational,
        Important = Informational,
        IMPORTANT = Informational,
        Message = Informational,
        Success = Informational,
        OK = Informational,
        Progress = Informational,
        Startup = Informational,
        Init = Informational,
        Loading = Informational,
        Default = Informational,
        General = Informational,
        Highlight = Informational,
        Notify = Informational,
        Production = Informational,
        Attention = Informational,
        /// <summary>
        /// Warning spellings share value 1 with Informational, so a message logged as Warning
        /// carries nothing that sets it apart from an ordinary informational one.
        /// </summary>
        Warning = Informational,
        Warn = Informational,
        WARNING = Informational,
        WARN = Informational,
        warning = Informational,
        warn = Informational,
        DebugWarn = Informational,
        Security = Informational,
        Access = Informational,
        Services = Informational,
        One = Informational,
        BOTH = Informational,
        ZeLogo = Informational,
        Debug = Verbose,
        DEBUG = Verbose,
        debug = Verbose,
        VERBOSE = Verbose,
        Trace = Verbose,
        TRACE = Verbose,
        TraceV = Verbose,
        Stub = Verbose,
        Stubbed = Verbose,
        STUB = Verbose,
        Todo = Verbose,
        TODO = Verbose,
        NotImplemented = Verbose,
        NOT_IMPLEMENTED = Verbose,
        NOTIMPLEMENTED = Verbose,
        NOIMPL = Verbose,
        Unimplemented = Verbose,
        Wip = Verbose,
        Fixme = Verbose,
        Dev = Verbose,
        DEV = Verbose,
        DEVEL = Verbose,
        DevDebug = Verbose,
        DEVELOPER = Verbose,
        Developer = Verbose,
        Development = Verbose,
        DevelopmentMessage = Verbose,
        DevDiagnostic = Verbose,
        LogDev = Verbose,
        tempdev = Verbose,
        Internal = Verbose,
        Unknown = Verbose,
        Pedantic = Verbose,
        More = Verbose,
        Technical = Verbose,
        Checkpoint = Verbose,
        Full = Verbose,
        Detailed = Verbose,
        Debugging = Verbose,
        DebugFull = Verbose,
        DebugVerbose = Verbose,
        FULLDEBUG = Verbose,
        ACDEBUG = Verbose,
        Diagnostic = Verbose,
        Sensitive = Verbose,
        /// <summary>
        /// None is not an off switch. It is 2, the same as Verbose, as are Unknown and STFU.
        /// </summary>
        None = Verbose,
        STFU = Verbose,
        SUBMODULE = Verbose,
        Event = Verbose,
        EVIL = Verbose,
        Zone = Verbose,
        Game = Verbose,
        Gameplay = Verbose,
        Logic = Verbose,
        Entities = Verbose,
        EncounterInfo = Verbose,
        DangerRoom = Verbose,
        DIEGETIC = Verbose,
        Art = Verbose,
        Vault = Verbose,
        Nuke = Verbose,
        Proc = Verbose,
        Profile = Verbose,
        Metrics = Verbose,
        File = Verbose,
        RADIO = Verbose,
        Wire = Verbose,
        /// <summary>
        /// From here the aliases point at the specialised channels, each resolving to that
        /// channel's number; for example, Quest, Quests and InvestigateQuests all give 41.
        /// </summary>
        PACKET = PacketLogging,
        WebTrace = HTTPLogging,
        UnhandledRequest = HTTPLogging,
        API = HTTPLogging,
        MOD = Mod,
        STORYMANAGER = StoryManager,
        Story = StoryManager,
        INSTANCE_ACTOR = InstancedCell,
        Scripting = Papyrus,
        WorldScript = Papyrus,
        SCRIPT = Papyrus,
        Script = Papyrus,
        ScriptStub = Papyrus,
        NIF = Papyrus,
        Quest = QuestLogging,
        Quests = QuestLogging,
        InvestigateQuests = QuestLogging,
        networking = NetDiagnostics,
        NetLog = NetDiagnostics,
        AI = AILogging,
        Debug1 = Verbose,
    }

    /// <summary>
    /// Whether a workshop is being taken over, as a workshop-mode receipt carries it.
    /// </summary>
    public enum TakeoverStateEnum : uint
    {
        /// <summary>
        /// Zero, the default of an unset uint, reads as inactive.
        /// </summary>
        default_Inactive = 0,
        default_OtherTakingOver = 1,
    }

    public enum SeasonRewardType
    {
        Entitlement = 0,
        Currency    = 1,

        // Item is the spelling the callers use for an entitlement; Perk is its own kind.
        Item        = Entitlement,
        /// <summary>
        /// Perk needs its explicit 2. Left implicit, it would follow Item and take Entitlement plus
        /// one, which is 1, the same value as Currency.
        /// </summary>
        Perk        = 2,
    }

    /// <summary>
    /// Byte-backed. 16 is skipped between Missions and Player_Home, so a value of 16 names no mode
    /// and prints as its number.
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

        // Server modes the callers test for that the values above do not name.
        QUICKPLAY_HALL  = 8,
        QuickPlay       = 9,
        QuickPlayNetworking = 10,
        Vault           = 11,
        Vault94         = 12,
        Atomic          = 13,
        Lobby           = 14,
        Missions        = 15,
        Player_Home     = 17,
        Quest           = 18,
        SP              = 19,
        SurvivalLeaderboard = 20,
        Challenge       = 21,
        Free            = 22,
        Hoth            = 23,
        Vegas           = 24,
        VaultTecHQ      = 25,
        existing        = 26,
        z_GNW           = 27,
        Admin           = 28,
        Story           = 29,
        Public_TestLab  = 30,

        // Other spellings the callers need as constants (a case label, default parameters). A
        // value prints with one of its names; declared here, the modes keep their own (Invalid
        // prints as Raw).
        NUCLEAR_WINTER = NuclearWinter,
        FALLOUT_SURVIVAL = Survival,
        Raw = Invalid,
    }

    /// <summary>
    /// Other spellings the callers use for the modes, as WorldTypes.Name. They are not enum
    /// members, which would change the name a mode prints with.
    /// </summary>
    public static class WorldTypeSpellings
    {
        /// <summary>
        /// A static extension block lets callers write these as if they were declared on
        /// WorldTypes. Being properties, they are not constants, so they cannot serve as case
        /// labels or default parameter values; that is why the constant spellings above are enum
        /// members.
        /// </summary>
        extension(WorldTypes)
        {
            // These names are properties, not members, so Enum.Parse and Enum.GetNames do not see
            // them. Every Babylon and Nuka spelling resolves to NuclearWinter (4), not NwTemp (3).
            public static WorldTypes Babylon => WorldTypes.NuclearWinter;
            public static WorldTypes BabylonClassic => WorldTypes.NuclearWinter;
            public static WorldTypes BabylonMatch => WorldTypes.NuclearWinter;
            public static WorldTypes BabylonProject => WorldTypes.NuclearWinter;
            public static WorldTypes NukaWorld => WorldTypes.NuclearWinter;
            public static WorldTypes Nukaworld => WorldTypes.NuclearWinter;
            // SURVIVAL differs from the member Survival only in case. Parsing the text "SURVIVAL"
            // without ignoring case therefore fails, even though this property gives 2.
            public static WorldTypes SURVIVAL => WorldTypes.Survival;
            // APPA, Primary, PvE, World and Wasteland all resolve to Adventure (1).
            public static WorldTypes APPA => WorldTypes.Adventure;
            public static WorldTypes Primary => WorldTypes.Adventure;
            public static WorldTypes PvE => WorldTypes.Adventure;
            public static WorldTypes World => WorldTypes.Adventure;
            public static WorldTypes Wasteland => WorldTypes.Adventure;
            // Vault1st maps to Private (5), not to Vault (11) or Vault94 (12).
            public static WorldTypes Vault1st => WorldTypes.Private;
        }
    }
}
