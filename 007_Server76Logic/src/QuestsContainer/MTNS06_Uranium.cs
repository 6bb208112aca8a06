/*
 * Runs a public event at a mine. Players who reach the interior cell are enrolled. Getting near
 * the foreman or activating him completes the briefing. Choosing the right terminal item then
 * starts four enemy waves. The event ends in success once every wave is cleared, or in failure
 * once all three extractors are drained. Tick drives enrolment, the foreman proximity check and a
 * timed drain whose size follows the number of live spawned enemies. Objective and stage changes
 * go through ShowObjective, CompleteObjective and BroadcastStage, which update the shared lists
 * and message each enrolled player. The ended flag, set once in EndEvent, cuts off most later
 * paths.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>MTNS06_Uranium (Uranium Fever) at Blackwater Mine.</summary>
public class MTNS06_Uranium : EventQuestBase
{
    private const uint QuestForm = 0x000364D0; // 222416, "MTNS06_Uranium"
    private const uint EventCenterRef = 0x003E929F;      // 4100767, quest root marker ref
    private const uint ForemanRef = 0x00036516; // 222486
    private const uint ForemanBase = 0x000364F5; // 222453
    private const uint TerminalRef = 0x00338791; // 3377041, mission terminal
    private const uint TerminalBase = 0x000364D7; // 222423
    private const uint InteriorCell = 0x0012D4C2; // 1234114
    private const uint CreatureKeyword = 0x003EB323; // 4109091, encounter type keyword

    private const short ForemanObjective = 50;
    private const short TerminalObjective = 100;
    private const short DefendObjective = 200;

    private const float ForemanTalkRadius = 500f;
    private const int ExtractorMaxHealth = 1000;
    private const int ExtractorBleedPerEnemy = 1;
    private const int ExtractorBleedIntervalMs = 3000;

    /// <summary>
    /// Index i here lines up with ExtractorDestroyedObjectives, extractorHealth and
    /// extractorDestroyed, and also picks the stage 300 + i * 25, so an added extractor needs an
    /// entry in each of these arrays.
    /// </summary>
    private static readonly uint[] ExtractorRefs = [0x002E1DA4, 0x002E1DA5, 0x002E1DA8]; // 3022244, 3022245, 3022248
    private static readonly short[] ExtractorDestroyedObjectives = [201, 202, 203];

    private static readonly Vector3 ForemanPos = new(27783.91f, -49284.42f, 24241.57f);
    private static readonly Vector3 SpawnCenter = new(3520.34f, -4047.77f, 195.62f);

    private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = [];
    private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = [];
    private readonly HashSet<uint> enemies = [];
    /// <summary>
    /// Written out with three entries to match the three extractor refs, since every extractor
    /// starts at full health.
    /// </summary>
    private readonly int[] extractorHealth = [ExtractorMaxHealth, ExtractorMaxHealth, ExtractorMaxHealth];
    private readonly bool[] extractorDestroyed = new bool[ExtractorRefs.Length];
    /// <summary>
    /// Starts at -1 because StartNextWave increments before indexing, so the first call runs wave
    /// 0.
    /// </summary>
    private int waveIndex = -1;

    /// <summary>
    /// One entry per wave. Once the fourth wave is cleared, waveIndex reaches 4 and StartNextWave
    /// calls Succeed instead of spawning.
    /// </summary>
    private static readonly (bool Boss, int Difficulty)[] Waves =
    [
        (false, 2), (true, 3), (true, 4), (true, 4),
    ];

    public override void Init()
    {
        questIndex = FormIndexLists.Quests.None; // base.Init takes the index of QuestForm
        questFormID = QuestForm;
        base.Init();

        qpRoot = EventCenterRef;
        EntryRadius = 5000f;
        ExitRadius = 5000f;
        // With no root marker, Init returns before registering the event, so IsRunning stays false
        // and neither the terminal nor the extractors are spawned.
        if (SpawnQuestRootMarker() is not { } root)
        {
            Logging.Write(LogLevel.Debug, "MTNS06_Uranium: root marker 0x{0:X8} not resolved; not started.", qpRoot);
            return;
        }

        TrackRef(TerminalRef);
        foreach (var refForm in ExtractorRefs) TrackRef(refForm);

        worldState.EventQuestManager.PublicEvent(questFormID, questIndex, root.EntityId, true, startStage, [startStage], false, false, [], (uint)EntryRadius);
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
        // Exactly one stage is seeded because ActorJoinQuest reads it with Single, which throws on
        // zero or several entries.
        currentObjective.Add(ForemanObjective);
        currentStage.Add(startStage);
        IsRunning = true;
        Logging.Write(LogLevel.Debug, "MTNS06_Uranium: Uranium Fever started (instance 0x{0:X8}) at Blackwater Mine.", instanceid);
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        // Players are refused once the event has ended or is being retired, so nobody joins a
        // finished instance.
        if (session?.ActiveActor == null || ended || ReadyForCleanUp || Retired) return;
        base.ActorJoinQuest(session);
        // A late joiner gets whatever single stage the event is currently at. BroadcastStage keeps
        // currentStage at one entry for this.
        session.ActiveActor.GetQuestInstance(questIndex).CurrentStage = currentStage.Single();
        JoinAsHudQuest(session, addedTargets, removedTargets);
    }

    public override void ActorExitQuest(AccountSession session) => base.ActorExitQuest(session);

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (ended) return;

        // Any peer standing in the interior cell who isn't yet enrolled is joined on each tick, so
        // entering the mine is enough to take part.
        foreach (var peer in worldState.ActorManager.GetPeers())
        {
            var actor = peer?.ActiveActor;
            if (actor != null && actor.LocationId == InteriorCell && !players.Contains(actor.EntityId))
                ActorJoinQuest(peer);
        }

        if (!talkedToForeman)
        {
            // Only enrolled players in Appalachia within 500 units of the foreman's position
            // count. The first match triggers the briefing and the loop stops.
            foreach (var playerId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(playerId, out var peer) || peer.ActiveActor == null) continue;
                if (peer.ActiveActor.LocationId != WorldStateService.Appalachia) continue;
                if (Vector3.Distance(peer.ActiveActor.Position, ForemanPos) > ForemanTalkRadius) continue;
                TalkToForeman(); break;
            }
        }

        // The drain runs only after extraction starts and while enemies are alive. Since
        // lastBleedMs starts at 0, the first drain can land on the first tick after waves begin.
        // For example, with 5 enemies each extractor loses 5 health every 3000 ms, so 1000 health
        // lasts 200 drains, or 600 seconds.
        if (wavesStarted && enemies.Count > 0 && worldState.Timestamp - lastBleedMs >= ExtractorBleedIntervalMs)
        {
            lastBleedMs = worldState.Timestamp;
            BleedExtractors();
        }
    }

    private uint lastBleedMs;
    private bool talkedToForeman;
    private bool wavesStarted;
    private bool ended;

    private void TalkToForeman()
    {
        if (talkedToForeman) return;
        talkedToForeman = true;
        CompleteObjective(ForemanObjective);
        BroadcastStage(100);
        ShowObjective(TerminalObjective);
        Logging.Write(LogLevel.Debug, "MTNS06_Uranium: foreman briefed the crew — head to the terminal.");
    }

    /// <summary>Activating the foreman counts as the briefing.</summary>
    public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
    {
        base.HandleActivation(tesObject, interactingActor);
        if (ended || tesObject == null) return;
        // Either the placed foreman reference or any object of the foreman base form counts as the
        // briefing.
        if (!talkedToForeman && (tesObject.EntityId == ForemanRef || tesObject.ReferenceFormID == ForemanBase)) TalkToForeman();
    }

    public override bool ActorHasQuestKeyword(Actor actor, uint keywordId)
    {
        if (base.ActorHasQuestKeyword(actor, keywordId)) return true;
        if (actor == null || ended || !players.Contains(actor.EntityId)) return false;

        // The alias keywords are granted by phase: identified players after the briefing, and
        // players in the activity once waves start.
        return (talkedToForeman && AliasHasKeyword("PlayersIdentified", keywordId))
            || (wavesStarted && AliasHasKeyword("PlayersInActivity", keywordId));
    }

    /// <summary>Mission terminal. Only menu item 2 begins extraction.</summary>
    public override void HandleTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (selection == null || wavesStarted) return; // extraction already underway; nothing to re-select
        // The selection is rejected only when neither the terminal reference nor its base form
        // matches, so either one is accepted.
        if (selection.TerminalRefId != TerminalRef && selection.TerminalBaseId != TerminalBase) return;
        if (!talkedToForeman) return;
        if (selection.MenuItemId == 2) StartExtraction();
    }

    private void StartExtraction()
    {
        if (wavesStarted || ended) return;
        wavesStarted = true;
        CompleteObjective(TerminalObjective);
        // Stages 150 and 200 are broadcast back to back, and afterwards currentStage holds only
        // 200.
        BroadcastStage(150);
        BroadcastStage(200);
        ShowObjective(DefendObjective);
        StartNextWave();
        Logging.Write(LogLevel.Debug, "MTNS06_Uranium: extractors online — defend them!");
    }

    private void StartNextWave()
    {
        if (ended) return;
        waveIndex++;
        if (waveIndex >= Waves.Length) { Succeed(); return; }

        var (boss, difficulty) = Waves[waveIndex];
        // Falls back to the raw spawn centre when there is no world simulation to adjust its
        // height.
        var spawnPos = worldState.WorldSim?.SetHeight(SpawnCenter, InteriorCell) ?? SpawnCenter;
        var spawned = Server76.Logic.StoryTeller.EncounterWaveSpawner.Spawn(worldState, new QuestWave
        {
            Id = $"MTNS06 Wave{waveIndex}",
            EncounterTypeKeyword = CreatureKeyword,
            BossWave = boss,
            Difficulty = difficulty,
        }, spawnPos, InteriorCell);

        foreach (var enemy in spawned)
        {
            enemy.AI?.SetAlwaysActive(true);
            // The id is copied into a local so each death handler removes its own enemy from the
            // set.
            var id = enemy.EntityId;
            enemies.Add(id);
            enemy.OnDeath += _ => OnEnemyDown(id);
        }

        // An empty wave skips straight to the next one by recursion. If every remaining wave
        // spawns nothing, the chain ends in Succeed.
        if (spawned.Count == 0)
        {
            Logging.Write(LogLevel.Warn, "MTNS06_Uranium: wave {0} spawned nothing; advancing.", waveIndex);
            StartNextWave();
        }
    }

    private void OnEnemyDown(uint id)
    {
        enemies.Remove(id);
        // The next wave starts only when the last live enemy of the current wave dies.
        if (ended || enemies.Count > 0) return;
        StartNextWave();
    }

    private void BleedExtractors()
    {
        // Drain is linear in live enemy count and ignores real damage. For example, 3 enemies
        // remove 3 health from each surviving extractor per interval.
        var pressure = ExtractorBleedPerEnemy * enemies.Count;
        for (var i = 0; i < extractorHealth.Length; i++)
        {
            if (extractorDestroyed[i]) continue;
            extractorHealth[i] = Math.Max(0, extractorHealth[i] - pressure);
            if (extractorHealth[i] == 0) ExtractorDestroyed(i);
        }
    }

    private void ExtractorDestroyed(int i)
    {
        if (extractorDestroyed[i]) return;
        extractorDestroyed[i] = true;
        ShowObjective(ExtractorDestroyedObjectives[i]);
        CompleteObjective(ExtractorDestroyedObjectives[i]);
        // Extractor 0 gives stage 300, extractor 1 gives 325, and extractor 2 gives 350.
        BroadcastStage((ushort)(300 + i * 25));
        Logging.Write(LogLevel.Debug, "MTNS06_Uranium: extractor {0} destroyed.", i + 1);

        // Losing one or two extractors only updates objectives. Failure needs all three gone, and
        // it ends at the same stage 500 as success.
        if (!extractorDestroyed.All(d => d)) return;
        Logging.Write(LogLevel.Debug, "MTNS06_Uranium: all extractors lost — event failed.");
        EndEvent(500, success: false);
    }

    private void Succeed()
    {
        if (ended) return;
        CompleteObjective(DefendObjective);
        BroadcastStage(400);
        Logging.Write(LogLevel.Debug, "MTNS06_Uranium: haul secured — Uranium Fever complete.");
        EndEvent(500, success: true);
    }

    private void EndEvent(ushort finalStage, bool success = true)
    {
        if (ended) return;
        // ended is set before cleanup so that wave, success and drain paths reached during cleanup
        // return early.
        ended = true;
        IsRunning = false;

        // Iterates a copy, so changes to the set made by death handlers don't disturb the loop.
        foreach (var id in enemies.ToArray())
            if (worldState.ObjectManager[id] is Actor enemy) enemy.SetDead("Uranium Fever ended", false);
        enemies.Clear();

        getFlags |= QuestFlags.EventTransition | QuestFlags.InactiveEvent;
        foreach (var playerId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(playerId, out var peer) && peer.ActiveActor != null)
                worldState.QuestManager.InvokeQuest(peer.ActiveActor, instanceid, questIndex, finalStage, getFlags, 0, 7, 1, 0u);
        }
        // The final stage is recorded once, even if EndEvent is reached by another route.
        if (!completedStage.Contains(finalStage)) completedStage.Add(finalStage);
        FinishEvent(success);
    }

    private void TrackRef(uint refForm)
    {
        // A reference missing from the data is skipped silently, leaving that object unspawned.
        if (worldState.DataService.Get<REFR>(refForm) is not { } refr) return;
        var spawned = worldState.ObjectManager.CreateAndSpawnObject(
            refr.FormID, 0, refr.Reference, 1f,
            Vector3.Zero, refr.Position.ToVector3(), InteriorCell, 1);
        if (spawned != null) spawned.IsQuestItem = true;
    }

    private void ShowObjective(short objective)
    {
        // The local list gets no duplicates, but every enrolled player with an active actor is
        // still sent the message each call.
        if (!currentObjective.Contains(objective)) currentObjective.Add(objective);
        foreach (var playerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(playerId, out var peer) || peer.ActiveActor == null) continue;
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer.ActiveActor, instanceid, questIndex,
                [4, 1], [objective, objective], [1, 1], 0, false, 0, null, 255, false, true);
        }
    }

    private void CompleteObjective(short objective)
    {
        currentObjective.Remove(objective);
        // The objective moves from current to completed, and a repeat call doesn't add it twice.
        if (!completedObjective.Contains(objective)) completedObjective.Add(objective);
        foreach (var playerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(playerId, out var peer) || peer.ActiveActor == null) continue;
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer.ActiveActor, instanceid, questIndex,
                [3], [objective], [3], 0, false, 0, null, 255, false, true);
        }
    }

    private void BroadcastStage(ushort stage)
    {
        // The stage is replaced rather than appended, which keeps the single-entry rule
        // ActorJoinQuest depends on.
        currentStage.Clear();
        currentStage.Add(stage);
        // The flags are OR'd into getFlags and never cleared, so they also ride on later
        // InvokeQuest calls, including the one in EndEvent.
        getFlags |= QuestFlags.EventTransition | QuestFlags.InactiveEvent;
        foreach (var playerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(playerId, out var peer) || peer.ActiveActor == null) continue;
            peer.ActiveActor.GetQuestInstance(questIndex).CurrentStage = stage;
            worldState.QuestManager.InvokeQuest(peer.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 6, 1, 0u);
        }
    }
}
