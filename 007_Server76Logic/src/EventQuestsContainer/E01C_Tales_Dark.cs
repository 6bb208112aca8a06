/*
 * Runs a campfire public event in three phases: gathering with narration, a monster attack, and an
 * ending. Init spawns Penny, starts a repeating timer that burns down the shared fuel value,
 * starts a self-chaining narration timer and sets a failsafe. Activating the campfire adds fuel,
 * and an empty fire fails the event. After the last narration beat, BeginAttack picks a tale,
 * places its evidence in a ring and spawns its wave, and Tick completes the event once the first
 * spawned monster is gone or dead. Both endings go through EndEvent, which the ended flag lets run
 * only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using SW = Server76.Logic.Services.ServiceClasses.WorldStateService;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// Public event "Tales in the Dark".
///
/// Penny sits at the campfire and narrates the story in timed beats while the
/// participants keep the fire fed. After the last beat a random tale is chosen:
/// its evidence is placed around the camp and its monster is spawned. Killing
/// the monster completes the event; letting the fire go out fails it.
/// </summary>
public class E01C_Tales_Dark : GenericPublicEventQuest
{
    // Campfire scene
    private const uint SpawnCenterRef = 0x3FBC62; // REFR position = campfire spawn origin
    /// <summary>
    /// HandleActivation adds fuel only for this reference, and ResolveRef turns it into the
    /// position where Penny is seated.
    /// </summary>
    private const uint CampfireActivatorRef = 0x42733E; // campfire activator, also Penny's seat
    private const uint PennyBase = 0x46A5BA; // NPC base data
    // SCEN refs (dialogue context scenes, ESP-authored)
    private const uint SceneCampfireWarning = 0x42A065; // campfire-low reminder
    private const uint SceneSuccess = 0x42A068;
    private const uint SceneFail = 0x42A069;
    private const uint SceneStorySettle = 0x4648D5;
    private const uint SceneStoryGhost = 0x467FBD;
    private const uint SceneStoryStiff = 0x4648D6;
    private const uint SceneStoryRope = 0x4648D7;
    // Stages mirror the EventStates fragment values
    private const short CampfireObjective = 65;
    private const short ObjectiveEnemyWendigo = 70;
    private const short ObjectiveEnemySwarm = 85;
    private const ushort GatherStage = 100;
    private const ushort EventStageTaleWendigo = 110;
    private const ushort EventStageTaleSwarm = 120;
    private const ushort AttackStage = 200;
    private const ushort EventStageStorySettle = 300;
    private const ushort EventStageStoryGhost = 380;
    private const ushort EventStageStoryStiff = 500;
    private const ushort EventStageStoryRope = 700;
    private const ushort ClearedStage = 9000;
    private const ushort FireWentOutStage = 9990;
    // Evidence items
    private const uint TaleEvidenceComfort = 0x41F4F3;
    private const uint TaleEvidenceComfortB = 0x41F4FC;
    private const uint TaleEvidenceWendigo = 0x41F4FD;
    private const uint TaleEvidenceWendigoB = 0x41F4F6;
    private const uint TaleEvidenceWendigoC = 0x41F4FB;
    private const uint TaleEvidenceSwarm = 0x41F4F5;
    private const uint TaleEvidenceSwarmB = 0x41F4F4;
    private const uint TaleEvidenceSwarmC = 0x41F4FE;
    // Timing (balance defaults)
    private const double RefreshRate = 20;
    private const double ReductionCalm = 0.01;
    private const double ReductionUnderAttack = 0.05;
    /// <summary>
    /// Fuel added per campfire activation, capped at full: 0.25 becomes 0.45, which is above the
    /// warning level and so re-arms the low-fire warning.
    /// </summary>
    private const double AdditionPercent = 0.2;
    private const double LowWarningPercent = 0.3;
    private const double NarrationBeatSeconds = 8;
    private const double FailsafeSeconds = 900;

    /// <summary>
    /// Entity IDs of spawned wave actors that are still alive; each actor's OnDeath handler removes
    /// its entry, and EndEvent kills whatever remains.
    /// </summary>
    private readonly HashSet<uint> adds = [];

    /// <summary>
    /// Played in this order, one beat every NarrationBeatSeconds; with four beats of 8 the attack
    /// starts about 32 after Init.
    /// </summary>
    private static readonly (uint Scene, ushort Stage)[] Narration =
    [
        (SceneStorySettle, EventStageStorySettle),
        (SceneStoryGhost, EventStageStoryGhost),
        (SceneStoryStiff, EventStageStoryStiff),
        (SceneStoryRope, EventStageStoryRope)
    ];

    /// <summary>A tale: the monster's encounter keyword and wave settings,
    ///  its objective and stage, and the evidence placed around the camp.</summary>
    private sealed record Tale(string Name, uint MonsterKeyword, bool BossWave, int Difficulty,
        short EnemyObjective, ushort TaleStage, uint[] Evidence);

    private static readonly Tale[] Tales =
    [
        new("Layla's Wendigo", 0x536741, true, 1, ObjectiveEnemyWendigo,
            EventStageTaleWendigo, [TaleEvidenceWendigo, TaleEvidenceWendigoB, TaleEvidenceWendigoC]),
        new("Ronnie's Swarm", 0x3FBC5B, false, 2, ObjectiveEnemySwarm,
            EventStageTaleSwarm, [TaleEvidenceSwarm, TaleEvidenceSwarmB, TaleEvidenceSwarmC])
    ];

    /// <summary>
    /// Always placed before the chosen tale's evidence, so with three tale items the ring indexes
    /// run from 0 to 4.
    /// </summary>
    private static readonly uint[] GenericEvidence = [TaleEvidenceComfort, TaleEvidenceComfortB];

    protected override FormIndexLists.Quests GenericQuestIndex => FormIndexLists.Quests.E01C_Tales_Dark;
    protected override uint GenericQuestFormId => 0x4648C3;

    // Campfire state
    private SW world;
    private Vector3 campfire;
    private uint pennyEntity;
    /// <summary>
    /// Fraction of a full fire, at most 1.0; reaching 0 or below fails the event.
    /// </summary>
    private double fuel = 1.0;
    /// <summary>
    /// Zero means no fuel timer is running, which EndEvent checks before deleting it.
    /// </summary>
    private uint fireTimerId;
    private bool lowFireWarned;
    private Tale tale;
    private uint monsterEntity;
    private bool attackBegun;
    private bool ended;

    public override void Init()
    {
        base.Init();
        // If the base class did not start the event, no state, NPC or timer is created.
        if (!IsRunning) return;
        world = worldState ?? ServiceHost.GetService<SW>(true, false);
        // Must be resolved before SpawnPenny, which falls back to this position when the seat
        // cannot be resolved.
        campfire = ResolveRef(SpawnCenterRef);
        pennyEntity = SpawnPenny();
        SetEventStage(GatherStage);
        DisplayObjective(CampfireObjective);
        fireTimerId = world.TimerService.CreateTimer(
            RefreshRate,
            _ => DepleteFire(),
            repeat: true,
            true);
        // Plays the first beat at once; later beats are chained by timers inside
        // ScheduleNarration.
        ScheduleNarration(0);

        // Failsafe: if nothing has ended the event by then, it ends as a success rather than
        // staying open.
        world.TimerService.CreateTimer(FailsafeSeconds, _ =>
        {
            if (!ended) CompleteEvent();
        });
    }

    /// <summary>
    /// Plays beat index, then sets a timer to call itself with index + 1; once the index passes the
    /// last beat it starts the attack instead.
    /// </summary>
    private void ScheduleNarration(int index)
    {
        if (ended) return;
        if (index >= Narration.Length)
        {
            BeginAttack();
            return;
        }
        var (scene, stage) = Narration[index];
        PlaySceneToParticipants(scene);
        SetEventStage(stage);
        // Speech beats, not a cutscene: the row advances on its own clock.
        world.TimerService.CreateTimer(NarrationBeatSeconds, _ =>
        {
            if (!ended) ScheduleNarration(index + 1);
        }, dontLog: true);
    }

    /// <summary>Queues the scene, spoken by Penny, to every participant with
    ///  an active actor. Without the scene or Penny nothing is played.</summary>
    private void PlaySceneToParticipants(uint sceneForm)
    {
        var scene = world.DataService.Get<SCEN>(sceneForm);
        if (scene is not null && pennyEntity != 0)
        {
            // Iterates a copy, so changes to the player collection during the loop do not break
            // enumeration.
            foreach (var p in players.ToArray())
            {
                if (world.ActorManager.TryGetPeer(p, out var peer) && peer.ActiveActor is not null)
                    world.DialogueManager.QueueQuestScene(
                        peer, pennyEntity, questFormID, instanceid,
                        scene, null, null);
            }
        }
    }

    private void DepleteFire()
    {
        if (ended) return;
        // Burns faster during the attack, so feeding the fire matters most while the monster is
        // alive.
        fuel -= attackBegun ? ReductionUnderAttack : ReductionCalm;
        if (fuel <= 0.0f)
        {
            FireWentOut();
            return;
        }

        // The warning plays once per drop below the threshold; refuelling above it in
        // HandleActivation arms it again.
        if (fuel <= LowWarningPercent && !lowFireWarned)
        {
            lowFireWarned = true;
            PlaySceneToParticipants(SceneCampfireWarning);
        }
    }

    /// <summary>
    /// Any actor activating the campfire counts; the base handler runs first for every activation.
    /// </summary>
    public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
    {
        base.HandleActivation(tesObject, interactingActor);
        if (ended || tesObject?.ReferenceFormID != CampfireActivatorRef) return;
        fuel = Math.Min(1.0f, fuel + AdditionPercent);
        if (fuel > LowWarningPercent) lowFireWarned = false;
        Logging.Write(LogLevel.Event, "E01C_Tales_Dark: campfire fed — fuel {0:P0}.", fuel);
    }

    private void FireWentOut()
    {
        if (ended) return;
        PlaySceneToParticipants(SceneFail);
        SetEventStage(FireWentOutStage);
        Logging.Write(LogLevel.Event, "E01C_Tales_Dark: the campfire went out — the tale ends in the dark.");
        // The fail scene and stage are set before EndEvent, which completes the public event and
        // cleans up.
        EndEvent(fail: true);
    }

    private void BeginAttack()
    {
        // Guards against a second start, a finished event or a missing world service.
        if (attackBegun || ended || world is null) return;
        attackBegun = true;
        tale = Tales[MersenneRandom.Random(0, Tales.Length)];
        PlaceEvidence();
        SetEventStage(tale.TaleStage);
        // The order matters for the quest display: the tale stage, the campfire objective closed,
        // the enemy objective shown, then the attack stage.
        CompleteObjective(CampfireObjective);
        DisplayObjective(tale.EnemyObjective);
        SetEventStage(AttackStage);
        var wave = SpawnWave(tale.Name, tale.MonsterKeyword, tale.BossWave, tale.Difficulty);
        // Only the first spawned actor is watched by Tick; the rest of the wave is tracked through
        // adds.
        monsterEntity = wave.Count > 0 ? wave[0] : 0;
        // With no monster there is nothing to kill, so the event completes as a success at once
        // instead of waiting for the failsafe.
        if (monsterEntity == 0)
        {
            Logging.Write(LogLevel.Warning, "E01C_Tales_Dark: tale '{0}' (kw 0x{1:X8}) spawned no monster.",
                tale.Name, tale.MonsterKeyword);
            CompleteEvent();
            return;
        }
        Logging.Write(LogLevel.Event, "E01C_Tales_Dark: {0} comes alive at the camp.", tale.Name);
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (ended || !attackBegun) return;
        // Completes the event when the monster ID is 0, no longer resolves to an Actor, or is
        // dead.
        if (monsterEntity is 0 || world.ObjectManager[monsterEntity] is not Actor monster || monster.IsDead)
            CompleteEvent();
    }

    /// <summary>Spread the generic + tale evidence pieces around the camp.</summary>
    private void PlaceEvidence()
    {
        var index = 0;
        foreach (var item in GenericEvidence.Concat(tale.Evidence))
            PlaceWorldItem(item, index++);
    }

    /// <summary>
    /// Places an item on a ring of radius 350 at 60-degree steps: index 1 lands at 60 degrees,
    /// about (+175, +303) from the fire, and five items fill five of the six slots.
    /// </summary>
    private void PlaceWorldItem(uint itemForm, int index)
    {
        // Hex ring around the camp.
        var angle = index * (Math.PI / 3);
        var target = new Vector3(
            campfire.X + (float)(Math.Cos(angle) * 350),
            campfire.Y + (float)(Math.Sin(angle) * 350),
            campfire.Z);
        // Snaps the point to ground height when a world simulation is available; otherwise it
        // keeps the campfire's Z.
        target = world.WorldSim?.SetHeight(target, SW.Appalachia) ?? target;
        world.ObjectManager.CreateAndSpawnObject(
            world.PoolService.GetFreeID(PoolTypes.ENTITY),
            itemForm,
            itemForm,
            1.0f,
            Vector3.Zero, target, SW.Appalachia);
    }

    /// <summary>Spawn the tale's wave via EncounterWaveSpawner at the camp,
    ///  keeping the spawned actors always active and tracked until they die.</summary>
    private List<uint> SpawnWave(string id, uint keyword, bool boss, int difficulty)
    {
        var spawned = new List<uint>();
        foreach (var actor in EncounterWaveSpawner.Spawn(world, new QuestWave
        {
            Id = id,
            EncounterTypeKeyword = keyword,
            BossWave = boss,
            Difficulty = difficulty
        }, campfire, SW.Appalachia))
        {
            // Keeps the spawned actor active and registers it in adds, with a death handler that
            // removes the same entity ID.
            actor.AI?.SetAlwaysActive(true);
            var entityId = actor.EntityId;
            spawned.Add(entityId);
            adds.Add(entityId);
            actor.OnDeath += _ => adds.Remove(entityId);
        }
        return spawned;
    }

    private void CompleteEvent()
    {
        if (ended) return;
        PlaySceneToParticipants(SceneSuccess);
        SetEventStage(ClearedStage);
        // The tale is null when the failsafe fires before the attack, so no enemy objective is
        // completed then.
        if (tale is not null) CompleteObjective(tale.EnemyObjective);
        Logging.Write(LogLevel.Event, "E01C_Tales_Dark: the tale is over — the camp survived.");
        EndEvent(fail: false);
    }

    private void EndEvent(bool fail)
    {
        if (ended) return;
        // Set first, so any later timer, Tick or activation sees the event as finished and
        // returns.
        ended = true;
        if (fireTimerId is not 0)
        {
            world.TimerService.Delete(fireTimerId);
            fireTimerId = 0;
        }
        world?.StoryTellers.GetPublicEvent(questIndex)?.CompleteQuest();
        // Iterates a copy, because removals from adds during the loop, such as by a death handler,
        // would otherwise disturb enumeration.
        foreach (var add in new List<uint>(adds))
        {
            if (world?.ObjectManager[add] is Actor a && !a.IsDead)
                a.SetDead("E01C_Tales_Dark ended");
        }
        adds.Clear();
        // Penny is despawned only if she was spawned and can still be found as an actor.
        if (pennyEntity is not 0 && (world?.ActorManager.TryGetActor(pennyEntity, out var penny) ?? false))
            world.DespawnActor(penny);
        // Marks the instance as stopped and ready to be cleaned up.
        IsRunning = false;
        ReadyForCleanUp = true;
    }

    private void SetEventStage(ushort stage) =>
        world?.StoryTellers.GetPublicEvent(questIndex)?.SetStage(stage);

    private void DisplayObjective(short objective) =>
        world?.StoryTellers.GetPublicEvent(questIndex)?.ObjectiveBatch([4, 1], [objective, objective], [1, 1]);

    private void CompleteObjective(short objective) =>
        world?.StoryTellers.GetPublicEvent(questIndex)?.CompleteObjective(objective);

    /// <summary>
    /// Returns Penny's entity ID, or 0 when her base data is missing or the NPC cannot be built;
    /// with 0, PlaySceneToParticipants plays nothing.
    /// </summary>
    private uint SpawnPenny()
    {
        var data = world.DataService.GetNPCBaseData(PennyBase);
        if (data is null) return 0;
        var seat = ResolveRef(CampfireActivatorRef);
        var actor = world.NPCDataHelper.BuildNPC(new NPCDefinition
        {
            npcID = data.FormID,
            npc = Enum.TryParse($"NPC_{data.FormID.ToHex()}", out FormIndexLists.NPCs npc) ? npc : 0,
            templateNPC = Enum.TryParse($"NPC_{data.DefaultTemplateID.ToHex()}", out FormIndexLists.NPCs tpl) ? tpl : npc,
            race = Enum.TryParse($"RACE_{data.RaceID.ToHex()}", out FormIndexLists.RaceList race) ? race : 0,
            Name = string.IsNullOrEmpty(data.FullName) ? data.ShortName : data.FullName,
            position = seat == Vector3.Zero ? campfire : seat,
            spawnlocationCell = SW.Appalachia
        });
        if (actor is null) return 0;
        // Penny stays seated at the fire instead of wandering off.
        actor.AI?.SetCanRoam(false);
        return actor.EntityId;
    }

    /// <summary>
    /// Returns Vector3.Zero as the "not found" value when the reference is 0 or has no REFR data;
    /// only found positions are adjusted to ground height.
    /// </summary>
    private Vector3 ResolveRef(uint refForm)
    {
        var position = refForm is not 0 && world.DataService.Get<REFR>(refForm) is { } sourceRef
            ? sourceRef.Position.ToVector3()
            : Vector3.Zero;
        if (position == Vector3.Zero) return position;
        return world.WorldSim?.SetHeight(position, SW.Appalachia) ?? position;
    }
}
