/*
 * Runs a raid mission made of wings that are played one after another. Init reads the quest's
 * script tables for rewards, per-difficulty timers and briefing scenes, a respite room, and the
 * Zones rows that match the subclass's Plans, then resolves their aliases to references and starts
 * the briefing. When the briefing ends, wings are readied in table order. A wing's entry button
 * enters it, either into a paused respite room or straight into a fight of encounter waves.
 * OnActorDeath, Tick and SkipWing shrink the wing's enemy sets, and an empty wing with no pending
 * sub-waves readies the next wing or completes the mission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Subclasses supply the zone plans and the marker ref type, and may override the hooks for
/// markers, default keywords, kill bookkeeping and wave size. currentZone indexes the zones list
/// and stays -1 until the briefing ends.
/// </summary>
public abstract class V96MissionBase : VaultMissionBase
{
    /// <summary>
    /// Only Zones rows whose ZoneName matches a plan's Name, ignoring case, become wings, and the
    /// order of the rows sets the order of the wings.
    /// </summary>
    protected abstract IReadOnlyList<ZonePlan> Plans { get; }
    /// <summary>
    /// Init passes this, together with the fixed interior location, to ResolveLocationMarker to
    /// obtain qpRoot.
    /// </summary>
    protected abstract uint InstanceEnableMarkerRefType { get; }
    /// <summary>
    /// The empty default makes PointEnemyMarkers return without filling any alias.
    /// </summary>
    protected virtual IReadOnlyList<uint> EnemyMarkerAliases(bool preFight) => [];
    /// <summary>
    /// Used only when a configured wave has no keyword of its own; returning 0 makes StartWave skip
    /// that wave.
    /// </summary>
    protected virtual uint DefaultWaveKeyword(int zone, QuestWave wave) => 0;

    /// <summary>
    /// If ClearedStage is 0, clearing that wing completes the mission even when more wings follow.
    /// If PreObjective is 0, an EncounterWaveControl property counts as an ordinary wave.
    /// </summary>
    protected sealed record ZonePlan(string Name, short EnterObjective, short ClearObjective, ushort ClearedStage = 0,
        short PreObjective = 0);

    private readonly List<Zone> zones = new();
    /// <summary>
    /// Keys are reward names, optionally followed by "_" and a difficulty name, and are matched
    /// without regard to case.
    /// </summary>
    private readonly Dictionary<string, ushort> rewardStages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// initialTimerGlobals and briefingScenes are indexed by difficulty in the order of the
    /// DifficultyModes rows, and a 0 entry means nothing was authored.
    /// </summary>
    private readonly List<uint> initialTimerGlobals = new();
    private readonly List<uint> briefingScenes = new();
    private readonly List<WaveRun> waveRuns = new();
    /// <summary>
    /// Maps each spawned enemy to the run that spawned it, so a death can be routed to its wave.
    /// OnActorDeath and Tick remove the entry.
    /// </summary>
    private readonly Dictionary<uint, WaveRun> enemyWave = new();
    private QuestPlan? plan;

    protected const uint Vault96InteriorLocation = 0x0041F806u;

    /// <summary>
    /// Returns 0 for an index outside the list. For example, difficulty 3 with only two
    /// DifficultyModes rows yields 0, and callers treat 0 as not authored.
    /// </summary>
    private static uint At(List<uint> list, int index) => index >= 0 && index < list.Count ? list[index] : 0;

    /// <summary>
    /// Uses the scene authored for the current difficulty and falls back to DefaultBriefingScene
    /// when that entry is 0 or absent.
    /// </summary>
    protected override uint BriefingSceneId =>
        At(briefingScenes, Difficulty) is var authored && authored != 0 ? authored : DefaultBriefingScene;

    private int currentZone = -1;
    /// <summary>
    /// A negative value means no countdown is running; a value of 0 or more counts down seconds in
    /// Tick before the current wing is cleared.
    /// </summary>
    private double emptyZoneTimer = -1;
    /// <summary>
    /// These refs are resolved from the respite aliases and stay 0 when the aliases do not resolve.
    /// </summary>
    private uint respiteExitButton, respiteEntryDoor;
    private int respiteEntryDoorAlias = -1, respiteExitButtonAlias = -1;
    private ushort respitePauseStart, respitePauseEnd;

    private sealed class Zone
    {
        public string Name = "";
        public int Index;
        public ZonePlan Plan = null!;
        public readonly List<int> EntryButtonAliases = new();
        public readonly List<int> EntryDoorAliases = new();
        public int ControlRoomButtonAlias = -1;
        public int ControlRoomDoorAlias = -1;
        public readonly List<uint> EntryButtons = new();
        public readonly List<uint> EntryDoors = new();
        public uint ControlRoomButton, ControlRoomDoor;
        public ushort ReadyStage, PressedStage;
        /// <summary>
        /// Holds indices into the plan's ConfiguredEncounterWaves with duplicates removed; PreWave
        /// stays -1 when the wing has no pre-entry wave.
        /// </summary>
        public readonly List<int> Waves = new();
        public int PreWave = -1;
        public uint TimeExtensionStandard, TimeExtensionExpert;
        public string RewardName = "";
        public bool IsRespite;
        /// <summary>
        /// The flags move forward in this order: Ready in MakeReady, Entered in EnterZone,
        /// InRespite only for the respite wing, Fighting in StartFight, and Cleared in ClearZone.
        /// </summary>
        public bool Ready, Entered, InRespite, Fighting, Cleared;
        /// <summary>
        /// These sets hold entity ids of spawned actors, for the main fight and for the pre-entry
        /// fight respectively.
        /// </summary>
        public readonly HashSet<uint> Enemies = new();
        public readonly HashSet<uint> PreEnemies = new();
    }

    /// <summary>
    /// Each started wave gets one WaveRun. The first spawn happens at once, and SubwavesLeft counts
    /// the further spawns of PerSubwave actors. Points is null when no spawn furniture qualified.
    /// </summary>
    private sealed class WaveRun
    {
        public Zone Zone = null!;
        public QuestWave Wave = null!;
        public Vector3 Center;
        public List<Vector3>? Points;
        public int PerSubwave;
        public int SubwavesLeft;
        public double Interval;
        public double NextSubwave;
        public bool Pre;
        public readonly HashSet<uint> Alive = new();
    }

    public override void Init()
    {
        // Plans must be readable here, because ReadScriptTables filters the Zones rows against
        // them.
        base.Init();
        qpRoot = PowerPlantMaster.ResolveLocationMarker(worldState, Vault96InteriorLocation,
            InstanceEnableMarkerRefType);
        plan = StoryTellerManager.PlanFor(questIndex, getQuest, worldState.DataService);
        ReadScriptTables();
        // The death handler is subscribed before any wave can spawn, so no kill is missed.
        worldState.EventService.SubscribeActorDeath(OnActorDeath);
        // If BeginRaid fails, Init stops with the tables read but no references resolved and no
        // briefing started.
        if (!BeginRaid()) return;
        ResolveZoneRefs();
        RunBriefing(20);
        Logging.Info(
            $"{GetType().Name} started with root 0x{qpRoot:X8}, instance 0x{instanceid:X8}: {zones.Count} wings " +
            $"({string.Join(", ", zones.Select(z => z.Name))}).");
    }

    /// <summary>
    /// Collects every property with the given name, ignoring case, across all of the quest's
    /// scripts, and yields nothing when the adapter is absent. Callers read only the first match.
    /// </summary>
    protected IEnumerable<VmadPropertyStruct> ScriptProperties(string name) =>
        (getQuest?.Virtualmachineadapter?.Scripts ?? new List<ScriptStruct>())
        .SelectMany(s => s.Properties ?? new List<VmadPropertyStruct>())
        .Where(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns an array-of-structs property into one member list per element. A null property yields
    /// no rows, and a null element yields an empty list.
    /// </summary>
    protected static IEnumerable<List<VmadPropertyStruct>>
        Rows(VmadPropertyStruct? property) =>
        (property?.Data?.ScriptArray ?? new List<ScriptpropertiesStruct>())
        .Select(r => r?.Properties ?? new List<VmadPropertyStruct>());

    protected static VmadPropertyStruct? Field(List<VmadPropertyStruct> row, string name) =>
        row.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The fallback is used only when the field is absent from the row.
    /// </summary>
    protected static int IntOf(List<VmadPropertyStruct> row, string name, int fallback = -1) =>
        Field(row, name) is { } f ? f.Data!.Int32Data : fallback;

    /// <summary>
    /// Returns -1 when the field or its object is missing, and callers treat -1 as "no alias".
    /// </summary>
    private static int AliasOf(List<VmadPropertyStruct> row, string name) =>
        Field(row, name)?.Data?.ObjectData is { } o ? o.Alias : -1;

    protected static uint FormOf(List<VmadPropertyStruct> row, string name) =>
        Field(row, name)?.Data?.ObjectData?.FormID ?? 0u;

    protected static string StringOf(List<VmadPropertyStruct> row, string name) =>
        Field(row, name)?.Data?.LenStringData;

    private void ReadScriptTables()
    {
        foreach (var row in Rows(ScriptProperties("MissionRewardData").FirstOrDefault()))
        {
            string name = StringOf(row, "MissionRewardName");
            int stage = IntOf(row, "MissionRewardStage", 0);
            // Rows with an empty name or a stage of 0 or less are ignored, and a later row with
            // the same name overwrites an earlier one.
            if (!string.IsNullOrEmpty(name) && stage > 0) rewardStages[name] = (ushort)stage;
        }

        foreach (var row in Rows(ScriptProperties("DifficultyModes").FirstOrDefault()))
        {
            // Both lists get an entry for every row, even when it is 0, so that position keeps
            // matching the difficulty index.
            initialTimerGlobals.Add(FormOf(row, "MissionTimerInitial"));
            briefingScenes.Add(FormOf(row, "MissionBriefingScene"));
        }

        // Only the first RespiteZones row is read.
        var respiteZones = Rows(ScriptProperties("RespiteZones").FirstOrDefault()).FirstOrDefault();
        if (respiteZones != null)
        {
            respiteEntryDoorAlias = AliasOf(respiteZones, "RespiteZoneEntryDoor");
            // Negative stages clamp to 0, and 0 means the stage is never set.
            respitePauseStart = (ushort)Math.Max(0,
                IntOf(respiteZones, "RespitePauseStartStageToSet", 0));
            respitePauseEnd = (ushort)Math.Max(0,
                IntOf(respiteZones, "RespitePauseEndStageToSet", 0));
            respiteExitButtonAlias = AliasOf(respiteZones, "RespiteZoneExitButton");
        }

        foreach (var row in Rows(ScriptProperties("Zones").FirstOrDefault()))
        {
            string name = StringOf(row, "ZoneName");
            var plan = Plans.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (plan == null) continue;
            // Index is the wing's position in the zones list, not its row number, because
            // unmatched rows are skipped. ClearZone relies on Index + 1 to find the next wing.
            var zone = new Zone { Name = name, Index = zones.Count, Plan = plan };
            // Up to two buttons and two doors are read, and missing aliases (-1) are dropped.
            zone.EntryButtonAliases.AddRange(new[]
                    { AliasOf(row, "EntryDoorToggleButton"), AliasOf(row, "EntryDoorToggleButton02") }
                .Where(a => a >= 0));
            zone.EntryDoorAliases.AddRange(new[] { AliasOf(row, "EntryDoor"), AliasOf(row, "EntryDoor02") }
                .Where(a => a >= 0));
            zone.ControlRoomButtonAlias = AliasOf(row, "ControlRoomDoorToggleButton");
            zone.ControlRoomDoorAlias = AliasOf(row, "ControlRoomDoor");
            int ready = IntOf(row, "EntryDoorToggleButtonReadyStage", 0);
            int pressed = IntOf(row, "EntryDoorToggleButtonPressedStage", 0);
            // A row with no entry button but with a control room button uses that button, and its
            // door if any, as the entry. It then clears the control room aliases and takes the
            // ready and pressed stages from the ControlRoom fields instead.
            if (zone.EntryButtonAliases.Count == 0 && zone.ControlRoomButtonAlias >= 0)
            {
                zone.EntryButtonAliases.Add(zone.ControlRoomButtonAlias);
                if (zone.ControlRoomDoorAlias >= 0) zone.EntryDoorAliases.Add(zone.ControlRoomDoorAlias);
                zone.ControlRoomButtonAlias = zone.ControlRoomDoorAlias = -1;
                ready = IntOf(row, "ControlRoomDoorToggleButtonReadyStage", 0);
                pressed = IntOf(row, "ControlRoomDoorToggleButtonPressedStage", 0);
            }

            zone.ReadyStage = (ushort)Math.Max(0, ready);
            zone.PressedStage = (ushort)Math.Max(0, pressed);
            // The wing is the respite wing when the respite entry door alias is among its entry
            // doors.
            zone.IsRespite = respiteEntryDoorAlias >= 0 && zone.EntryDoorAliases.Contains(respiteEntryDoorAlias);
            zone.TimeExtensionStandard = FormOf(row, "MissionTimeExtension_Standard");
            zone.TimeExtensionExpert = FormOf(row, "MissionTimeExtension_Expert");
            zone.RewardName = StringOf(row, "EntryDoorToggleButtonPressedRewardName");
            // Every Int32 property whose name begins with EncounterWave is a wave index. For
            // example, EncounterWave01=4, EncounterWave02=4 and EncounterWaveControl=7 in a plan
            // without a PreObjective give Waves [4, 7].
            foreach (var mob in row.Where(p =>
                         p.Propertyname?.StartsWith("EncounterWave", StringComparison.OrdinalIgnoreCase) == true &&
                         p.Propertytype == VMADType.Int32))
            {
                int wave = mob.Data!.Int32Data;
                if (plan.PreObjective != 0 && mob.Propertyname.Equals("EncounterWaveControl", StringComparison.OrdinalIgnoreCase))
                    zone.PreWave = wave;
                else if (!zone.Waves.Contains(wave)) zone.Waves.Add(wave);
            }

            zones.Add(zone);
        }
    }

    protected virtual uint DefaultBriefingScene => 0;

    private void ResolveZoneRefs()
    {
        // Aliases that resolve to 0 are dropped from the button and door lists. Clearing the lists
        // first lets this run again without adding duplicates.
        respiteExitButton = AuthoredAliasRef(respiteExitButtonAlias);
        respiteEntryDoor = AuthoredAliasRef(respiteEntryDoorAlias);
        foreach (var zone in zones)
        {
            zone.EntryButtons.Clear();
            zone.EntryButtons.AddRange(zone.EntryButtonAliases.Select(AuthoredAliasRef).Where(r => r != 0));
            zone.EntryDoors.Clear();
            zone.EntryDoors.AddRange(zone.EntryDoorAliases.Select(AuthoredAliasRef).Where(r => r != 0));
            zone.ControlRoomButton = AuthoredAliasRef(zone.ControlRoomButtonAlias);
            zone.ControlRoomDoor = AuthoredAliasRef(zone.ControlRoomDoorAlias);
        }
    }

    /// <summary>
    /// Reads the global authored for the difficulty and passes a second value alongside it: 900 for
    /// difficulty 2 and 1200 for any other difficulty.
    /// </summary>
    protected override float InitialSeconds(int difficulty) =>
        Global(At(initialTimerGlobals, difficulty), difficulty == 2 ? 900 : 1200);

    protected override void OpenBriefingBulkheads()
    {
        // Prefers the quest record as read from the ESM and falls back to getQuest. It opens the
        // gate of every ref alias whose name contains both "GearRoom" and "Bulkhead".
        foreach (var alias in (worldState.ESM?.GetRawTyped<QUST>(questFormID, "QUST") ?? getQuest).RefAliases
                     .Where(a => a.Name?.Contains("GearRoom", StringComparison.OrdinalIgnoreCase) == true
                                 && a.Name.Contains("Bulkhead", StringComparison.OrdinalIgnoreCase)))
        {
            RemoveInstancedGate(AuthoredAliasRef((int)alias.Id), "gear-room bulkhead");
        }
    }

    protected override void OnBriefingEnded()
    {
        // When no Zones row matched a plan, the mission completes as soon as the briefing ends.
        if (zones.Count == 0)
        {
            Logging.Warn($"{GetType().Name}: no Zones[] rows matched the mission plan; completing the mission.");
            CompleteMission();
            return;
        }

        MakeReady(0);
    }

    private void MakeReady(int index)
    {
        currentZone = index;
        var zone = zones[index];
        zone.Ready = true;
        if (zone.ReadyStage != 0) story?.SetStage(zone.ReadyStage);
        // If the pre-entry wave spawns enemies at once, its objective is shown and the enter
        // objective waits until OnActorDeath reports the pre-fight won. If nothing is alive yet,
        // the enter objective is shown directly.
        if (zone.PreWave >= 0 && StartWave(zone, zone.PreWave, true) is { } preRun && zone.PreEnemies.Count > 0)
        {
            PointEnemyMarkers(zone.PreEnemies, true);
            ShowObjective(zone.Plan.PreObjective);
            Logging.Info($"{GetType().Name}: {zone.Name} pre-entry fight, {zone.PreEnemies.Count} enemies.");
            return;
        }

        ShowObjective(zone.Plan.EnterObjective);
        Logging.Info($"{GetType().Name}: wing {index} ({zone.Name}) is ready (stage {zone.ReadyStage}).");
    }

    protected override bool AllowsVaultButton(uint authoredButton)
    {
        // The first wing that lists the button decides. An entry button is allowed once the wing
        // is entered, or when it is ready with no pre-enemies left; a control room button is
        // allowed only after entering.
        foreach (var z in zones)
        {
            if (z.EntryButtons.Contains(authoredButton))
                return z.Entered || (z.Ready && z.PreEnemies.Count == 0);
            if (z.ControlRoomButton == authoredButton) return z.Entered;
        }

        // The respite exit is allowed only while some wing is in respite, and any other button is
        // allowed.
        if (authoredButton == respiteExitButton && respiteExitButton != 0) return zones.Any(z => z.InRespite);
        return true;
    }

    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        if (tesObject == null || !IsRunning || Ended)
        {
            base.HandleActivation(tesObject, interactingActor);
            return;
        }

        // Only the current wing is checked, using the normalized entity id.
        uint entity = Normalize(tesObject.EntityId);
        if (currentZone >= 0 && currentZone < zones.Count)
        {
            var zone = zones[currentZone];
            if (!zone.Entered && zone.Ready && zone.PreEnemies.Count == 0 && zone.EntryButtons.Contains(entity))
            {
                // Entry and respite-exit presses return early and do not reach the base handler. A
                // control room press opens its door and still falls through to the base handler.
                EnterZone(zone);
                return;
            }

            if (zone.InRespite && entity == respiteExitButton)
            {
                LeaveRespite(zone);
                return;
            }

            if (zone.Entered && zone.ControlRoomButton != 0 && entity == zone.ControlRoomButton)
                RemoveInstancedGate(zone.ControlRoomDoor, $"{zone.Name} control room");
        }

        base.HandleActivation(tesObject, interactingActor);
    }

    private void EnterZone(Zone zone)
    {
        zone.Entered = true;
        if (zone.PressedStage != 0) story?.SetStage(zone.PressedStage);
        CompleteObjective(zone.Plan.EnterObjective);
        PayZoneReward(zone);
        // Difficulty 2 uses the expert extension, and every other difficulty uses the standard
        // one.
        ExtendTimer(Global(Difficulty == 2 ? zone.TimeExtensionExpert : zone.TimeExtensionStandard), $"{zone.Name} entered");
        // In the respite wing only the respite entry door opens and the clock pauses. The wing's
        // other entry doors and its fight wait for LeaveRespite.
        if (zone.IsRespite)
        {
            RemoveInstancedGate(respiteEntryDoor, "respite entry");
            zone.InRespite = true;
            if (respitePauseStart != 0) story?.SetStage(respitePauseStart);
            PauseTimer();
            ShowObjective(395, 396);
            Logging.Info($"{GetType().Name}: team in the respite room before {zone.Name}; clock paused.");
        }
        else
        {
            foreach (uint d in zone.EntryDoors) RemoveInstancedGate(d, $"{zone.Name} entry");
            StartFight(zone);
        }
    }

    private void LeaveRespite(Zone zone)
    {
        zone.InRespite = false;
        if (respitePauseEnd != 0) story?.SetStage(respitePauseEnd);
        CompleteObjective(395, 396);
        ResumeTimer();
        // The respite entry door was already opened in EnterZone, so it is skipped here.
        foreach (uint d in zone.EntryDoors.Where(d => d != respiteEntryDoor))
            RemoveInstancedGate(d, $"{zone.Name} entry");
        var exit = worldState.DataService.Get<REFR>(respiteExitButton);
        // Every reference linked from the exit button is opened as well.
        if (exit?.Linkedreferences is { } links)
            foreach (var link in links) RemoveInstancedGate(link.Value, "respite exit");
        StartFight(zone);
    }

    private void PayZoneReward(Zone zone)
    {
        if (string.IsNullOrEmpty(zone.RewardName)) return;
        // The difficulty-specific key is tried first. For example, reward "X" at difficulty 1
        // tries "X_" + DifficultyNames[1] and then "X"; if neither exists, no stage is set.
        if (rewardStages.TryGetValue(zone.RewardName + "_" + DifficultyNames[Difficulty], out ushort stage) ||
            rewardStages.TryGetValue(zone.RewardName, out stage))
            story?.SetStage(stage);
    }

    /// <summary>Per-mission bookkeeping for a killed wave enemy.</summary>
    protected virtual void OnEnemyKilled(Actor victim, Actor? killer, uint waveKeyword, string waveId)
    {
    }

    /// <summary>Scales every wave of one creature keyword.</summary>
    protected virtual float WaveSizeMultiplier(uint keyword) => 1f;

    /// <summary>
    /// True while any run of this wing in the given phase still has sub-waves to spawn.
    /// </summary>
    private bool Pending(Zone zone, bool pre)
        => waveRuns.Any(r => r.Zone == zone && r.Pre == pre && r.SubwavesLeft > 0);

    private void StartFight(Zone zone)
    {
        zone.Fighting = true;
        RemoveInstancedGate(zone.ControlRoomDoor, $"{zone.Name} control room");
        int started = 0;
        foreach (int index in zone.Waves)
            if (StartWave(zone, index, false) != null) started++;
        PointEnemyMarkers(zone.Enemies, false);
        ShowObjective(zone.Plan.ClearObjective);
        Logging.Info(
            $"{GetType().Name}: entered {zone.Name}; {zone.Enemies.Count} enemies up from {started} wave(s), " +
            $"{waveRuns.Where(r => r.Zone == zone).Sum(r => r.SubwavesLeft)} sub-wave(s) to come.");
        // A wing that spawned nothing and has nothing pending gets a 5-second grace period before
        // Tick clears it.
        if (zone.Enemies.Count == 0 && !Pending(zone, false)) emptyZoneTimer = 5;
    }

    /// <summary>The instance's spawn furniture, collected once per instance.
    /// Format: (position, kind) with kind = bio | idle | robot.</summary>
    private List<(Vector3 Position, string Kind)>? spawnFurniture;

    private List<(Vector3 Position, string Kind)> SpawnFurniture()
    {
        // The list is built on first use and kept afterwards. When RaidInstance is 0 or its cell
        // is not found, an empty list is cached and never rebuilt.
        if (spawnFurniture != null) return spawnFurniture;
        spawnFurniture = new();
        if (RaidInstance == 0 || !worldState.CellManager.instancedCells.TryGetValue(RaidInstance & 0xFFFFF000, out var cell))
            return spawnFurniture;
        var editorIds = new Dictionary<uint, string>();
        foreach (var info in cell.ObjectMap.Values.ToList())
        {
            // Each base form's editor id is looked up once and its kind cached, and forms with an
            // unknown editor id are skipped.
            if (!editorIds.TryGetValue(info.RealFormID, out var kind))
            {
                string editorId = worldState.ESM?.GetRawNode(info.RealFormID)?.EditorId ?? "";
                kind = editorId switch
                {
                    "BioFabricator" => "bio",
                    "AmbushSpawnGenericFabricator" or "ProtectronPod01" or "EyebotPod" => "robot",
                    "SandboxIdleMarker" or "PatrolIdleMarker" => "idle",
                    _ => ""
                };
                editorIds[info.RealFormID] = kind;
            }

            if (kind.Length == 0) continue;
            var position = worldState.DataService.Get<REFR>(info.OriginalFormID)?.Position is { } p
                ? p.ToVector3()
                : (Vector3?)null;
            // Positions that are missing or equal to the zero vector are not kept.
            if (position is { } pos && pos != Vector3.Zero) spawnFurniture.Add((pos, kind));
        }

        Logging.Info(
            $"{GetType().Name}: {spawnFurniture.Count} spawn points in 0x{RaidInstance:X8} ({string.Join(", ", spawnFurniture.GroupBy(f => f.Kind).Select(g => $"{g.Key} {g.Count()}"))}).");
        return spawnFurniture;
    }

    /// <summary>The furniture near one spawn area, by the wave's kind — a wave made of robots
    /// prefers robot fabricators, any other the bio fabricators.</summary>
    private List<Vector3>? SpawnPointsNear(Vector3 center, bool robots)
    {
        // Furniture qualifies within 1800 units horizontally (XY distance) and 500 units
        // vertically of the spawn area.
        float horizontal = 1800f;
        float vertical = 500f;
        var poi = SpawnFurniture().Where(f =>
                Vector2.Distance(new Vector2(f.Position.X, f.Position.Y), new Vector2(center.X, center.Y)) <=
                horizontal
                && Math.Abs(f.Position.Z - center.Z) <= vertical).ToList();
        string[] preference = robots ? new[] { "robot", "bio", "idle" } : new[] { "bio", "idle", "robot" };
        foreach (string kind in preference)
        {
            var pick = poi.Where(f => f.Kind == kind).Select(f => f.Position).ToList();
            // Idle markers need at least two hits, while the other kinds need only one. For
            // example, a non-robot wave with 0 bio, 1 idle and 3 robot points skips bio, rejects
            // the single idle point and returns the 3 robot points; with no qualifying point it
            // returns null.
            if (pick.Count >= 2 || (pick.Count > 0 && kind != "idle")) return pick;
        }

        return null;
    }

    private List<VmadPropertyStruct>? WaveRow(int index) =>
        Rows(ScriptProperties("EncounterWaves").FirstOrDefault()).ElementAtOrDefault(index);

    private WaveRun? StartWave(Zone zone, int index, bool pre)
    {
        var waves = plan?.ConfiguredEncounterWaves;
        if (waves == null || index < 0 || index >= waves.Count) return null;
        var row = waves[index];
        string id = row.Id ?? "";
        // Ids containing "Disabled" are never started, and ids containing "NoviceOnly" start only
        // at difficulty 0.
        if (id.Contains("Disabled", StringComparison.OrdinalIgnoreCase) ||
            (id.Contains("NoviceOnly", StringComparison.OrdinalIgnoreCase) && Difficulty != 0)) return null;
        var wave = new QuestWave
        {
            Id = row.Id,
            SpawnAreaAlias = row.SpawnAreaAlias,
            WaveRefCollectionAlias = row.WaveRefCollectionAlias,
            BossRefCollectionAlias = row.BossRefCollectionAlias,
            EncounterTypeKeyword = row.EncounterTypeKeyword != 0 ? row.EncounterTypeKeyword : DefaultWaveKeyword(zone.Index, row),
            WaveDuration = row.WaveDuration,
            Difficulty = row.Difficulty,
            ActorSkew = row.ActorSkew,
            MaxWaveActorsOverride = row.MaxWaveActorsOverride,
            WaveType = row.WaveType,
            BossWave = row.BossWave,
        };
        if (wave.EncounterTypeKeyword == 0)
        {
            Logging.Info($"{GetType().Name}: wave '{id}' has no creature keyword; skipped.");
            return null;
        }

        uint areaRef = AuthoredAliasRef(wave.SpawnAreaAlias);
        // A spawn area that does not resolve, or that sits at the zero vector, skips the wave.
        var area = areaRef != 0 ? worldState.DataService.Get<REFR>(areaRef)?.Position?.ToVector3() : null;
        if (area is null || area == Vector3.Zero)
        {
            Logging.Info(
                $"{GetType().Name}: wave '{id}' spawn area alias {wave.SpawnAreaAlias} did not resolve; skipped.");
            return null;
        }

        var waveRow = WaveRow(index);
        int minPlayers = waveRow != null ? IntOf(waveRow, "MinNumberOfPlayersOverride", 1) : 1;
        // Player count is the largest of the team size, 1, and the row's
        // MinNumberOfPlayersOverride.
        int players = Math.Max(Math.Max(Team.Count, 1), minPlayers);
        int cap = wave.MaxWaveActorsOverride > 0
            ? wave.MaxWaveActorsOverride
            : Math.Clamp(wave.Difficulty, 1, 5) + 1;
        var knobs = TuningKnobs.Quests("vault96_2");
        float perPlayer = knobs.GetValueOrDefault("wave_per_player", 0.15f);
        float perMode = knobs.GetValueOrDefault("wave_per_mode", 0.2f);
        // Example: a wave Difficulty of 3 with no override gives cap 4. With 3 players, mission
        // Difficulty 1, the default knobs and multiplier 1, this is 4 × 1.3 × 1.2 = 6.24, which
        // rounds to 6. A boss wave uses max(1, override) and gets no sub-waves.
        int perSubwave = wave.BossWave
            ? Math.Max(1, wave.MaxWaveActorsOverride)
            : Math.Max(1, (int)Math.Round(cap * (1 + perPlayer * (players - 1)) * (1 + perMode * Difficulty) *
                                          WaveSizeMultiplier(wave.EncounterTypeKeyword)));
        // WaveDuration is clamped to 1..6, and one less than that is the number of further
        // sub-waves; a duration of 4 gives 3 more.
        int subwaves = wave.BossWave ? 0 : Math.Clamp(wave.WaveDuration, 1, 6) - 1;
        int speed = waveRow != null ? IntOf(waveRow, "SubwaveTimer_Speed", 3) : 3;
        // A wave counts as robots if its id contains "Robot" or the quest's form id equals the
        // fixed constant.
        bool robots = id.Contains("Robot", StringComparison.OrdinalIgnoreCase) ||
                      questFormID == 0x0041F7FFu;
        var run = new WaveRun
        {
            Zone = zone,
            Wave = wave,
            Center = area.Value,
            Pre = pre,
            PerSubwave = perSubwave,
            SubwavesLeft = subwaves,
            Interval = Math.Clamp(48 - 6 * speed, 12, 45),
            Points = SpawnPointsNear(area.Value, robots),
        };
        waveRuns.Add(run);
        SpawnSubwave(run);
        Logging.Info(
            $"{GetType().Name}: wave '{id}' (keyword 0x{wave.EncounterTypeKeyword:X8}) {run.Alive.Count} up, {run.SubwavesLeft} more sub-wave(s) of {perSubwave}, {run.Points?.Count ?? 0} spawn point(s).");
        // The run stays in waveRuns either way, but null is returned when nothing spawned and no
        // sub-waves remain.
        return run.Alive.Count > 0 || run.SubwavesLeft > 0 ? run : null;
    }

    private void SpawnSubwave(WaveRun run)
    {
        // Each spawn restarts the countdown. Every new actor is registered in the run, in
        // enemyWave, and in the wing's pre or main set.
        run.NextSubwave = run.Interval;
        foreach (var actor in EncounterWaveSpawner.Spawn(worldState, run.Wave, run.Center, SpawnLocation,
                     run.Points, false, run.PerSubwave))
        {
            run.Alive.Add(actor.EntityId);
            enemyWave[actor.EntityId] = run;
            (run.Pre ? run.Zone.PreEnemies : run.Zone.Enemies).Add(actor.EntityId);
        }
    }

    private void OnActorDeath(Actor victim, Actor killer)
    {
        // Removing from enemyWave first means a second death event for the same actor is ignored,
        // as are actors this mission did not spawn.
        if (victim == null || !IsRunning || Ended || !enemyWave.Remove(victim.EntityId, out var run)) return;
        run.Alive.Remove(victim.EntityId);
        OnEnemyKilled(victim, killer, run.Wave.EncounterTypeKeyword, run.Wave.Id);
        var zone = run.Zone;
        if (run.Pre)
        {
            zone.PreEnemies.Remove(victim.EntityId);
            if (zone.PreEnemies.Count > 0 || Pending(zone, true))
            {
                PointEnemyMarkers(zone.PreEnemies, true);
                return;
            }

            // The pre objective completes only if it is currently shown, and only then does the
            // enter objective appear.
            if (zone.Plan.PreObjective != 0 && ObjectiveShown(zone.Plan.PreObjective))
            {
                CompleteObjective(zone.Plan.PreObjective);
                ShowObjective(zone.Plan.EnterObjective);
                Logging.Info($"{GetType().Name}: {zone.Name} pre-entry fight won.");
            }
        }
        else
        {
            zone.Enemies.Remove(victim.EntityId);
            if (zone.Enemies.Count > 0 || Pending(zone, false))
            {
                PointEnemyMarkers(zone.Enemies, false);
                return;
            }

            // A main-fight death clears the wing only while it is fighting.
            if (zone.Fighting) ClearZone(zone);
        }
    }

    /// <summary>Fills the mission's enemy marker aliases with a live enemy of the fight, so the
    /// objective arrow points to it.</summary>
    private void PointEnemyMarkers(HashSet<uint> enemies, bool preFight)
    {
        var markers = EnemyMarkerAliases(preFight);
        if (markers.Count == 0 || story == null) return;
        // Picks the first live enemy in the set's iteration order and fills it into every marker
        // alias. If none is alive, the markers are left as they were.
        uint actor = enemies.FirstOrDefault(id =>
            worldState.ActorManager.TryGetActor(id, out var a) && !a.IsDead && !a.Deleted);
        if (actor == 0) return;
        foreach (uint m in markers) story.FillAlias(m, actor);
    }

    private void ClearZone(Zone zone)
    {
        // The Cleared guard keeps this from running twice, since OnActorDeath, Tick and SkipWing
        // can all reach it.
        if (zone.Cleared) return;
        zone.Cleared = true;
        zone.Fighting = false;
        CompleteObjective(zone.Plan.ClearObjective);
        Logging.Info($"{GetType().Name}: wing {zone.Name} cleared.");
        // The next wing is readied only if one exists and the plan has a ClearedStage; otherwise
        // the mission completes.
        if (zone.Index + 1 < zones.Count && zone.Plan.ClearedStage != 0)
        {
            story?.SetStage(zone.Plan.ClearedStage);
            MakeReady(zone.Index + 1);
        }
        else
        {
            CompleteMission();
        }
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (!IsRunning || Ended) return;
        // Pre runs are serviced until their wing is entered, and main runs while their wing is
        // fighting. A copy is iterated because sub-wave spawns can add to the collections being
        // read.
        foreach (var run in waveRuns.Where(r => r.Pre ? !r.Zone.Entered : r.Zone.Fighting).ToList())
        {
            // Actors that vanished or died without a death event are pruned here, so they no
            // longer hold back the next sub-wave or the wing's enemy count.
            foreach (uint gone in run.Alive.Where(id => !worldState.ActorManager.TryGetActor(id, out var a) || a.IsDead || a.Deleted).ToList())
            {
                run.Alive.Remove(gone);
                enemyWave.Remove(gone);
                (run.Pre ? run.Zone.PreEnemies : run.Zone.Enemies).Remove(gone);
            }

            if (run.SubwavesLeft <= 0) continue;
            run.NextSubwave -= deltaTime;
            // A new sub-wave comes when at most half of PerSubwave are alive (integer division) or
            // the countdown has run out. With PerSubwave 6 that means 3 or fewer alive; with 1 it
            // means none alive.
            if (run.Alive.Count <= run.PerSubwave / 2 || run.NextSubwave <= 0)
            {
                run.SubwavesLeft--;
                SpawnSubwave(run);
            }
        }

        // An empty, fighting wing with nothing pending starts a zero-length countdown, so it is
        // cleared in this same tick.
        if (emptyZoneTimer < 0 && currentZone >= 0 && currentZone < zones.Count && zones[currentZone].Fighting &&
            zones[currentZone].Enemies.Count == 0 && !Pending(zones[currentZone], false))
            emptyZoneTimer = 0;
        if (emptyZoneTimer < 0) return;
        emptyZoneTimer -= deltaTime;
        if (emptyZoneTimer > 0) return;
        emptyZoneTimer = -1;
        // The condition is checked again when the countdown expires, because a wing under the
        // 5-second grace may have gained enemies meanwhile.
        if (currentZone >= 0 && currentZone < zones.Count && zones[currentZone].Fighting &&
            zones[currentZone].Enemies.Count == 0 && !Pending(zones[currentZone], false))
            ClearZone(zones[currentZone]);
    }

    /// <summary>Console help: enters the current wing, clears its enemies and waves and moves to
    /// the next wing.</summary>
    public string SkipWing()
    {
        // This works only while a wing is current in a running mission.
        if (!IsRunning || Ended || currentZone < 0 || currentZone >= zones.Count)
            return "no wing in progress";
        var zone = zones[currentZone];
        if (!BriefingOver) EndBriefing();
        // Pre-enemies are dropped so the wing can be entered. A respite wing is left at once so
        // that its fight starts as it would normally.
        if (!zone.Entered)
        {
            zone.PreEnemies.Clear();
            EnterZone(zone);
            if (zone.InRespite) LeaveRespite(zone);
        }

        zone.Enemies.Clear();
        // Zeroing every run of the wing makes Pending false, so ClearZone completes the wing
        // without further spawns.
        foreach (var run in waveRuns.Where(r => r.Zone == zone)) run.SubwavesLeft = 0;
        ClearZone(zone);
        return "cleared " + zone.Name;
    }
}
