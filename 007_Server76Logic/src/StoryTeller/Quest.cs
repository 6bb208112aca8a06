/*
 * Plain data classes hold a quest's configuration: named bindings, per-stage actions, combat
 * waves, and rules for respawning, placement, timers, kills, assaults, containers, map markers and
 * alias scripts. Most members are settable properties, while collections are get-only lists and
 * dictionaries that callers fill in place. Only a few members compute anything: the ToString
 * overrides, RandomStage's remaining count, the assault Valid check, and the alias-script property
 * lookups built on case-insensitive dictionaries.
 */
namespace Server76.Logic.StoryTeller;

public sealed class QuestBinding
{
    public string Name { get; set; }
    public int? AliasId { get; set; }
    public uint? FormId { get; set; }
    public int? IntValue { get; set; }
    public float? FloatValue { get; set; }

    /// <summary>
    /// The first value present wins, in the order alias, form, int, float, else "?"; for example,
    /// with AliasId null and FormId 0x1234 it prints "Name = form 0x00001234", even if IntValue is
    /// also set.
    /// </summary>
    public override string ToString() =>
        $"{Name} = {(AliasId.HasValue ? $"alias {AliasId}" : FormId.HasValue ? $"form 0x{FormId:X8}" : IntValue?.ToString() ?? FloatValue?.ToString() ?? "?")}";
}

public sealed class StageActions
{
    public List<short> CompleteObjectives { get; } = [];
    public List<short> DisplayObjectives { get; } = [];
    /// <summary>
    /// Keys and values are both uint, and a key can be present only once, so adding an existing key
    /// again replaces nothing unless the indexer is used.
    /// </summary>
    public Dictionary<uint, uint> FillAliases { get; } = [];
}

public sealed class QuestTargetPlan
{
    public int Alias { get; set; }
    /// <summary>
    /// Conditions are the CTDA condition structs from the ESM subsignature types, and the list
    /// starts empty rather than null.
    /// </summary>
    public List<ESM.SubSignatures.CTDA.ConditionsStruct> Conditions { get; set; } = [];
}

public sealed class QuestWave
{
    public string Id { get; set; }
    /// <summary>
    /// The three alias fields start at -1 and Difficulty starts at 1, so a wave built without
    /// setting them carries those values, not zero.
    /// </summary>
    public int SpawnAreaAlias { get; set; } = -1;
    public int WaveRefCollectionAlias { get; set; } = -1;
    public int BossRefCollectionAlias { get; set; } = -1;
    public uint EncounterTypeKeyword { get; set; }
    public int WaveDuration { get; set; }
    public int ActorSkew { get; set; }
    public int MaxWaveActorsOverride { get; set; }
    public int WaveType { get; set; }
    public float WaveTimeSeconds { get; set; }
    public int Difficulty { get; set; } = 1;
    public int AttackersRemainingThreshold { get; set; }
    public ushort StageToSetOnThreshold { get; set; }
    public ushort StageToSetOnLastSpawn { get; set; }
    public ushort StageToSetAtEnd { get; set; }
    public bool BossWave { get; set; }

    /// <summary>
    /// SpawnAreaAlias is printed in hex, so its default of -1 appears as "area=0xFFFFFFFF".
    /// </summary>
    public override string ToString() =>
        $"'{Id}' keyword=0x{EncounterTypeKeyword:X8} area=0x{SpawnAreaAlias:X} diff={Difficulty} endStage={StageToSetAtEnd}";
}

public sealed class QuestRespawnRule
{
    public int SpawnAreaAlias { get; set; } = -1;
    public int CollectionAlias { get; set; } = -1;
    /// <summary>
    /// Count starts at 1, and the radius range starts at 0 to 0.
    /// </summary>
    public int Count { get; set; } = 1;
    public float RadiusMin { get; set; }
    public float RadiusMax { get; set; }
    public ushort SpawnStage { get; set; }
    public List<uint> ActorBases { get; } = [];
}

public sealed class QuestCrashedSatellitePlacementRule
{
    public int SatelliteAlias { get; set; } = -1;
    public int DecalsAlias { get; set; } = -1;
    /// <summary>
    /// The offsets and the X and Y rotation min/max pairs start at fixed non-zero values, so an
    /// unconfigured rule still carries these amounts.
    /// </summary>
    public float MaxOffset { get; set; } = 50f;
    public float ZOffset { get; set; } = 130f;
    public float XMinRotation { get; set; } = 15f;
    public float XMaxRotation { get; set; } = 35f;
    public float YMinRotation { get; set; } = 5f;
    public float YMaxRotation { get; set; } = 20f;
}

public sealed class QuestPlayerInstanceContainerRule
{
    public uint StoryManagerKeyword { get; set; }
    public int TargetAlias { get; set; } = -1;
    /// <summary>
    /// Both flags start true, so only an explicit false turns them off.
    /// </summary>
    public bool ContainerIsInstanced { get; set; } = true;
    public bool SendActivePlayer { get; set; } = true;
}

