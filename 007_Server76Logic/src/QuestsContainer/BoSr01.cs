/*
 * Runs a public defense event around a spawned generator object. Init spawns the root marker and
 * the terminal and registers the event; Tick arms it once any player comes within 2000 units; a
 * terminal menu choice then raises the turrets and the first wave. Waves run in waveSchedule
 * order: each attacker's death handler removes it from liveAttackers, and when the set is empty
 * the wave's end stage is broadcast and the next wave spawns. Running out of waves succeeds, and
 * the generator's death fails. EndEvent is the single exit: the ended flag it sets turns every
 * later callback into a no-op, and it kills spawned actors and sends the outcome stage.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class BoSr01 : EventQuestBase
{
    // BoSr01 'Sonic Attractor': a player reaches the sonic generator, uses
    // the defense terminal, and holds off the scripted attacker waves with
    // auto turrets. Destroying the generator fails the event.
    private const uint SonicGeneratorRef = 3_216_449;
    private const uint DefenseTerminalRef = 3_216_453; // scripted defense terminal
    private const uint DefenseTerminalBase = 3_216_452; // its base object

    // Wave encounter types, resolved at runtime via EncounterData.
    private const uint ScorchedWaveKeyword = 26_577;
    private const uint ScorchbeastWaveKeyword = 2_912_720;

    // Objectives.
    private const short ReachObjective = 100;
    private const short TerminalObjective = 200;
    private const short DefendObjective = 325;

    // Stages.
    private const ushort WaveOneStage = 325;
    private const ushort WaveTwoStage = 400;
    private const ushort WaveThreeStage = 500;
    private const ushort FinaleStage = 600;
    private const ushort CompleteStage = 9000;
    private const ushort FailStage = 9900;

    /// <summary>
    /// Arming distance from the generator is inclusive: a player at exactly 2000 units arms the
    /// event, and one at 2000.1 does not.
    /// </summary>
    private const float ArmRadius = 2000f;

    // Energy defenses: auto turrets placed around the attractor.
    private const uint TurretBase = 4_659_480u; // auto turret
    /// <summary>
    /// Init fills in these entity ids. terminalEntity stays 0 when the terminal ref cannot be
    /// resolved or spawned, so terminal matching then relies on the fixed ref and base ids.
    /// </summary>
    private uint generatorEntity;
    private uint terminalEntity;
    /// <summary>
    /// Arm or StartWaves sets armed, which stops the per-tick distance check. Only EndEvent sets
    /// ended, and ended guards every path that could start, advance or finish the event.
    /// </summary>
    private bool armed;
    private bool wavesStarted;
    /// <summary>
    /// Index into waveSchedule of the wave in progress; reaching waveSchedule.Count means every
    /// wave is done.
    /// </summary>
    private int waveIndex;
    private bool ended;
    private readonly HashSet<uint> turrets = [];
    /// <summary>
    /// Holds only the current wave's attackers, because a new wave spawns only after this set
    /// empties.
    /// </summary>
    private readonly HashSet<uint> liveAttackers = [];

    /// <summary>
    /// Passed to JoinAsHudQuest for every joining player.
    /// </summary>
    private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = [];
    private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = [];

    // Attacker waves: three Scorched waves of rising difficulty, then one
    // Scorchbeast boss wave.
    private readonly List<WaveDef> waveSchedule =
    [
        new WaveDef { Keyword = ScorchedWaveKeyword, Center = ScorchedSpawn, Boss = false, Difficulty = 2, StageAtEnd = 400 },
        new WaveDef { Keyword = ScorchedWaveKeyword, Center = ScorchedSpawn, Boss = false, Difficulty = 3, StageAtEnd = 500 },
        new WaveDef { Keyword = ScorchedWaveKeyword, Center = ScorchedSpawn, Boss = false, Difficulty = 3, StageAtEnd = 600 },
        new WaveDef { Keyword = ScorchbeastWaveKeyword, Center = ScorchbeastSpawn, Boss = true, Difficulty = 1, StageAtEnd = 600 },
    ];

    /// <summary>
    /// Wave centers are height-adjusted when a wave spawns; turret points are used exactly as
    /// listed.
    /// </summary>
    private static readonly Vector3 ScorchedSpawn = new Vector3(105981.43f, -132276.02f, 11268.97f);
    private static readonly Vector3 ScorchbeastSpawn = new Vector3(106690.16f, -131757.1f, 10912);
    private static readonly Vector3[] TurretSpawns =
    [
        new Vector3(105226.17f, -131407.95f, 11182.35f),
        new Vector3(106389.54f, -130455.82f, 11128),
        new Vector3(107306.8f, -133077.89f, 11171.05f),
        new Vector3(105176, -132616, 11168),
        new Vector3(106117.49f, -133347.39f, 11160),
    ];

    public override void Init()
    {
        // questIndex is assigned before base.Init and before any call that passes it on.
        questIndex = FormIndexLists.Quests.BoSr01;
        base.Init();

        qpRoot = SonicGeneratorRef;
        EntryRadius = 4500f;
        ExitRadius = 6000f; // hysteresis: don't boundary-flap on a line crossing

        TesObject gen = SpawnQuestRootMarker();
        if (gen == null)
        {
            // Root spawn is mandatory: do not run an event without its
            // attractor.
            Logging.Write(LogLevel.Error, "BoSr01: sonic attractor (lure) failed to spawn; event not started.");
            return;
        }

        // From here on, the generator's death ends the event as a failure unless it has already
        // ended.
        generatorEntity = gen.EntityId;
        gen.OnDeath += _ => OnGeneratorDestroyed();

        // The defense terminal is a distinct item from the attractor.
        if (worldState.DataService.Get<REFR>(DefenseTerminalRef) is REFR terminalRef)
        {
            TesObject term = worldState.ObjectManager.SpawnPlacedRef(terminalRef);
            if (term != null)
            {
                term.IsQuestItem = true;
                terminalEntity = term.EntityId;
            }
        }

        // Registers the public event with the generator entity as its anchor; the instance id is
        // read back from the manager afterwards.
        worldState.EventQuestManager.PublicEvent(questFormID, questIndex,
            gen.EntityId, true, startStage,
            [startStage], false, false,
            [], 18000, true);

        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

        // Engine's own event-quest registry.
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

        // Only the reach objective starts visible. IsRunning is set last, so the early return
        // above leaves the quest not running.
        currentObjective.Add(ReachObjective);
        currentStage.Add(startStage);
        IsRunning = true;

        Logging.Write(LogLevel.Verbose, "BoSr01: sonic-attractor defense started (instance 0x{0:X8}) at Allegheny Asylum.", instanceid);
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        base.ActorJoinQuest(session);

        // Each joining player gets the HUD quest with the shared target lists.
        JoinAsHudQuest(session, addedTargets, removedTargets);
    }

    public override void ActorExitQuest(AccountSession session)
    {
        base.ActorExitQuest(session);
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);

        // Arming: listening for the attractor ends when a player reaches it.
        if (!armed && !ended && ReachedTheAttractor())
            Arm();
    }

    private bool ReachedTheAttractor()
    {
        // Returns false while the generator object cannot be found, so the event never arms
        // without it.
        TesObject gen = worldState.ObjectManager[generatorEntity];
        if (gen == null)
            return false;

        // Iterates a snapshot of players; peers that are gone or have no active actor are skipped.
        foreach (uint peerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(peerId, out AccountSession session) || session.ActiveActor == null)
                continue;

            if (Vector3.Distance(session.ActiveActor.Position, gen.Position) <= ArmRadius)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Switches the HUD from the reach objective to the terminal objective. It runs once, because
    /// Tick checks armed first.
    /// </summary>
    private void Arm()
    {
        armed = true;
        CompleteObjective(ReachObjective);
        ShowObjective(TerminalObjective);
        Logging.Write(LogLevel.Verbose, "BoSr01: attractor reached — use the defense terminal to begin the assault.");
    }

    public override void HandleTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (selection == null)
            return;

        // The defense terminal's menu spans 1-3. Match the attractor's own
        // terminal entity, its placed ref or its base object.
        bool defenseMenu = selection.MenuItemId >= 1 && selection.MenuItemId <= 3;
        bool attractorTerminal = selection.TerminalRefId == terminalEntity
            || selection.TerminalRefId == DefenseTerminalRef
            || selection.TerminalBaseId == DefenseTerminalBase;
        // Both conditions must hold: item 4 on the defense terminal, or item 2 on another
        // terminal, is ignored. Reaching the generator first is not required.
        if (defenseMenu && attractorTerminal)
            StartWaves();
    }

    private void StartWaves()
    {
        // Repeated menu selections after the first are no-ops.
        if (wavesStarted || ended)
            return;

        wavesStarted = true;
        // Setting armed here stops Tick from later calling Arm, which would re-show the terminal
        // objective after the waves had begun.
        armed = true;

        CompleteObjective(TerminalObjective);
        ShowObjective(DefendObjective);
        // Turrets go up before the first wave spawns.
        SpawnTurrets();
        StartNextWave();

        Logging.Write(LogLevel.Verbose, "BoSr01: defense terminal engaged — the Scorched are coming.");
    }

    private void SpawnTurrets()
    {
        foreach (Vector3 p in TurretSpawns)
        {
            // groundSnap false keeps each turret at its listed height. A failed spawn is skipped,
            // so the logged count can be below five.
            Actor turret = SpawnActor(TurretBase, p, groundSnap: false);
            if (turret == null)
                continue;

            turret.AI?.SetAlwaysActive(true);
            turrets.Add(turret.EntityId);
        }

        Logging.Write(LogLevel.Verbose, "BoSr01: {0} defense turrets online.", turrets.Count);
    }

    /// <summary>
    /// Builds an NPC of the given base form at pos in the Appalachia cell. When groundSnap is set,
    /// pos goes through WorldSim.SetHeight and is kept as is if WorldSim is null. Returns null when
    /// neither base NPC data nor a levelled-list entry resolves.
    /// </summary>
    private Actor SpawnActor(uint baseFormId, Vector3 pos, bool groundSnap)
    {
        uint cellId = WorldStateService.Appalachia;
        if (groundSnap)
            pos = worldState.WorldSim?.SetHeight(pos, cellId) ?? pos;

        NPCBaseDataModel npcData = worldState.DataService.GetNPCBaseData(baseFormId)
            ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), cellId);
        if (npcData == null)
            return null;

        // Enum names are built from hex ids. An unmatched race or NPC name leaves that enum at its
        // default, and an unmatched template falls back to the NPC enum.
        Enum.TryParse("RACE_" + npcData.RaceID.ToHex(), out FormIndexLists.RaceList raceEnum);
        Enum.TryParse("NPC_" + npcData.FormID.ToHex(), out FormIndexLists.NPCs npcEnum);
        if (!Enum.TryParse("NPC_" + npcData.DefaultTemplateID.ToHex(), out FormIndexLists.NPCs templateEnum))
            templateEnum = npcEnum;

        // Name falls back to ShortName when FullName is empty, and health falls back to 1000 when
        // the base value is zero or less.
        NPCDefinition definition = new()
        {
            achrID = 0,
            npcID = npcData.FormID,
            npc = npcEnum,
            templateNPC = templateEnum,
            race = raceEnum,
            Name = string.IsNullOrEmpty(npcData.FullName) ? npcData.ShortName : npcData.FullName,
            position = pos,
            rotation = Vector3.Zero,
            spawnlocationCell = cellId,
            realCellID = cellId,
            dialog = [],
            health = npcData.BaseHealth > 0 ? npcData.BaseHealth : 1000f,
            resourceId = npcData.FormID,
        };

        return worldState.NPCDataHelper.BuildNPC(definition, false);
    }

    private void StartNextWave()
    {
        // This guard matters because AdvanceWave calls back into this method.
        if (ended)
            return;

        // All scheduled waves cleared: the defense held.
        if (waveIndex >= waveSchedule.Count)
        {
            Succeed();
            return;
        }

        WaveDef wave = waveSchedule[waveIndex];

        uint cellId = WorldStateService.Appalachia;
        // Only the wave center is height-adjusted. The spawner gets that point and a 1-based wave
        // id: index 0 becomes "BoSr01 Wave 1".
        Vector3 center = worldState.WorldSim?.SetHeight(wave.Center, cellId) ?? wave.Center;
        List<Actor> waveActors = EncounterWaveSpawner.Spawn(
            worldState,
            new QuestWave
            {
                Id = $"BoSr01 Wave {waveIndex + 1}",
                EncounterTypeKeyword = wave.Keyword,
                BossWave = wave.Boss,
                Difficulty = wave.Difficulty,
            },
            center,
            cellId,
            null,
            true,
            0);

        if (waveActors.Count == 0)
        {
            // No resolvable encounter data: count the wave out instead of
            // stalling the event on zero attackers.
            Logging.Write(LogLevel.Error, "BoSr01: wave {0} spawned no attackers (keyword 0x{1:X8}).", waveIndex + 1, wave.Keyword);
            // This recurses through StartNextWave. If no wave spawns anyone, stages 400, 500, 600
            // and 600 are broadcast and Succeed runs within this one call.
            AdvanceWave(wave.StageAtEnd);
            return;
        }

        foreach (Actor a in waveActors)
        {
            a.AI?.SetAlwaysActive(true);
            // The id is copied before the handler is attached, so each death removes its own
            // entity and reports this wave's end stage.
            uint id = a.EntityId;
            liveAttackers.Add(id);
            a.OnDeath += _ => OnAttackerDown(id, wave.StageAtEnd);
        }

        Logging.Write(LogLevel.Verbose, "BoSr01: wave {0} — {1} {2} inbound.", waveIndex + 1, waveActors.Count, wave.Boss ? "scorchbeast(s)" : "scorched");
    }

    /// <summary>
    /// Removing an id that is not in the set changes nothing. The wave advances only when the set
    /// is empty and the event is still open.
    /// </summary>
    private void OnAttackerDown(uint id, ushort stageAtEnd)
    {
        liveAttackers.Remove(id);
        if (!ended && liveAttackers.Count == 0)
            AdvanceWave(stageAtEnd);
    }

    /// <summary>
    /// Example: clearing wave index 0 broadcasts stage 400, sets waveIndex to 1 and spawns the
    /// second Scorched wave. Clearing the fourth sets it to 4, and StartNextWave then calls
    /// Succeed.
    /// </summary>
    private void AdvanceWave(ushort stageAtEnd)
    {
        BroadcastStage(stageAtEnd);
        waveIndex++;
        StartNextWave();
    }

    /// <summary>
    /// Reached only from StartNextWave after the last wave; the ended check keeps it from running
    /// after a failure.
    /// </summary>
    private void Succeed()
    {
        if (ended)
            return;

        CompleteObjective(DefendObjective);
        Logging.Write(LogLevel.Verbose, "BoSr01: all waves repelled — the attractor holds. Event complete.");
        EndEvent(CompleteStage, 7);
    }

    /// <summary>
    /// Can fire even before the waves start; it still fails DefendObjective and ends with stage
    /// 9900.
    /// </summary>
    private void OnGeneratorDestroyed()
    {
        if (ended)
            return;

        Logging.Write(LogLevel.Verbose, "BoSr01: the sonic attractor was destroyed — event failed.");
        FailObjective(DefendObjective);
        EndEvent(FailStage, 7);
    }

    private void EndEvent(ushort outcomeStage, byte completionEventType)
    {
        if (ended)
            return;

        // ended is set before any actor is killed, so death handlers triggered during cleanup
        // return without advancing waves or ending again.
        ended = true;
        IsRunning = false;

        // Snapshots are iterated because a death handler run by SetDead may remove ids from
        // liveAttackers during the loop.
        foreach (uint id in liveAttackers.ToArray())
            if (worldState.ObjectManager[id] is Actor attacker)
                attacker.SetDead("BoSr01 ended");
        liveAttackers.Clear();
        foreach (uint id in turrets.ToArray())
            if (worldState.ObjectManager[id] is Actor turret)
                turret.SetDead("BoSr01 ended");
        turrets.Clear();

        // Flags accumulate on the shared getFlags field and go out with the outcome stage to each
        // present player.
        getFlags |= QuestFlags.StopOnCompletion;
        getFlags |= QuestFlags.NeverRepeat;
        foreach (uint id in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(id, out AccountSession handler) && handler.ActiveActor != null)
                worldState.QuestManager.InvokeQuest(
                    handler.ActiveActor, instanceid,
                    questIndex, outcomeStage, getFlags,
                    0, completionEventType,
                    1, 0, false, true, 0, 0,
                    0xFFFF, [], false, 0,
                    false, [], null, null, null, null, 0);
        }

        // The outcome stage is recorded once. FinishEvent receives true only for stage 9000, so
        // the fail path passes false.
        if (!completedStage.Contains(outcomeStage))
            completedStage.Add(outcomeStage);
        FinishEvent(outcomeStage == CompleteStage);
    }

    /// <summary>
    /// Adds the objective to currentObjective at most once, then sends each present player a
    /// two-entry batch for it.
    /// </summary>
    private void ShowObjective(short objective)
    {
        if (!currentObjective.Contains(objective))
            currentObjective.Add(objective);

        foreach (uint id in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(id, out AccountSession handler) && handler.ActiveActor != null)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    handler.ActiveActor, instanceid, questIndex: questIndex,
                    [4, 1], [objective, objective], [1, 1], 0,
                    false, 0, null, 255, false);
        }
    }

    /// <summary>
    /// Moves the objective from the current list to the completed list, without duplicates, before
    /// notifying players.
    /// </summary>
    private void CompleteObjective(short objective)
    {
        currentObjective.Remove(objective);
        if (!completedObjective.Contains(objective))
            completedObjective.Add(objective);

        foreach (uint id in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(id, out AccountSession handler) && handler.ActiveActor != null)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    handler.ActiveActor, instanceid, questIndex: questIndex,
                    [3], [objective], [3], 0,
                    false, 0, null, 255, false);
        }
    }

    /// <summary>
    /// Unlike CompleteObjective, the failed objective is not added to any completed list.
    /// </summary>
    private void FailObjective(short objective)
    {
        currentObjective.Remove(objective);

        foreach (uint id in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(id, out AccountSession handler) && handler.ActiveActor != null)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    handler.ActiveActor, instanceid, questIndex: questIndex,
                    [2], [objective], [2], 0,
                    false, 0, null, 255, false);
        }
    }

    /// <summary>
    /// Sends a mid-event stage to each present player with event type 6, while EndEvent sends the
    /// outcome with the caller's type. The flags are OR'd in the same way as there.
    /// </summary>
    private void BroadcastStage(ushort stage)
    {
        getFlags |= QuestFlags.StopOnCompletion;
        getFlags |= QuestFlags.NeverRepeat;
        foreach (uint id in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(id, out AccountSession handler) && handler.ActiveActor != null)
                worldState.QuestManager.InvokeQuest(
                    handler.ActiveActor, instanceid,
                    questIndex, stage, getFlags,
                    0, 6,
                    1, 0, false, true, 0, 0,
                    0xFFFF, [], false, 0,
                    false, [], null, null, null, null, 0);
        }
    }

    /// <summary>
    /// StageAtEnd is the stage broadcast when the wave is cleared or spawns nobody. Keyword, Boss
    /// and Difficulty are passed to the spawner unchanged.
    /// </summary>
    private sealed class WaveDef
    {
        public uint Keyword;
        public Vector3 Center;
        public bool Boss;
        public int Difficulty;
        public ushort StageAtEnd;
    }
}
