/*
 * Runs a public event in which players load three ingredients into a hopper, start a processing
 * line from a terminal, then fight four spawned enemy waves while three machines lose health for
 * each enemy still alive. Init spawns the tracked refs and the radio transmitter and registers the
 * event. HandleActivation and HandleTerminalSelection drive deposits, repairs and the line start,
 * and Tick drains machine health and tracks radio range. Waves chain through enemy death callbacks
 * and timers: StartNextWave, OnEnemyDown, AfterWaveCleared, with a repair pause after the first
 * two. EndEvent closes the event after the last wave or when every machine is lost, and the ended
 * flag stops all later steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.Common.FormIDRemapper;
using static Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.NetworkQuestComponent;
using static Server76.Logic.Services.ServiceClasses.WorldStateService;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
///     Feed the People: collect meat, stock and vegetables into the hopper, start the processing
///     line at the terminal and defend its three machines through the enemy waves, with a repair
///     break after waves 1 and 2. A radio transmitter plays the event's radio lines. Survivors
///     receive Orchardist's Stew x3.
/// </summary>
public class FF06_Feed : EventQuestBase
{
    #region References

    private const uint EventRootRef = 0x1D3A29; // event root marker
    private const uint AreaCenterRef = 0x17A052; // area center marker
    private const uint SpawnAreaRef = 0x165637; // wave spawn point
    private const uint HopperRef = 0x165607; // ingredient hopper
    private const uint HopperBase = 0x59002F; // hopper base form
    private const uint TerminalRef = 0x165621; // control terminal
    private const uint TerminalBase = 0x12352F; // control terminal base form
    private const uint RadioBeaconRef = 0x32AD1B; // radio transmitter ref

    // Processing line machines.
    private static readonly uint[] MachineRefs = { 0x1942DF, 0x19436D, 0x194315 };
    /// <summary>
    /// Index-aligned with MachineRefs, machineHealth, machineDestroyed and MachineDestroyedStages,
    /// so machine m uses objective MachineObjectives[m] for its health bar and its failure.
    /// </summary>
    private static readonly short[] MachineObjectives = { 62, 64, 66 };

    // Repair stations and their objectives/stages.
    private static readonly uint[] RepairRefs = { 0x518290, 0x518291, 0x518292 };
    /// <summary>
    /// RepairRefs, RepairObjectives and RepairStages are index-aligned by station; pendingRepair
    /// holds the station index used to read all three.
    /// </summary>
    private static readonly short[] RepairObjectives = { 75, 80, 85 };
    private static readonly ushort[] RepairStages = { 730, 745, 760 };

    // Ingredients (meat, stock, vegetables).
    private const uint IngredientMeat = 0x4F6DB5;
    private const uint IngredientStock = 0x4F6DB3;
    private const uint IngredientVeg = 0x4F6DB6;
    /// <summary>
    /// Applies to each ingredient separately, so the hopper needs 5 meat, 5 stock and 5 vegetables
    /// before objective 50 appears.
    /// </summary>
    private const int IngredientGoal = 5;

    // Reward.
    private const uint StewReward = 0x343776; // Orchardist's Stew

    private const uint EbsBossInfo = 0x1D4099; // dialog naming the enemies
    private const uint EbsJingleStart = 0x3C337A; // combat music start
    private const uint EbsJingleEnd = 0x3C337B; // combat music end

    /// <summary>
    /// Shown at start, alongside the three ingredient objectives 10, 20 and 30.
    /// </summary>
    private const short ReachObjective = 5;

    // Waves after which the line breaks down.
    private const int BreakAfterWaveA = 0;
    /// <summary>
    /// These are zero-based wave indices compared against waveIndex, so the breakdowns follow the
    /// first and second waves, not waves 0 and 1 as counted by players.
    /// </summary>
    private const int BreakAfterWaveB = 1;

    #endregion

    #region State

    // Quest target buffers handed to joining players.
    private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
    private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();

    /// <summary>
    /// Entity IDs of the current wave's living actors. It is filled by StartNextWave and drained by
    /// OnEnemyDown, and becoming empty ends the wave. Its count also sets how fast the machines
    /// lose health.
    /// </summary>
    private readonly HashSet<uint> enemies = new();
    /// <summary>
    /// Starts at -1 so the first StartNextWave call increments it to 0 and spawns Waves[0].
    /// </summary>
    private int waveIndex = -1;
    /// <summary>
    /// -1 means no breakdown is active. Otherwise it is the station index whose repair is awaited,
    /// and machine bleeding is paused while it is set.
    /// </summary>
    private int pendingRepair = -1;
    private Vector3 spawnArea;

    // Radio station.
    private const uint RadioStationNameMsg = 0x32AD1C;
    private readonly List<RadioLine> radioPlaylist = new();
    /// <summary>
    /// Entity IDs of actors already given the station during their current stay in range, so the
    /// station message is sent only once per entry.
    /// </summary>
    private readonly HashSet<uint> radioInRange = new();
    private TesObject? radioTransmitter;
    private uint radioTransmitterFormId;
    private float radioFrequency;
    private float radioMaxDistance;

    /// <summary>
    /// Each count stops at IngredientGoal because TryDeposit takes only what is still missing.
    /// </summary>
    private int depositedMeat, depositedStock, depositedVeg;
    private bool lineStarted;
    private bool ended;

    // Machines: health drained by the enemies alive.
    private const int MachineMaxHealth = 1000;
    private const int MachineBleedPerEnemy = 2;
    private const int MachineBleedIntervalMs = 2000;
    /// <summary>
    /// Each starts at MachineMaxHealth and is only lowered by BleedMachines, never below 0.
    /// </summary>
    private readonly int[] machineHealth = { MachineMaxHealth, MachineMaxHealth, MachineMaxHealth };
    private readonly bool[] machineDestroyed = new bool[3];
    /// <summary>
    /// Starts at 0, so the first bleed happens on the first tick after the line starts, as long as
    /// the timestamp is already at least 2000.
    /// </summary>
    private uint lastMachineBleedMs;

    /// <summary>
    /// One entry per wave: an encounter keyword and a difficulty passed to EncounterWaveSpawner.
    /// With four entries, clearing index 3 leads to Succeed.
    /// </summary>
    private static readonly (uint Kw, int Diff)[] Waves =
    {
        (0x67CFu,    1),
        (0x231EA2u,  3),
        (0x581DEu,   4),
        (0x581DEu,   4)
    };

    // Machine-down stages.
    private static readonly ushort[] MachineDestroyedStages = { 800, 850, 900 };

    #endregion

    public override void Init()
    {
        // questIndex must be set before base.Init, which may read it.
        questIndex = FormIndexLists.Quests.PhlaFF06FeedPeopleStAs;
        base.Init();

        qpRoot = EventRootRef;
        EntryRadius = 5000.0f;
        ExitRadius = 5000.0f;
        dialogToPlay.Add(EbsBossInfo);

        var area = worldState.DataService.Get<REFR>(SpawnAreaRef);
        if (area != null)
            spawnArea = area.Position.ToVector3();

        // If the root marker cannot be spawned, Init returns before anything is tracked,
        // registered or marked running, so the quest never becomes active.
        var root = SpawnQuestRootMarker();
        if (root == null)
        {
            Logging.Write(LogLevel.Warning, "FF06_Feed: event root 0x{0:X8} missing; not started.", EventRootRef);
            return;
        }

        TrackRef(HopperRef);
        TrackRef(TerminalRef);
        foreach (uint machine in MachineRefs) TrackRef(machine);
        foreach (uint repair in RepairRefs) TrackRef(repair);

        SetupRadio();
        // The instance ID is read back from EventQuestManager on the next line, so it can only be
        // read after this registration.
        worldState.EventQuestManager.PublicEvent(questFormID, questIndex, root.EntityId, true,
            startStage, new List<ushort> { startStage }, false, false, new List<Widget>(), 18000, true);
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

        // The four initial objectives go into currentObjective here, without per-player messages;
        // players joining later receive them through base.ActorJoinQuest and JoinAsHudQuest.
        currentObjective.Add(ReachObjective);
        // Ingredient objectives (meat, stock, vegetables).
        currentObjective.Add(10);
        currentObjective.Add(20);
        currentObjective.Add(30);

        currentStage.Add(startStage);

        // Set last, so a quest that failed the root check above stays not running.
        IsRunning = true;

        Logging.Write(LogLevel.Info,
            "FF06_Feed: Feed the People started (instance 0x{0:X8}) at Mama Dolce's.", instanceid);
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        base.ActorJoinQuest(session);
        // Passes the shared target buffers so the joining player's HUD gets the same quest targets
        // as everyone else.
        JoinAsHudQuest(session, addedTargets, removedTargets);
    }

    public override void ActorExitQuest(AccountSession session)
    {
        base.ActorExitQuest(session);
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (ended)
            return;

        // Bleeding runs only once the line has started, no repair is pending and enemies are
        // alive, at most once per MachineBleedIntervalMs. During a repair break the machines keep
        // their health.
        if (lineStarted && pendingRepair < 0 && enemies.Count > 0 &&
            worldState.Timestamp - lastMachineBleedMs >= MachineBleedIntervalMs)
        {
            lastMachineBleedMs = worldState.Timestamp;
            BleedMachines();
        }

        // Range is checked every tick, even after the line starts, so players who walk in at any
        // time receive the station.
        RadioProximity();
    }

    /// <summary>
    ///     Spawns the quest's radio transmitter and builds its play list.
    /// </summary>
    private void SetupRadio()
    {
        var refr = worldState.DataService.Get<REFR>(RadioBeaconRef);
        if (refr == null)
            return;

        // A REFR without radio data gets frequency 0 and falls back to a reach of 4000 units.
        radioFrequency = refr.Radio?.Frequency ?? 0f;
        radioMaxDistance = refr.Radio?.Maxweakdistance ?? 0f;
        if (radioMaxDistance <= 0f)
            radioMaxDistance = 4000f;

        // This form ID serves as the key in each actor's radioTransmitters map and as the
        // transmitter ID sent to the Pip-Boy.
        radioTransmitterFormId = refr.FormID;

        // Spawned as a separate object from the placed REFR's form, reference, rotation and
        // position in the Appalachia worldspace. Radio data and the display name are applied to
        // this spawned copy.
        radioTransmitter = worldState.ObjectManager.CreateAndSpawnObject(
            refr.FormID, 0, refr.Reference, 1.0f,
            refr.Rotation.ToVector3(), refr.Position.ToVector3(),
            Appalachia, 1);

        if (radioTransmitter == null)
            return;

        // RadioFileComponent must be enabled before PlayRadioTrack updates it with line files.
        radioTransmitter.EnableComponent<RadioFileComponent>();
        radioTransmitter.EnableComponent<ExtraDataCoreSnapshotComponent>();
        radioTransmitter.IsQuestItem = true;

        // Station name shown for the transmitter.
        radioTransmitter.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => item.AddExtraDatas(new()
        {
            new ExtraDataTextDisplayData
            {
                // The text display names the station using this quest's index and the station name
                // message.
                QuestFormIndex = (uint)questIndex,
                MessageFormIndex1 = worldState.DataService.GetMESGIndex(RadioStationNameMsg),
                MessageFormIndex2 = 0,
                QuestInstanceId = 0,
                ServerHandle = uint.MaxValue,
                EntityID = questFormID,
                ResetOverrideName = false,
                CustomID = 0,
                StreamingDataSequenceNumber = 1
            }
        }));

        // The playlist has to exist before PlayRadioTrack starts; an empty list makes
        // PlayRadioTrack return without arming timers.
        BuildRadioPlaylist();
        PlayRadioTrack();
    }

    // Walks this quest's scenes in FormID order and collects the audio of each radio dialogue line.
    private void BuildRadioPlaylist()
    {
        // If ESM is null, scenes becomes null and the loop below sees an empty sequence. Scenes
        // that fail to load give null and are dropped by the Parentquest check.
        var scenes = worldState.ESM?.GetRawFormIdsByType("SCEN")
            .Select(id =>
                worldState.ESM.GetRawTyped<SCEN>(id, "SCEN"))
            .Where(s => s?.Parentquest == questFormID)
            .OrderBy(s => s!.FormID);

        foreach (var scene in scenes ?? Enumerable.Empty<SCEN>())
        foreach (var action in scene.Actions)
        {
            if (action.Type != SceneActionType.DialogueRadio)
                continue;

            // A radio action without a payload gets topic 0 and is skipped, because infoId stays
            // 0.
            var topic = action.RadioActionPayload?.Topic ?? 0u;

            // The topic may name the dialogue data or the INFO record itself — try both.
            uint infoId = 0;
            if (topic != 0)
            {
                var dialogueData = worldState.DataService.GetDialogueData(topic);
                // Only the first INFO ID of the dialogue data is used, so a topic with several
                // INFO records contributes lines from just one.
                infoId = dialogueData?.InfoId?.FirstOrDefault() ?? 0;
                if (infoId == 0 && (worldState.DataService.Get<INFO>(topic) != null))
                    infoId = topic; // topic form is itself an INFO record
            }

            var info = infoId != 0 ? worldState.DataService.Get<INFO>(infoId) : null;
            if (info?.Responses == null)
                continue;

            foreach (var response in info.Responses)
            {
                // The file name is the INFO form ID as eight hex digits plus the response number,
                // e.g. info 0x1234, response 2 gives "00001234_2.fuz". Responses with no known
                // audio are skipped.
                var fuzHash = $"{infoId:X8}_{response.Responsedata.Responsenumber}.fuz";
                var wav = worldState.GetAudioDuration(fuzHash);
                if (wav == null) continue;

                radioPlaylist.Add(new RadioLine
                {
                    FileHash = wav.NameHash,
                    DirectoryHash = wav.DirectoryHash,
                    Duration = wav.AudioDuration
                });
            }
        }

        Logging.Write(LogLevel.Info, "FF06_Feed: radio playlist built ({0} line(s)).", radioPlaylist.Count);
    }

    // Cycle the station: point the transmitter's RadioFileComponent at each line in turn, then restart.
    private void PlayRadioTrack()
    {
        if (ended || radioTransmitter == null || radioPlaylist.Count == 0)
            return;

        // The full cycle lasts the sum of the line durations. If that sum is zero or negative, the
        // cycle repeats every 30 seconds instead.
        var cycleSeconds = radioPlaylist.Sum(t => t.Duration);
        if (cycleSeconds <= 0)
            cycleSeconds = 30;

        // Each line gets its own timer at a cumulative offset: durations 4, 6 and 5 give timers at
        // 0, 4 and 10, and the restart at 15.
        var offset = 0d;
        foreach (var track in radioPlaylist)
        {
            worldState.TimerService.CreateTimer(offset, _ =>
            {
                radioTransmitter.UpdateComponent<RadioFileComponent>(item =>
                {
                    item.DirId = (uint)track.DirectoryHash;
                    item.FileId = (uint)track.FileHash;
                    item.ExtId = 7758199; // ".fuz" ext hash, same for every line
                    item.ElapsedFileTime = 0;
                    // Zero elapsed time and the current server time mark the line as starting now
                    // for clients that read the component.
                    item.ServerTimeMS = worldState.Timestamp;
                });
            });
            offset += track.Duration;
        }

        // Re-arms the whole cycle, and PlayRadioTrack stops re-arming once ended is set.
        worldState.TimerService.CreateTimer(cycleSeconds, _ => PlayRadioTrack());
    }

    // Adds the radio station for players coming into range of the transmitter.
    private void RadioProximity()
    {
        if (radioTransmitter == null)
            return;

        // Iterates a copy so the player list can change while sessions are looked up.
        foreach (var formId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(formId, out var session) || session.ActiveActor == null)
                continue;

            var actor = session.ActiveActor;
            var inRange = Vector3.Distance(radioTransmitter.Position, actor.Position) <= radioMaxDistance;

            // HashSet.Add returns false for an actor already in range, so the station and the
            // detection message go out only on entering range. TryAdd keeps any entry the actor
            // already has for this transmitter.
            if (inRange && radioInRange.Add(actor.EntityId))
            {
                actor.radioTransmitters.TryAdd(radioTransmitterFormId, new AddRadioStationMessage.RadioStation
                {
                    Stat = true,
                    StationFreq = radioFrequency,
                    StationMessageID = RadioStationNameMsg,
                    TransmitterFormID = radioTransmitterFormId
                });

                worldState.PipBoyController.TransmitterDetection(session, radioTransmitterFormId,
                    (FormIndexLists.MessagesForms)RadioStationNameMsg, radioFrequency);
            }
            else if (!inRange)
            {
                // Leaving range only clears the marker, so the detection message is sent again
                // when the actor returns.
                radioInRange.Remove(actor.EntityId);
            }
        }
    }

    // Machine health bleed: enemies alive wear the machines down; destroyed machines emit stage 800/850/900.
    private void BleedMachines()
    {
        // Every living machine loses the same amount per tick: 10 enemies give 20 health every 2
        // seconds, so a full machine falls from 1000 to 0 in 50 ticks, or about 100 seconds.
        var bleed = enemies.Count * MachineBleedPerEnemy;
        for (var m = 0; m < machineHealth.Length; m++)
        {
            if (machineDestroyed[m]) continue;
            machineHealth[m] = Math.Max(0, machineHealth[m] - bleed);
            // Health is scaled to 0–255 for the objective progress, e.g. 500 gives 500 * 255 /
            // 1000 = 127 and 1000 gives 255.
            UpdateProgress(MachineObjectives[m], (byte)Math.Clamp(machineHealth[m] * 255 / MachineMaxHealth, 0, 255));
            if (machineHealth[m] == 0)
                MachineDestroyed(m);
        }
    }

    private void MachineDestroyed(int i)
    {
        // Guards against a machine being failed twice, since BleedMachines can reach 0 only once
        // but the stage and objective must not repeat.
        if (machineDestroyed[i]) return;
        machineDestroyed[i] = true;
        FailObjective(MachineObjectives[i]);
        BroadcastStage(MachineDestroyedStages[i]);
        Logging.Write(LogLevel.Info, "FF06_Feed: machine {0} destroyed (stage {1}).", i + 1, MachineDestroyedStages[i]);

        if (machineDestroyed.All(d => d))
        {
            Logging.Write(LogLevel.Info, "FF06_Feed: all machines destroyed — the line is lost.");
            // Losing all three machines ends the event with stage 1550, the same final stage
            // Succeed uses, but without the stew reward or completed machine objectives.
            EndEvent(1550);
        }
    }

    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        base.HandleActivation(tesObject, interactingActor);
        if (ended || tesObject == null || interactingActor == null)
            return;

        // The hopper matches by its exact ref ID or by any object of the hopper base form.
        if (tesObject.EntityId == HopperRef || tesObject.ReferenceFormID == HopperBase)
        {
            DepositIngredients(interactingActor);
            return;
        }

        // Repair station — only the currently active breakdown counts.
        if (pendingRepair >= 0 &&
            (tesObject.EntityId == RepairRefs[pendingRepair] ||
             tesObject.ReferenceFormID ==
             worldState.DataService.Get<REFR>(RepairRefs[pendingRepair])?.Reference))
        {
            CompleteRepair();
        }
    }

    private void DepositIngredients(Actor actor)
    {
        // All three ingredients are tried on one activation, so a player carrying everything fills
        // as much as they can in a single use.
        TryDeposit(actor, IngredientMeat, ref depositedMeat, 10, 200, "meat");
        TryDeposit(actor, IngredientStock, ref depositedStock, 20, 300, "stock");
        TryDeposit(actor, IngredientVeg, ref depositedVeg, 30, 400, "vegetables");

        // Both lineStarted and the check for objective 50 stop stage 600 from being sent again
        // when the hopper is used after it is full.
        if (!lineStarted && depositedMeat >= IngredientGoal && depositedStock >= IngredientGoal && depositedVeg >= IngredientGoal
            && !currentObjective.Contains(50))
        {
            BroadcastStage(600); // hopper loaded
            ShowObjective(50); // start the processing line
            Logging.Write(LogLevel.Info, "FF06_Feed: hopper loaded — start the line at the terminal.");
        }
    }

    // Takes ingredient units from the player's inventory up to the goal; once the goal is met,
    // broadcasts doneStage and completes its objective.
    private void TryDeposit(Actor actor, uint ingredient, ref int deposited, short objective, ushort doneStage, string label)
    {
        // Once an ingredient reaches its goal, further deposits leave it in the player's
        // inventory.
        if (deposited >= IngredientGoal)
            return;

        var held = (int)(actor.Inventory?.GetItemCount(ingredient) ?? 0);
        if (held <= 0)
            return;

        // Takes only what is still missing: holding 8 with 2 deposited takes 3, gives back 5 and
        // brings the count to 5, which triggers doneStage.
        var take = Math.Min(held, IngredientGoal - deposited);

        // Remove the whole stack, then give back what was not taken.
        worldState.Inventories.Remove(actor.EntityId, ingredient);
        // Returning the leftover after removing the whole stack gives the same result as taking
        // just `take` units.
        var kept = held - take;
        if (kept > 0)
            worldState.Inventories.AddItem(actor.EntityId, ingredient, kept,
                -2,
                true, ItemTransferReason.TransferItemReason);

        // This sync is what shows the player the final count.
        worldState.QueueService.Queue(actor.Session, worldState.Inventories.GetSync(actor));

        deposited += take;
        Logging.Write(LogLevel.Info, "FF06_Feed: {0} loaded {1}/{2}.", label, deposited, IngredientGoal);

        if (deposited >= IngredientGoal)
        {
            BroadcastStage(doneStage);
            CompleteObjective(objective);
        }
    }

    private void CompleteRepair()
    {
        // pendingRepair is cleared before anything else, so WaitForRepairThenContinue and the
        // auto-repair timer both see the repair as done. The saved index chooses which objective
        // and stage to send.
        var fixedStation = pendingRepair;
        pendingRepair = -1;
        CompleteObjective(RepairObjectives[fixedStation]);
        BroadcastStage(RepairStages[fixedStation]);
        // Stage 770 is sent after every repair, whether it came from a player or from the
        // 120-second timer.
        BroadcastStage(770); // machines continue
        Logging.Write(LogLevel.Info, "FF06_Feed: line repaired (part {0}).", fixedStation);
    }

    // Control terminal menu items. Stages: 700 power / 735 tips / 750 garbled menu / 765 garbled done.
    public override void HandleTerminalSelection(StoryTellerTerminalSelection selection)
    {
        // A selection counts if either the terminal ref or the terminal base form matches, so one
        // matching ID is enough.
        if (selection == null)
            return;
        // Any ref of the placed form qualifies.
        if (selection.TerminalRefId != TerminalRef && selection.TerminalBaseId != TerminalBase)
            return;

        // Only item 9 changes event state. The others send a stage, and any other menu item is
        // ignored.
        switch (selection.MenuItemId)
        {
            case 9: // STARTLINE
                StartLine();
                break;
            case 4: // REGULATEPOWER
                BroadcastStage(700);
                break;
            case 6: // SEE IF CAN HELP WITH PROBLEM
                BroadcastStage(735); // ProcessingLineTips
                break;
            case 7: // TELL ME ABOUT GARBLED DIALOGUE
                BroadcastStage(750); // GarbledDialog menu
                break;
            case 8: // LISTEN-TO / HANG-UP garbled dialogue
                BroadcastStage(765); // garbled dialogue activated
                break;
        }
    }

    private void StartLine()
    {
        // Repeated start selections, or a start after the event has ended, are ignored.
        if (lineStarted || ended)
            return;

        lineStarted = true;
        BroadcastStage(100);
        // The line can be started from the terminal even if objective 50 was never shown;
        // CompleteObjective still records it as completed.
        CompleteObjective(50);
        foreach (var machine in MachineObjectives)
            ShowObjective(machine);

        StartNextWave();
        Logging.Write(LogLevel.Info, "FF06_Feed: processing line online — defend the machines!");
    }

    // The next wave spawns once the previous one is cleared (and any repair break is over).
    private void StartNextWave()
    {
        if (ended)
            return;

        // After the last entry in Waves is cleared, the next call goes past the end and finishes
        // the event through Succeed instead of spawning.
        waveIndex++;
        if (waveIndex >= Waves.Length)
        {
            Succeed();
            return;
        }

        var (kw, difficulty) = Waves[waveIndex];
        var worldspace = Appalachia;
        // The spawn point is placed on the terrain height when the world simulation is available;
        // otherwise the stored spawnArea position is used as it is.
        var zone = worldState.WorldSim?.SetHeight(spawnArea, worldspace, false) ?? spawnArea;

        var spawned = EncounterWaveSpawner.Spawn(worldState,
            new() { Id = $"FF06 Wave{waveIndex}", EncounterTypeKeyword = kw, BossWave = false, Difficulty = difficulty },
            zone, worldspace, null, true);

        foreach (var actor in spawned)
        {
            actor.AI?.SetAlwaysActive(true);
            var formId = actor.EntityId;
            enemies.Add(formId);

            // formId is a new local on each pass, so each death handler removes its own actor
            // rather than the last one spawned.
            actor.OnDeath += delegate { OnEnemyDown(formId); };
        }

        // Only the second wave, index 1, plays the reinforcement jingle and dialog.
        if (waveIndex == 1)
            BroadcastReinforcements();

        if (spawned.Count == 0)
        {
            // Empty encounter — advance rather than stalling the event.
            Logging.Write(LogLevel.Warning,
                "FF06_Feed: wave {0} (kw 0x{1:X8}) spawned nothing; advancing.", waveIndex, kw);
            // Without this, a wave with no actors would never get a death callback and the event
            // would stop here.
            AfterWaveCleared();
        }
    }

    private void OnEnemyDown(uint formId)
    {
        enemies.Remove(formId);
        // Only the death that empties the set moves the event forward. After EndEvent, deaths just
        // remove entries.
        if (!ended && enemies.Count == 0)
            AfterWaveCleared();
    }

    private void AfterWaveCleared()
    {
        // After the first two waves the line breaks down and must be repaired.
        if (waveIndex == BreakAfterWaveA)
        {
            TriggerBreak(0);
        }
        else if (waveIndex == BreakAfterWaveB)
        {
            TriggerBreak(1);
        }
        else
        {
            StartNextWave();
        }
    }

    private void TriggerBreak(int station)
    {
        pendingRepair = station;
        // Station 0 sends stage 725 and station 1 sends 728; the matching repair stage comes later
        // from CompleteRepair.
        BroadcastStage(station == 0 ? (ushort)725 : (ushort)728);
        ShowObjective(RepairObjectives[station]);
        Logging.Write(LogLevel.Info, "FF06_Feed: the line breaks down — repair part {0}.", station);

        // Server-side auto-repair after 120 s.
        worldState.TimerService.CreateTimer(120,
            _ =>
            {
                // The timer acts only if the same station is still waiting, so a player repair
                // before 120 seconds stops a second CompleteRepair.
                if (!ended && pendingRepair == station)
                    CompleteRepair();
            });
        // Polling starts straight away and runs alongside the 120-second timer, so the next wave
        // comes within about 2 seconds of whichever repair happens first.
        WaitForRepairThenContinue(station);
    }

    // Polls every 2 s until the repair is done, then starts the next wave.
    private void WaitForRepairThenContinue(int station)
    {
        worldState.TimerService.CreateTimer(2, _ =>
        {
            if (ended)
                return;

            // While the station is still pending, the poll schedules itself again, one timer at a
            // time.
            if (pendingRepair == station) // repaired flips pendingRepair to -1
            {
                WaitForRepairThenContinue(station);
                return;
            }

            StartNextWave();
        });
    }

    private void Succeed()
    {
        if (ended)
            return;

        // Machines already destroyed keep their failed objectives; only surviving machines are
        // completed.
        for (var m = 0; m < MachineObjectives.Length; m++)
        {
            if (!machineDestroyed[m])
                CompleteObjective(MachineObjectives[m]);
        }
        BroadcastStage(1000);

        // Hand out the stew before the event ends.
        foreach (var formId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(formId, out var session) && session.ActiveActor != null)
                worldState.Inventories.AddItem(session.ActiveActor.EntityId, StewReward, 3,
                    -2,
                    true, ItemTransferReason.TransferItemReason);
        }

        Logging.Write(LogLevel.Info, "FF06_Feed: the people are fed — event complete.");
        EndEvent(1550);
    }

    // Ends the event: despawns the remaining wave actors and sends the final stage to every player.
    private void EndEvent(ushort finalStage)
    {
        if (ended)
            return;

        // ended is set before the despawn loop, so any death handler that runs during the loop
        // sees it and does not start another wave.
        ended = true;
        IsRunning = false;

        // Iterates a copy so that removals from the set during despawning do not affect the loop.
        foreach (var eid in enemies.ToArray())
        {
            if (worldState.ObjectManager[eid] is Actor enemy)
                enemy.SetDead("Feed the People ended", false);
        }
        enemies.Clear();

        // The same flags BroadcastStage sets, applied here in case no stage was broadcast earlier.
        getFlags |= QuestFlags.RunOnceFromCache;
        getFlags |= QuestFlags.RunOnceFromNowhere;
        foreach (var formId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(formId, out var session) && session.ActiveActor != null)
            {
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, finalStage,
                    getFlags,
                    0,
                    7,
                    1, 0,
                    false);
            }
        }

        // The final stage is recorded once, even if this path is reached in more than one way.
        if (!completedStage.Contains(finalStage))
            completedStage.Add(finalStage);

        // Marks the quest for removal by its owner; nothing in this class runs after this except
        // work already guarded by ended.
        ReadyForCleanUp = true;
    }

    #region Helpers

    private void TrackRef(uint refForm)
    {
        // A ref missing from the data is skipped silently, so the event still runs without that
        // object.
        var placed = worldState.DataService.Get<REFR>(refForm);
        if (placed == null)
            return;

        var refr = worldState.ObjectManager.SpawnPlacedRef(placed, WorldStateService.Appalachia);
        if (refr != null) refr.IsQuestItem = true;
    }

    // Combat music start, enemy brief, then combat music end for every player.
    private void BroadcastReinforcements()
    {
        foreach (var formId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(formId, out var session) || session.ActiveActor == null)
                continue;

            var actor = session.ActiveActor;

            // The three dialogs are sent in this order to each player: music start, enemy brief,
            // music end.
            worldState.DialogueManager.PlayDialog(EbsJingleStart, actor.EntityId, actor);
            worldState.DialogueManager.PlayDialog(EbsBossInfo, actor.EntityId, actor);
            worldState.DialogueManager.PlayDialog(EbsJingleEnd, actor.EntityId, actor);
        }
    }

    private void ShowObjective(short objective)
    {
        // currentObjective holds each objective once, but the Added and Updated events are sent on
        // every call.
        if (!currentObjective.Contains(objective))
            currentObjective.Add(objective);
        foreach (var formId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(formId, out var session) && session.ActiveActor != null)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid,
                    questIndex, new() { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Added, (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated },
                    new() { objective, objective }, new() { 1, 1 }, 0,
                    false, 0, null, 255, false, true);
        }
    }

    private void CompleteObjective(short objective)
    {
        // Moves the objective from current to completed so players joining later see it as done.
        currentObjective.Remove(objective);
        if (!completedObjective.Contains(objective))
            completedObjective.Add(objective);

        foreach (var formId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(formId, out var session) && session.ActiveActor != null)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid,
                    questIndex, new() { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Completed }, new() { objective },
                    new() { (short)QuestObjectiveState.Completed }, 0,
                    false, 0, null, 255, false, true);
        }
    }

    // Per-player objective update with an explicit progress value (machine health).
    private void UpdateProgress(short objective, byte progress)
    {
        // Sends the machine health byte where the other objective helpers send 255.
        foreach (var formId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(formId, out var session) && session.ActiveActor != null)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid,
                    questIndex, new() { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated },
                    new() { objective }, new() { 1 }, 0,
                    false, 0, null, progress, false, true);
        }
    }

    // Objective failed (machine destroyed).
    private void FailObjective(short objective)
    {
        // The objective leaves currentObjective but is not added to completedObjective.
        currentObjective.Remove(objective);
        foreach (var formId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(formId, out var session) && session.ActiveActor != null)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid,
                    questIndex, new() { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated }, new() { objective },
                    new() { (short)QuestObjectiveState.Failed }, 0,
                    false, 0, null, 255, false, true);
        }
    }

    /// <summary>
    ///     Broadcasts a quest stage to the players in this quest.
    /// </summary>
    /// <param name="stage">Stage value to send.</param>
    private void BroadcastStage(ushort stage)
    {
        // The flags are OR-ed in on every call, so repeating this has no further effect.
        getFlags |= QuestFlags.RunOnceFromCache;
        getFlags |= QuestFlags.RunOnceFromNowhere;
        foreach (var formId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(formId, out var session) && session.ActiveActor != null)
            {
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage,
                    getFlags,
                    0,
                    6,
                    1, 0,
                    false);
            }
        }
    }

    #endregion

    /// <summary>
    /// Holds the audio hashes and the length, in seconds, of one radio line. PlayRadioTrack uses
    /// Duration as the timer offset to the next line.
    /// </summary>
    private sealed class RadioLine
    {
        public long FileHash;
        public long DirectoryHash;
        public double Duration;
    }
}