public sealed class QuestMapMarkerRule
{
    public int AliasId { get; set; } = -1;
    public ushort StageToEnable { get; set; }
    public bool MarkDiscovered { get; set; }
}

public sealed class QuestOnAddPlayerActorValueRule
{
    public uint ActorValue { get; set; }
}

public sealed class QuestOnAddPlayerItemRule
{
    public uint Item { get; set; }
}

public sealed class QuestOnAddPlayerAliasRule
{
    public int ForceAlias { get; set; } = -1;
    public int CollectionAlias { get; set; } = -1;
}

public sealed class QuestItemCleanupRule
{
    public int AliasId { get; set; } = -1;
    public int CollectionAliasId { get; set; } = -1;
    public ushort DoNotCleanUpOnStage { get; set; }
}

public sealed class QuestTimedObjectiveRule
{
    public short Objective { get; set; }
    public float DurationSeconds { get; set; }
}

public sealed class QuestRandomStageRule
{
    /// <summary>
    /// Count starts at 1, and RemainingSelections treats any Count below 1 as 1.
    /// </summary>
    public int Count { get; set; } = 1;
    public ushort TurnOffStage { get; set; }
    public ushort TriggerStage { get; set; }
    public List<ushort> PossibleStages { get; } = [];

    /// <summary>
    /// How many of PossibleStages still need completing — Count minus
    /// however many are already done. 0 when TurnOffStage is already set.
    /// </summary>
    internal int RemainingSelections(Func<ushort, bool> hasStage)
    {
        // The predicate is checked before use because both the turn-off test and the count below
        // call it.
        ArgumentNullException.ThrowIfNull(hasStage);
        // A TurnOffStage of 0 skips the check entirely, so stage 0 can never end the selection.
        if (TurnOffStage != 0 && hasStage(TurnOffStage))
            return 0;
        // Distinct makes repeated stage numbers count once; with Count 2, PossibleStages {10, 20,
        // 20} and only 20 done, the result is 2 - 1 = 1. With Count 1 and both 10 and 20 done, 1 -
        // 2 = -1 clamps to 0, and with Count 0 and none done the result is 1.
        return Math.Max(0, Math.Max(1, Count) - PossibleStages.Distinct().Count(hasStage));
    }
}

public sealed class QuestInstanceLoadLocationRule
{
    public uint Location { get; set; }
    public ushort PrerequisiteStage { get; set; }
    public ushort ShutdownStage { get; set; }
    public ushort StageToSet { get; set; }
}

public sealed class QuestKillManagerRule
{
    public uint VictimKeyword { get; set; }
    public uint VictimRace { get; set; }
    public int VictimCollectionAlias { get; set; } = -1;
    /// <summary>
    /// RequiredVictims starts at 1 and the victim alias at -1.
    /// </summary>
    public int RequiredVictims { get; set; } = 1;
    public short Objective { get; set; }
    public ushort CompletionStage { get; set; }
    public bool TrackKillsImmediately { get; set; }
}

public sealed class QuestStageTimerRule
{
    public ushort StartStage { get; set; }
    public ushort CompletionStage { get; set; }
    public float DurationSeconds { get; set; }
    public bool StartOnInit { get; set; }
}

public sealed class QuestObjectMinePlacementRule
{
    public int CenterMarkerAlias { get; set; } = -1;
    public int ContainerAlias { get; set; } = -1;
    public uint CrateType { get; set; }
    public uint MineTypes { get; set; }
    public List<int> SceneMarkerAliases { get; } = [];
    /// <summary>
    /// The mine count and distance percent pairs are plain values; nothing here checks that min
    /// does not exceed max.
    /// </summary>
    public int MineCountMin { get; set; }
    public int MineCountMax { get; set; }
    public float MinDistancePercent { get; set; }
    public float MaxDistancePercent { get; set; }
}

public sealed class QuestDynamicPlacementEntry
{
    public int ObjectAlias { get; set; } = -1;
    public uint BaseObject { get; set; }
    public float XPosOffset { get; set; }
    public float YPosOffset { get; set; }
    public float ZPosOffset { get; set; }
    public float XRotOffset { get; set; }
    public float YRotOffset { get; set; }
    public float ZRotOffset { get; set; }
    public bool IsLocalOffset { get; set; }
    public bool IsRandomOffset { get; set; }
    public bool CreateTemporaryBaseObject { get; set; }
}

public sealed class QuestDynamicPlacementRule
{
    public int CenterMarkerAlias { get; set; } = -1;
    /// <summary>
    /// Entries is get-only, so callers add placement entries to this one list instead of replacing
    /// it.
    /// </summary>
    public List<QuestDynamicPlacementEntry> Entries { get; } = [];
}

public sealed class QuestAssaultRule
{
    /// <summary>Stage set when the attackers are dead.</summary>
    public ushort AttackersDeadStage { get; set; }

    /// <summary>Stage set when the defenders are dead.</summary>
    public ushort DefendersDeadStage { get; set; }

    public List<uint> AttackerAliases { get; } = [];
    public List<uint> DefenderAliases { get; } = [];

    /// <summary>Nothing to track unless at least one side has both a stage and members.</summary>
    public bool Valid => (AttackersDeadStage != 0 && AttackerAliases.Count > 0)
        || (DefendersDeadStage != 0 && DefenderAliases.Count > 0);
}

/// <summary>One challenge row: the button, the item and specials to check, and the outcome.</summary>
public sealed record ChallengeRow(int Button, uint ItemToCheck, int ItemCountNeeded,
    uint SpecialToCheck, uint SpecialGlobal, int StageOnPass, uint PassMessage, uint FailMessage);

/// <summary>
/// Scripts attached to one quest alias.
/// </summary>
public sealed class QuestAliasScript
{
    /// <summary>
    /// int.MinValue serves as the starting PlayerCauserType, and RequiresPlayerCauser reads it as
    /// not requiring the player.
    /// </summary>
    public const int PlayerCauserUnset = int.MinValue;

    public string Name { get; set; }

    public ushort StageToSet { get; set; }

    public ushort RemainingStage { get; set; }
    public ushort PreReqStage { get; set; }
    public ushort TurnOffStage { get; set; }

    public float TargetDistance { get; set; }

    public bool DistanceGreaterThan { get; set; }

    public bool DistanceWatchRequiresTransition { get; set; }

    public bool LocationWatchRequiresTransition { get; set; }

    public bool LocationWatchOnExit { get; set; }

    public List<uint> WatchedForms { get; } = [];

    public uint KeywordToSend { get; set; }

    public int TargetAliasId { get; set; } = -1;
    public int ObjectiveToComplete { get; set; }
    public ushort StageToShowObjective { get; set; }

    public List<uint> WatchedLocations { get; } = [];

    public int MenuItemTarget { get; set; } = -1;

    public List<ChallengeRow> ChallengeRows { get; } = [];

    public List<uint> CauserForms { get; } = [];
    public List<int> CauserAliases { get; } = [];
    public List<uint> CauserFactions { get; } = [];
    public int PlayerCauserType { get; set; } = PlayerCauserUnset;

    /// <summary>
    /// All four property maps compare keys with OrdinalIgnoreCase, so "TrackDeath" and "trackdeath"
    /// are the same key, and adding both casings collides.
    /// </summary>
    public Dictionary<string, int> IntProperties { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, uint> ObjectProperties { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> AliasProperties { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, bool> BoolProperties { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null name returns the fallback rather than reaching TryGetValue, which would throw
    /// ArgumentNullException on a null key; a missing key also returns the fallback.
    /// </summary>
    public int IntValue(string name, int fallback = 0) =>
        name is not null && IntProperties.TryGetValue(name, out var value) ? value : fallback;

    public bool BoolValue(string name, bool fallback = false) =>
        name is not null && BoolProperties.TryGetValue(name, out var value) ? value : fallback;
    public int ObjectiveIndex { get; set; } = -1;
    public int SpawnMapCenterAlias { get; set; } = -1;

    public bool HitByAnyAttacker { get; set; }

    /// <summary>
    /// Only a positive PlayerCauserType gives true; the unset value, zero and negative values all
    /// give false.
    /// </summary>
    public bool RequiresPlayerCauser => PlayerCauserType is not int.MinValue && PlayerCauserType > 0;

    /// <summary>
    /// This looks only at the three causer lists; PlayerCauserType does not count as a filter here.
    /// </summary>
    public bool HasCauserFilter => CauserAliases.Count > 0 || CauserFactions.Count > 0 || CauserForms.Count > 0;

    /// <summary>0 = none.</summary>
    public uint MessageToShow { get; set; }

    /// <summary>
    /// Absent keys fall back to 0 for minimumCount and -1 for groupIndex.
    /// </summary>
    public int MinimumCount => IntValue("minimumCount");

    public int GroupIndex => IntValue("groupIndex", -1);

    /// <summary>
    /// TrackDeath defaults to true when the key is missing, while StartsDead and PreferFurniture
    /// default to false, so only death tracking needs an explicit false to disable it.
    /// </summary>
    public bool TracksDeath => BoolValue("TrackDeath", true);

    public bool StartsDead => BoolValue("StartsDead");

    public bool PrefersFurniture => BoolValue("PreferFurniture");

    /// <summary>
    /// RequiredAmount starts at 1, unlike MinimumCount, which reads 0 when its property is missing.
    /// </summary>
    public int RequiredAmount { get; set; } = 1;

    /// <summary>
    /// Only the name and the three stage fields are printed, so two scripts differing elsewhere can
    /// print the same text.
    /// </summary>
    public override string ToString() =>
        $"{Name} StageToSet={StageToSet} PreReq={PreReqStage} TurnOff={TurnOffStage}";
}
