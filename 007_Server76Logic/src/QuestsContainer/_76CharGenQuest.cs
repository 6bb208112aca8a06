/*
 * Runs the server side of a per-player character-creation quest. It spawns and wires the shared
 * objects of each chargen cell, reports quest stages from pickups, activations, dialogue and
 * trigger areas, and drives the client through scenes, quest invokes and large-data transfers.
 * ActorJoinQuest records the owner, registers this instance in a static map and calls
 * CharGenObjects. Tick then hooks NPCs and objects as they appear and polls the trigger areas of
 * every registered instance. Each stage path ends in SetChargenStage, which claims a stage once
 * per instance before applying its reward. ActorExitQuest undoes the registration and the hallway
 * hooks.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Instance fields track what this quest instance has hooked and which stages it has claimed. The
/// two static dictionaries are shared by every instance in the process.
/// </summary>
public class _76CharGenQuest : QuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        Logging.Write(LogLevel.Info, "Server creating instance of QUST_002AF217 - 76CharGen");
        // QuestIndex is assigned before base.Init runs. Later members use QuestIndex to find this
        // quest's instance on an actor and to key outgoing quest messages.
        QuestIndex = FormIndexLists.Quests.crutchleycharacterdata;
        base.Init(eventData);
    }

    /// <summary>
    /// Holds the target lists sent by the objective-100 timer in QuestObjectives. Each run of that
    /// timer appends one list and nothing here clears the field, so a later transfer carries every
    /// list added so far.
    /// </summary>
    private readonly List<LargeDataQuestTargetUpdate.TargetList> _targetlist = new();
    /// <summary>
    /// Replaced wholesale by the objective-100 timer with a one-element target list; the same list
    /// object is then wrapped into _targetlist.
    /// </summary>
    private List<LargeDataQuestTargetUpdate.Target> _targets = new();
    /// <summary>
    /// Mapped NPC entity ids, one per chargen cell, that have already been given their
    /// StartDialogue action. Once an id is here, Tick never rewrites that NPC's action parameters.
    /// </summary>
    private readonly HashSet<uint> crutchleyHooked = new();
    /// <summary>
    /// Mapped hallway object ids whose OnActivated is subscribed to HandleActivation.
    /// ActorExitQuest unsubscribes each one and clears the set, so a later owner can subscribe
    /// again.
    /// </summary>
    private readonly HashSet<uint> hallwayHooked = new();
    private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
    private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();

    private readonly HashSet<uint> holotapeIds = new();

    // chargen objects already wired for stage checks
    private readonly HashSet<uint> stageObjectsHooked = new();

    // quest stages already reached, so the same checkpoint cannot fire twice
    private readonly HashSet<ushort> stagesSet = new();

    /// <summary>
    /// Keyed by chargen cell ID; the byte value is unused. The first TryAdd that succeeds for a
    /// cell marks the player who spawns that cell's kiosks, extra object and NPC dialogue. Nothing
    /// in this class removes an entry, so later joiners of the same cell skip that setup.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, byte> sharedCellSetupDone = new();
    /// <summary>
    /// Maps a player's entity id to the quest instance that owns that player. Tick polls every
    /// value here. Entries are removed on exit, when the peer's active actor is a different actor,
    /// or when the actor has no chargen location data.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, _76CharGenQuest> chargenOwners = new();

    /// <summary>
    /// The actor that most recently joined through ActorJoinQuest. It is null before any join and
    /// after that actor exits. It gates hallway hooking in Tick and is the only actor
    /// PollStageTriggers examines.
    /// </summary>
    private Actor owner;

    /// <summary>
    /// Kiosk base ids. ChargenCells.Map turns each one into the id of its copy in a given chargen
    /// cell before it is spawned or hooked.
    /// </summary>
    private const uint KioskWater = 3606092;
    private const uint KioskRadX = 3606094;
    private const uint KioskHatchet = 3606081;
    private const uint KioskBuildingSupplies = 3606088;
    private const uint KioskStimpak = 3606093;
    private const uint KioskRadaway = 3606095;
    private const uint KioskPartyHat = 3606118;
    private const uint KioskCamp = 3650326;
    private const uint KioskGlasses = 3606121;
    private const uint KioskPen = 3606083;
    private const uint Kiosk10mmGun = 3606084;
    private const uint Kiosk10mmAmmo = 3606086;

    /// <summary>
    /// Item granted at stage 215, but only when the actor's inventory holds none of it.
    /// </summary>
    private const uint NukaTapperHolotape = 5165928;

    /// <summary>
    /// Both actor values are set to 0 together when stage 435 is claimed.
    /// </summary>
    private const uint FreeCampPlacementAv = 788;
    private const uint FreeQuickCampPlacementAv = 912;

    /// <summary>
    /// Scene ids used by PlayIntroScene. CurrentPlayerAlias is the alias slot that PlayIntroScene
    /// fills with the player's entity id.
    /// </summary>
    private const uint StartSceneId = 565128;
    private const uint LoopingIntroSceneId = 170123;
    private const int CurrentPlayerAlias = 11;

    /// <summary>
    /// Trigger references whose area reports a quest stage once the player stands in it.
    /// </summary>
    private const float StageTriggerRadius = 260f;
    /// <summary>
    /// The test in PollStageTriggers is a vertical cylinder around each trigger. The horizontal
    /// distance must be at most StageTriggerRadius and the height difference at most
    /// StageTriggerHeight, in either direction.
    /// </summary>
    private const float StageTriggerHeight = 220f;
    /// <summary>
    /// Each id is mapped into the player's chargen cell before its REFR is looked up. Once its
    /// stage is claimed in stagesSet, the pair is skipped on every later poll of this instance.
    /// </summary>
    private static readonly (uint Id, ushort Stage)[] StageTriggers =
    {
        (3075205, 300),
        (3392345, 600),
        (3392346, 610),
        (3392351, 620),
        (3392347, 630),
        (3392348, 640),
        (3392349, 650),
        (3392350, 660),
        (2573857, 900),
    };

    /// <summary>
    /// Picking up any of these books reports stage 215. The stage is claimed once per instance, so
    /// only the first book picked up grants the holotape.
    /// </summary>
    private static readonly uint[] NukaTapperBooks =
    {
        2854354, 2854370, 2854371, 2854372, 2854373, 2854374,
    };

    public override void Tick(float deltaTime)
    {
        // The base tick runs first; then every chargen cell is scanned, not only the owner's.
        base.Tick(deltaTime);
        // Hooks are recorded in per-instance sets, so each instance hooks each cell's NPC, hallway
        // object and stage objects once. Anything not yet spawned is retried on the next tick.
        foreach (var cell in ChargenCells.Cells)
        {
            // Map gives the per-cell copy of the NPC. GetActor returns null until that copy
            // exists, in which case nothing is recorded and the lookup repeats next tick.
            var crutchKey = ChargenCells.Map(3437294u, cell);
            if (!crutchleyHooked.Contains(crutchKey))
            {
                var crutchNPC = WorldState.ActorManager.GetActor(crutchKey);
                if (crutchNPC != null)
                {
                    crutchNPC.ActionStrings = new() { "StartDialogue" };
                    // The first parameter is this instance's instanceid as it stands when the hook
                    // is made. Because crutchleyHooked blocks rehooking, a later change to
                    // instanceid is not written back to this NPC.
                    crutchNPC.ActionParameters = new() { new() { instanceid.ToString(), "003472DA", "0058B431", "0058B436", "0058B435", "0058B430" } };
                    crutchleyHooked.Add(crutchKey);
                }
            }

            var hallwayKey = ChargenCells.Map(3715793u, cell);
            // The hallway object is hooked only while an owner exists. The Contains check guards
            // the indexer on the next line, which is only used for objects that are already
            // spawned.
            if (owner != null && !hallwayHooked.Contains(hallwayKey) && WorldState.ObjectManager.Contains(hallwayKey))
            {
                WorldState.ObjectManager[hallwayKey].OnActivated += HandleActivation;
                hallwayHooked.Add(hallwayKey);
            }

            HookPlacedStageObjects(cell);
        }

        // Iterates a snapshot because PollStageTriggers can remove entries. Every instance's Tick
        // polls all registered instances, so one instance may be polled several times per round.
        // Repeats are harmless because each stage is claimed at most once per instance.
        foreach (var quest in chargenOwners.Values.ToArray())
            quest.PollStageTriggers();
    }

    private void HookPlacedStageObjects(uint cell)
    {
        // The building-supplies kiosk and the camp kiosk report on activation (stages 415 and
        // 435); the books report on pickup (stage 215).
        HookStageObject(ChargenCells.Map(KioskBuildingSupplies, cell), 415, activation: true);
        HookStageObject(ChargenCells.Map(KioskCamp, cell), 435, activation: true);
        foreach (var book in NukaTapperBooks)
            HookStageObject(ChargenCells.Map(book, cell), 215, activation: false);
    }

    private void HookStageObject(uint objectId, ushort stage, bool activation)
    {
        // An id already hooked by this instance, or not yet present in the object manager, is
        // skipped. The id is not recorded in the skip case, so a later tick can hook it once it
        // spawns.
        if (stageObjectsHooked.Contains(objectId) ||
            !WorldState.ObjectManager.Contains(objectId))
            return;
        stageObjectsHooked.Add(objectId);

        HookKioskStage(WorldState.ObjectManager[objectId], stage, activation);
    }

    private static TesObject PerPlayer(TesObject kiosk, short count)
    {
        // Gives the object a per-player pickup count and returns the same object, so it can be
        // nested straight into HookKioskStage. A null object passes through unchanged, and
        // HookKioskStage then ignores it.
        if (kiosk != null)
            kiosk.PerPlayerPickup = new TesObject.PerPlayerPickupState { Count = count };
        return kiosk;
    }

    /// <summary>
    /// The handlers capture only the stage number and pass the event's actor to SetStageFor. The
    /// stage therefore lands in the quest instance of whichever player triggered it, not in the
    /// instance that added the hook. Each call adds a new handler, so callers must guard against
    /// hooking an object twice.
    /// </summary>
    private static void HookKioskStage(TesObject target, ushort stage, bool activation)
    {
        if (target == null)
            return;

        if (activation)
            target.OnActivated += delegate (TesObject _, Actor who)
            {
                SetStageFor(who, stage);
            };
        else
            target.OnPickedUp += delegate (TesObject _, Actor who)
            {
                SetStageFor(who, stage);
            };
    }

    private void PollStageTriggers()
    {
        // Copies owner into a local, so a concurrent ActorExitQuest that clears the field cannot
        // null it partway through the checks.
        var actor = owner;
        if (actor == null)
            return;

        // The owner is dropped from polling when its peer is gone or the peer now plays a
        // different actor. The owner field itself is left unchanged here.
        if (!WorldState.ActorManager.TryGetPeer(actor.EntityId, out var session) ||
            !ReferenceEquals(session.ActiveActor, actor))
        {
            chargenOwners.TryRemove(actor.EntityId, out _);
            return;
        }

        if (actor.charGenlocationData == null)
        {
            chargenOwners.TryRemove(actor.EntityId, out _);
            return;
        }

        var cell = actor.charGenlocationData.CellID;
        // If the actor is not standing in its own chargen cell, the method returns but stays
        // registered. Polling resumes once the actor is in that cell.
        if (!ChargenCells.IsChargenCell(cell) || actor.LocationId != cell)
            return;

        foreach (var (id, stage) in StageTriggers)
        {
            // Claimed stages are skipped before the REFR lookup, so finished checkpoints cost
            // nothing on later polls.
            if (stagesSet.Contains(stage))
                continue;

            var refr = WorldState.DataService.Get<REFR>(ChargenCells.Map(id, cell));
            var pos = refr?.Position;
            // A missing REFR, or a position with fewer than three coordinates, skips this trigger
            // only; the loop continues with the others.
            if (pos == null || pos.Length < 3)
                continue;

            // Example: an actor at (100, 0, 50) near a trigger at (0, 0, 0) is 100 away
            // horizontally and 50 vertically, so it fires. An actor at (200, 200, 0) is about
            // 282.8 away horizontally, beyond 260, so it does not fire.
            var dx = actor.Position.X - pos[0];
            var dy = actor.Position.Y - pos[1];
            if (MathF.Sqrt(dx * dx + dy * dy) <= StageTriggerRadius &&
                MathF.Abs(actor.Position.Z - pos[2]) <= StageTriggerHeight)
                SetChargenStage(actor, stage);
        }
    }

    /// <summary>
    /// Routes the stage through the actor's own chargen quest instance. A null actor, a missing
    /// instance, or an instance whose Quest is another type makes the call do nothing.
    /// </summary>
    internal static void SetStageFor(Actor actor, ushort stage) =>
        (actor?.GetQuestInstance(FormIndexLists.Quests.crutchleycharacterdata)?.Quest
            as _76CharGenQuest)?.SetChargenStage(actor, stage);

    internal void SetChargenStage(Actor actor, ushort stage)
    {
        // Claiming the stage comes before any reward, so if a reward step later fails, the stage
        // is still marked and that reward is not retried.
        if (actor == null)
            return;

        // single claim on the stage: two players triggering the same
        // checkpoint must not both grant its reward.
        lock (stagesSet)
        {
            if (!stagesSet.Add(stage))
                return;
        }

        // completedStage is inherited from the base class. It is kept in step with stagesSet, and
        // the Contains check prevents duplicate entries.
        if (!completedStage.Contains(stage))
            completedStage.Add(stage);

        Logging.Write(LogLevel.Debug, "76CharGenQuest: player {0} reached stage {1}",
            TypeHelpers.ToHex(actor.EntityId), stage);

        // Stages without a case here, such as 300 or 400, are only recorded and logged.
        switch (stage)
        {
            case 215:
                // A null inventory counts as not holding the holotape, so the item is added.
                if (actor.Inventory?.GetItem(NukaTapperHolotape) == null)
                    WorldState.Inventories.AddItem(actor, NukaTapperHolotape, 1, -2, false, ItemTransferReason.Quest, false, false, null, false, true, false, false, false, false);
                break;
            case 250:
                // Each flag is set to 1 only when AvSet reports it unset, so reaching the stage
                // again through another path leaves the value alone.
                if (!_76CharGen_ReclamationDay.AvSet(actor, 5251147))
                    actor.SetActorValue(5251147, 1f, true, 0f, 0f, 0f);
                break;
            case 350:
                if (!_76CharGen_ReclamationDay.AvSet(actor, 5837524))
                    actor.SetActorValue(5837524, 1f, true, 0f, 0f, 0f);
                break;
            case 900:
                // The starting perk cards are granted only if the actor does not already hold
                // them; otherwise stage 900 has no further effect.
                if (CharGenPerkBoardActivatorScript.HasStartingPerkCards(actor))
                    break;

                Logging.Write(LogLevel.Warning,
                    "76CharGenQuest: player {0} is leaving the vault without their starting perk cards; granting them now.",
                    TypeHelpers.ToHex(actor.EntityId));
                CharGenPerkBoardActivatorScript.GrantStartingPerkCards(WorldState, actor);
                break;
            case 435:
                actor.SetActorValue(FreeCampPlacementAv, 0f, false, 0f, 0f, 0f);
                actor.SetActorValue(FreeQuickCampPlacementAv, 0f, false, 0f, 0f, 0f);
                break;
        }
    }

    /// <summary>
    /// Zero and negative stages are ignored too. For example, 70000 is dropped rather than being
    /// cast to 4464.
    /// </summary>
    public override void OnDialogueSetStage(Actor player, int stage)
    {
        // out-of-range stages would wrap on the cast.
        if (stage > 0 && stage <= ushort.MaxValue)
            SetChargenStage(player, (ushort)stage);
    }

    public override void ActorExitQuest(AccountSession session)
    {
        // Any exiting actor is removed from polling, but the hallway hooks are released only when
        // that actor is the current owner. base.ActorExitQuest runs last in every case.
        if (session?.ActiveActor != null)
        {
            chargenOwners.TryRemove(session.ActiveActor.EntityId, out _);
            if (ReferenceEquals(owner, session.ActiveActor))
            {
                owner = null;
                // Unsubscribing before clearing the set lets a later owner resubscribe in Tick
                // without adding a second handler.
                foreach (var key in hallwayHooked)
                    if (WorldState.ObjectManager.Contains(key))
                        WorldState.ObjectManager[key].OnActivated -= HandleActivation;
                hallwayHooked.Clear();
            }
        }
        base.ActorExitQuest(session);
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        var actor = session.ActiveActor;

        // base.ActorJoinQuest runs first. The quest instance lookup that follows is dereferenced
        // without a null check, so it must already exist by then.
        base.ActorJoinQuest(session);

        var questSequenceId = actor.GetQuestInstance(QuestIndex);
        instanceid = questSequenceId.QuestSequence;

        // A second join replaces owner. Both actors remain in chargenOwners, pointing at this
        // instance, until each one is removed.
        owner = actor;
        // Registration makes PollStageTriggers run for this instance from any instance's Tick.
        chargenOwners[actor.EntityId] = this;
        Logging.Write(LogLevel.Info, "Actor {0} has joined QUST_002AF217 - 76CharGen",
            TypeHelpers.ToHex(session.ActiveActor.EntityId));
        // CharGenObjects reads charGenlocationData without a check, so the joining actor must
        // already have chargen location data.
        CharGenObjects(session);
    }

    public override void QuestObjectives(QuestObjects objects, Actor? actor = null)
    {

        // Objective 50 only logs the trigger's base object. Objective 100 starts the timed opening
        // sequence below. Any other objective is ignored.
        switch (objects.LinkedObjective)
        {
            case 50:
                Logging.Write(LogLevel.Info, "Test trigger objective change - trigger id {0}", objects.objectBase.ToString());
                break;

            case 100:
                List<short> eventTypes = new List<short> { 1 };
                List<short> objectives = new List<short> { 10 };
                List<short> objectiveStates = new List<short> { 1 };
                List<Alias> aliases = new List<Alias>();
                List<TextVarVal> textVars = new List<TextVarVal>();
                // Requires a non-null actor. The instance is created with the same arguments that
                // GetCharGenInstanceId uses when it has to create one.
                WorldState.QuestManager.CreateQuestInstance(actor!.Session, QuestIndex, 0, 33598625, eventTypes, objectives, objectiveStates, aliases, textVars);

                uint questsequence = GetCharGenInstanceId(actor);
                // A result of 0 means no instance could be resolved, so neither timer is
                // scheduled.
                if (questsequence == 0)
                    return;

                // The two timers are created with delays of 10 and 15, so the stage-100 invoke is
                // scheduled ahead of the target, input and stage-150 messages.
                WorldState.TimerService.CreateTimer(10, delegate (uint id)
                {
                    // The objective event batch runs in the invoke's completion callback, so it
                    // follows the stage-100 invoke.
                    WorldState.QuestManager.InvokeQuest(actor, questsequence, QuestIndex, 100, (QuestFlags)33598473, 0, 0x8, 0, 0, false, false, 65535, 0xFF, 0xFFFF, null, false, 0, false, new List<TextVarVal>(), null, null, null, () =>
                    {
                        WorldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questsequence, QuestIndex, new List<short> { 4, 1 }, new List<short> { 100, 100 }, new List<short> { 1, 1 });
                    }, 0);
                }, false, false, false, 0);

                // HUD text is sent immediately, before either timer fires.
                WorldState.QuestManager.SetHUDQuestText(questsequence, QuestIndex, actor.Session, 65535, 0, 8, 0);

                WorldState.TimerService.CreateTimer(15, delegate (uint id)
                {
                    WorldState.QuestManager.InvokeQuest(actor, questsequence, QuestIndex, 100, (QuestFlags)33598473, 0, 3, 0, 0, false, false, 65535, 0xFF, 0xFFFF, null, false, 0, false, null, null, null, null, null, 0);
                    WorldState.QuestManager.SetHUDQuestText(questsequence, QuestIndex, actor.Session, 65535, 0, 3, 0);

                    // The single target tracks the actor's Pipboy id both as target and local
                    // tracking target. Its fallback coordinates are float.MaxValue in both axes.
                    var targets = new List<LargeDataQuestTargetUpdate.Target>();
                    targets.Add(new LargeDataQuestTargetUpdate.Target
                    {
                        TargetInstanceID = 38849,
                        cFlags = 128,
                        _Radius = 0,
                        TargetRefsSize = 1,
                        TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef> { new LargeDataQuestTargetUpdate.TargetRef {
                            Target = actor.charGenlocationData.PipboyID,
                            LocalTrackingTarget = actor.charGenlocationData.PipboyID,
                            WorldTrackingTarget = 0,
                            FallbackCoords = new Vector2(3.4028235E+38f, 3.4028235E+38f),
                            QuestItem = false,
                            Flags = 16
                        } },
                        _QuestKey = new QuestKey
                        {
                            QuestIndex = QuestIndex,
                            QuestInstanceID = questsequence,
                            ObjectiveIndex = 100,
                        },
                    });
                    _targets = targets;

                    _targetlist.Add(new LargeDataQuestTargetUpdate.TargetList
                    {
                        Targets = _targets
                    });
                    // The transfer carries the whole accumulated _targetlist and no removals.
                    WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
                    {
                        item.TransferType = LargeDataTransferTypes.quest;
                        item.DataStream = new LargeDataQuestTargetUpdate
                        {
                            TargetLists = _targetlist,
                            RemovedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>(),
                        };
                    }));

                    // These three messages are sent after the target transfer. The same pair of
                    // EnableEventMsg settings is sent in ReclamationDay, in the reverse order.
                    WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<CreateInputEnableLayerMsg>(item =>
                    {
                        item.ServerID = 0;
                    }));

                    WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<EnableEventMsg>(item =>
                    {
                        item.ServerID = 0;
                        item.EventType = 1;
                        item.EventFlags = 315;
                        item.Enable = true;
                        item.SenderID = 3;
                    }));

                    WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<EnableEventMsg>(item =>
                    {
                        item.ServerID = 0;
                        item.EventType = 0;
                        item.EventFlags = 1475;
                        item.Enable = true;
                        item.SenderID = 3;
                    }));

                    // Stage 150 is invoked after the target and input messages are queued,
                    // followed by the same objective batch used at stage 100.
                    WorldState.QuestManager.InvokeQuest(actor, questsequence, QuestIndex, 150, (QuestFlags)33598505, 0, 3, 0, 0, false, false, 65535, 0xFF, 0xFFFF, null, false, 0, false, null, null, null, null, null, 0);
                    WorldState.QuestManager.SetHUDQuestText(questsequence, QuestIndex, actor.Session, 65535, 0, 3, 0);
                    WorldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questsequence, QuestIndex, new List<short> { 4, 1 }, new List<short> { 100, 100 }, new List<short> { 1, 1 });
                }, false, false, false, 0);
                break;
        }


    }

    public override void QuestStages(QuestObjects objects, Actor? actor = null)
    {

        // Stage 50 goes to an empty handler, 200 and 210 have handlers, and 100 and 220 are
        // accepted with no action.
        switch (objects.LinkedStage)
        {
            case 50:
                CharGenPostVideo(actor);
                break;
            case 200:
                CharGenPostCharName(actor);
                break;
            case 210:
                CharGenExitedPhotoMode(actor);
                break;
            case 100:
                break;
            case 220:
                break;
        }

    }

    public BaseGameNetworkMessage CharGenOpenIntVaultDoorTriggerScript(uint doorId)
    {
        // Builds a client script call on the door entity with no parameters. The message is
        // returned, not queued.
        return new ScriptRMIMsgToClient
        {
            ScriptRMIMsg = new ScriptRMIMsg
            {
                m_entityId = doorId,
                m_functionName = "ClientOpenDoor",
                m_scriptName = "CharGenOpenIntVaultDoorTriggerScript",
            }
        };
    }

    public void CharGenMsg_CreateCharacter(AccountSession session, ChargenMessage ChargenMessage)
    {
        // The bit stream is written only to produce log text; the stored data is the customization
        // object itself.
        var bitStream = new Common.BitStream.BitStream();
        ChargenMessage.CharacterCustomizationData.WriteBytes(bitStream);
        Logging.Write(LogLevel.Info, "Character customization data received. {0}", bitStream.ToString());
        // The data is stored on the sender's actor before it is broadcast, and the transfer below
        // reads it from there.
        session.ActiveActor.CharGen = ChargenMessage.CharacterCustomizationData;

        foreach (var peer in WorldState.ActorManager.GetPeers())
        {
            var actor = peer.ActiveActor;
            // Every peer with a player actor other than the sender receives the sender's
            // customization as a large-data transfer. AI actors and peers with no active actor are
            // skipped.
            if (actor != null && !actor.IsAI && actor.EntityId != session.ActiveActor.EntityId)
            {
                Logging.Write(LogLevel.Info, "Sending character customization update for {0} to {1}",
                    TypeHelpers.ToHex(session.ActiveActor.EntityId), TypeHelpers.ToHex(actor.EntityId));
                WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
                {
                    item.TransferType = LargeDataTransferTypes.CharacterCustomization;
                    item.DataStream = new LargeDataCharacterCustomization
                    {
                        Data = session.ActiveActor.CharGen,
                        EntityID = session.ActiveActor.EntityId
                    };
                }));
            }
        }
    }

    public void CharGenObjects(AccountSession session)
    {
        var actor = session.ActiveActor;

        Logging.Write(LogLevel.Info, "Player {0} has entered Chargen {1}", TypeHelpers.ToHex(session.ActiveActor.EntityId), actor.charGenlocationData.CellID.ToString());

        actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
        {
            // The behavior component's LookingAction_EntityId is set to the actor's own entity id.
            item.BehaviorComponent.LookingAction_EntityId = actor.EntityId;
        });
        session.ActiveActor.IsNewCharacter = true;

        Logging.Write(LogLevel.Warning, "{0} is in CharGen Cell {1}",
            actor.Session.AccountInfo.Id, (actor.charGenlocationData.CellID).ToString());

        // The intro script targets the chair entity and passes the Pipboy id, cast to int, as its
        // one parameter.
        WorldState.QueueService.Queue(actor.Session, QueueGetStartIntroScript(actor.charGenlocationData.ChairID, (int)actor.charGenlocationData.PipboyID));

        // The Pipboy is spawned for every joining player, outside the once-per-cell block below.
        SpawnPipboy(session, actor.charGenlocationData.PipboyID, actor.charGenlocationData.XMarkerID, actor.charGenlocationData.CellID);

        // the shared cell objects are placed once per chargen cell
        if (sharedCellSetupDone.TryAdd(actor.charGenlocationData.CellID, 0))
        {
            // The first kiosk gets a fresh pool id with an explicit rotation and position. The
            // others use their mapped ids with default transforms. In each call the spawn count
            // passed to CreateAndSpawnObject matches the per-player pickup count.
            HookKioskStage(PerPlayer(WorldState.ObjectManager.CreateAndSpawnObject(
                        WorldState.PoolService.GetFreeID(PoolTypes.ITEM), 222912, 222912, 1f,
                        new Vector3(0f, 0f, 130.6917f),
                        new Vector3(3620.2605f, -615.539f, 295.0872f),
                        actor.charGenlocationData.CellID, 5), 5), 400, activation: false);
            HookKioskStage(PerPlayer(WorldState.ObjectManager.CreateAndSpawnObject(
                    ChargenCells.Map(KioskRadX, actor.charGenlocationData.CellID), 106611021, 147543, 1f,
                    default, default, actor.charGenlocationData.CellID, 5), 5), 405, activation: false);
            HookKioskStage(PerPlayer(WorldState.ObjectManager.CreateAndSpawnObject(
                    ChargenCells.Map(KioskStimpak, actor.charGenlocationData.CellID), 106611119, 145206, 1f,
                    default, default, actor.charGenlocationData.CellID, 5), 5), 420, activation: false);
            HookKioskStage(PerPlayer(WorldState.ObjectManager.CreateAndSpawnObject(
                    ChargenCells.Map(KioskRadaway, actor.charGenlocationData.CellID), 106611217, 145218, 1f,
                    default, default, actor.charGenlocationData.CellID, 5), 5), 425, activation: false);
            HookKioskStage(PerPlayer(WorldState.ObjectManager.CreateAndSpawnObject(
                    ChargenCells.Map(KioskPartyHat, actor.charGenlocationData.CellID), 106611507, 3547582, 1f,
                    default, default, actor.charGenlocationData.CellID, 1), 1), 430, activation: false);
            HookKioskStage(PerPlayer(WorldState.ObjectManager.CreateAndSpawnObject(
                    ChargenCells.Map(KioskGlasses, actor.charGenlocationData.CellID), 106611605, 1202321, 1f,
                    default, default, actor.charGenlocationData.CellID, 1), 1), 440, activation: false);
            // Unlike the literal resource ids above, the pen's resource id is looked up from its
            // mapped id.
            var penId = ChargenCells.Map(KioskPen, actor.charGenlocationData.CellID);
            HookKioskStage(PerPlayer(WorldState.ObjectManager.CreateAndSpawnObject(
                    penId, WorldState.DataService.GetResourceIDByFormID(penId),
                    367352, 1f,
                    default, default, actor.charGenlocationData.CellID, 1), 1), 445, activation: false);
            // This object gets neither a per-player count nor a stage hook.
            WorldState.ObjectManager.CreateAndSpawnObject(
                ChargenCells.Map(3487726, actor.charGenlocationData.CellID), 106632725,
                3487712,
                1f, default, default,
                actor.charGenlocationData.CellID, 1);

            // AddDialogs runs only inside the once-per-cell block, so only the first joiner of a
            // cell adds the NPC dialogue triggers and the robot NPC.
            AddDialogs(actor.charGenlocationData.CellID);
        }
    }

    /// <summary>
    /// Starts a chargen intro scene for one player.
    /// </summary>
    /// <param name="onComplete">Runs once the scene has finished.</param>
    private void PlayIntroScene(AccountSession session, uint sceneId, uint startPhase,
        uint endPhase, Action? onComplete = null)
    {
        var player = session?.ActiveActor;
        // No-op if the session has no active actor or its peer is no longer registered; no
        // callback runs in that case.
        if (player == null || !WorldState.ActorManager.HasPeer(player.EntityId))
            return;

        var scene = WorldState.DataService.Get<SCEN>(sceneId);
        if (scene == null)
        {
            Logging.Write(LogLevel.Error, "Chargen intro scene {0} not found",
                TypeHelpers.ToHex(sceneId));
            return;
        }

        // Prefers the actor's own chargen quest instance and falls back to this instance's
        // instanceid.
        var questInstance = player.GetQuestInstance(QuestIndex)?.QuestSequence
            ?? instanceid;

        // onComplete is handed to the dialogue manager unchanged. startPhase and endPhase select
        // the part of the scene to play.
        WorldState.DialogueManager.QueueQuestScene(session, player.EntityId, QuestFormID,
            questInstance, scene, new Dictionary<int, uint> { { CurrentPlayerAlias, player.EntityId } },
            onComplete, startPhase, endPhase);
    }

    internal void PlayWakeUpGreeting(AccountSession session) =>
        PlayIntroScene(session, StartSceneId, 0, 5);

    /// <summary>
    /// Chains two scenes: phase 6 of the start scene first, then phases 0 to 1 of the looping scene
    /// once it completes.
    /// </summary>
    internal void PlayFaceGenExitLines(AccountSession session) =>
        PlayIntroScene(session, StartSceneId, 6, 6, () =>
            PlayIntroScene(session, LoopingIntroSceneId, 0, 1));

    internal void PlayPhotoModeExitLines(AccountSession session) =>
        PlayIntroScene(session, LoopingIntroSceneId, 2, 4);

    private void SpawnPipboy(AccountSession session, uint pipboyID, uint xmarkerID, uint location)
    {
        var actor = session.ActiveActor;

        Logging.Write(LogLevel.Info, "Sending Pipboy TESR Snapshot");
        // The resource id comes from the Pipboy's form id. The placement is tied to the xmarker id
        // passed in rather than to an explicit position.
        var overrideRecordChargen = WorldState.DataService.GetResourceIDByFormID(pipboyID);
        WorldState.ObjectManager.CreateAndSpawnObject(
            pipboyID, overrideRecordChargen, 2710240, 1f,
            default, default, location, 1, 0, 0, false, false, 0, true, 2317, xmarkerID,
            false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Novice, false, false, false, default, Server76.Common.Common.WorldSpaceSignature.NOCELL,
            null, null, FormIndexLists.Quests.None, true, false, 0f, false, 0f, false, 0, false, false, false, false, true, 0.218093f, true, 0, false, null);

    }

    public void questIndexs(AccountSession session)
    {
    }

    public void CharGenPostVideo(Actor? actor)
    {

    }

    public void CharGenPostCharName(Actor? actor)
    {
        // The stage is claimed through SetStageFor before the quest invoke. If the instance lookup
        // below fails, the claim and any reward stay in place.
        Logging.Write(LogLevel.Info, "Player {0} has finished Character Name", TypeHelpers.ToHex(actor!.EntityId));

        SetStageFor(actor!, 200);

        var innerLoopToAdvanceID = GetCharGenInstanceId(actor!);
        if (innerLoopToAdvanceID == 0)
            return;

        WorldState.QuestManager.InvokeQuest(actor!, innerLoopToAdvanceID, FormIndexLists.Quests.crutchleycharacterdata, 200, (QuestFlags)33598505, 0, 3, 0, 0, false, false, 65535, 0xFF, 0xFFFF, null, false, 0, false, null, null, null, null, null, 0);
    }

    public void CharGenExitedPhotoMode(Actor? actor)
    {
        Logging.Write(LogLevel.Info, "Player {0} has exited photo mode", TypeHelpers.ToHex(actor!.EntityId));

        SetStageFor(actor!, 210);

        // Three tutorial messages go to the player's own entity, each with value type 3 and a
        // different value.
        WorldState.QueueService.Queue(actor.Session, PlayerTutorialScript(actor.EntityId, 3, 0));
        WorldState.QueueService.Queue(actor.Session, PlayerTutorialScript(actor.EntityId, 3, 92));
        WorldState.QueueService.Queue(actor.Session, PlayerTutorialScript(actor.EntityId, 3, 61));

        var outerLoopToAdvanceID = GetCharGenInstanceId(actor!);
        if (outerLoopToAdvanceID == 0)
            return;

        WorldState.QuestManager.InvokeQuest(actor!, outerLoopToAdvanceID, FormIndexLists.Quests.crutchleycharacterdata, 210, (QuestFlags)33598505, 0, 3, 0, 0, false, false, 65535, 0xFF, 0xFFFF, null, false, 0, false, null, null, null, null, null, 0);
    }

    public void CharGenEnteredPipboyFurn(Actor? actor)
    {
        Logging.Write(LogLevel.Info, "Player {0} has requested to enter Pipboy", TypeHelpers.ToHex(actor!.EntityId));

        // Stage 220 has no reward case, so the claim only records it.
        SetStageFor(actor!, 220);

        var outerLoopToAdvanceID = GetCharGenInstanceId(actor!);
        if (outerLoopToAdvanceID == 0)
            return;

        // The objective batch marks both objective-100 events with state 3, and it is sent before
        // the stage-220 invoke.
        WorldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, outerLoopToAdvanceID, FormIndexLists.Quests.crutchleycharacterdata, new List<short> { 4, 1 }, new List<short> { 100, 100 }, new List<short> { 3, 3 });

        WorldState.QuestManager.InvokeQuest(actor!, outerLoopToAdvanceID, FormIndexLists.Quests.crutchleycharacterdata, 220, (QuestFlags)33598505, 0, 3, 0, 0, false, false, 65535, 0xFF, 0xFFFF, null, false, 0, false, null, null, null, null, null, 0);
    }

    public void CharGenEndQuest(Actor? actor)
    {
        Logging.Write(LogLevel.Info, "Player {0} force end chargen", actor.EntityId);
        // The chargen flag is cleared before the instance lookup, so it is cleared even when no
        // instance can be resolved.
        actor!.IsInCharGen = false;
        var outerLoopToAdvanceID = GetCharGenInstanceId(actor!);
        if (outerLoopToAdvanceID == 0)
            return;
        WorldState.QuestManager.InvokeQuest(actor!, outerLoopToAdvanceID, FormIndexLists.Quests.crutchleycharacterdata, 1000, (QuestFlags)33598505, 0, 3, 0, 0, false, false, 65535, 0xFF, 0xFFFF, null, false, 0, false, null, null, null, null, null, 0);
    }

    public BaseGameNetworkMessage QueueGetStartIntroScript(uint entityId, int pipboyID)
    {
        // Builds the StartGameIntro call for the given entity; QueueGetStartIntroScript only
        // returns the message, and the caller queues it.
        return MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new()
            {
                m_entityId = entityId,
                m_functionName = "StartGameIntro",
                m_scriptName = "CharGenFaceChairScript",
                paramValues = new List<Tuple<byte, object>>{
                            new Tuple<byte, object>(1, pipboyID)
                        }
            };
        });
    }

    /// <summary>
    /// The chargen quest instance of the actor, created first when it is missing.
    /// </summary>
    private uint GetCharGenInstanceId(Actor actor)
    {
        // The instance is read again after CreateQuestInstance, because the create call returns
        // nothing that is used here. A result of 0 tells callers to stop.
        var inner = actor.GetQuestInstance(FormIndexLists.Quests.crutchleycharacterdata);
        if (inner == null)
        {
            WorldState.QuestManager.CreateQuestInstance(actor.Session,
                FormIndexLists.Quests.crutchleycharacterdata, 0, 33598625, new List<short> { 1 },
                new List<short> { 10 }, new List<short> { 1 }, new List<Alias>(),
                new List<TextVarVal>());
            inner = actor.GetQuestInstance(FormIndexLists.Quests.crutchleycharacterdata);
        }

        if (inner == null)
        {
            Logging.Write(LogLevel.Error, "Unable to resolve QUST_002AF217 instance for {0}",
                TypeHelpers.ToHex(actor.EntityId));
            return 0;
        }

        return inner.QuestSequence;
    }

    public BaseGameNetworkMessage QueueExitVaultScript(uint entityId)
    {
        // The player's entity id is used both as the script target and as its one parameter.
        return MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new()
            {
                m_entityId = entityId,
                m_functionName = "OnTriggerEnter",
                m_scriptName = "CharGenExitVaultIMOD",
                paramValues = new List<Tuple<byte, object>>{
                            new Tuple<byte, object>(1, entityId)
                        }
            };
        });
    }

    private BaseGameNetworkMessage CharGenFaceChairScriptUnmute(uint entityId)
    {
        // Builds a script call on the entity with no parameters; the message is returned, not
        // queued.
        return MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new()
            {
                m_entityId = entityId,
                m_functionName = "CharGenFaceChairScript",
                m_scriptName = "ClientUnMuteCharGenSoundCategory",
            };
        });
    }

    public BaseGameNetworkMessage CharGen_remote_ObjectReference_OnActivate(uint entityId, uint player)
    {
        // Passes the entity id and the player id as the two parameters of the call.
        return MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new()
            {
                m_entityId = entityId,
                m_functionName = "CharGenFaceChairScript",
                m_scriptName = "remote_ObjectReference_OnActivate",
                paramValues = new List<Tuple<byte, object>>{
                            new Tuple<byte, object>(1, entityId),
                            new Tuple<byte, object>(1, player)
                        }
            };
        });
    }

    private BaseGameNetworkMessage PlayerTutorialScript(uint entityId, byte valueType, int value)
    {
        // The single parameter is a typed value: valueType supplies the type byte and value the
        // payload.
        return MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new()
            {
                m_entityId = entityId,
                m_functionName = "ShowMessageOnClient",
                m_scriptName = "playertutorialscript",
                paramValues = new List<Tuple<byte, object>>{
                            new Tuple<byte, object>(valueType, value)
                        }
            };
        });
    }

    private BaseGameNetworkMessage CharGenFaceChairScriptUnMute(uint entityId)
    {
        // Builds a script call carrying one fixed typed parameter; the message is returned, not
        // queued.
        return MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new()
            {
                m_entityId = entityId,
                m_functionName = "ClientUnMuteCharGenSoundCategory",
                m_scriptName = "CharGenFaceChairScript",
                paramValues = new List<Tuple<byte, object>>{
                            new Tuple<byte, object>(3, 61)
                        }
            };
        });
    }

    public BaseGameNetworkMessage AddPipboy2000(Actor actor)
    {
        // The record to remove has Count 0.
        var pipboychargenItemRemove = new InventoryItemNetworkData()
        {
            ItemFormID = 3265295, // 0x31B90F
            SerializeID = 4210061111,
            QuickKeyIndex = -2,
            IsDefaultItem = false,
            IsEquipped = false,
            ExtraDataCount = 0,
            Count = 0,
            ITEM_TRANSFER_REASON = 0,
        };

        // The add and equip records share the same form id, serialize id and single mod; they
        // differ only in IsDefaultItem.
        var pipboyItemChange = new InventoryItemNetworkData()
        {
            ItemFormID = 138043,
            SerializeID = 4210069679,
            QuickKeyIndex = -2,
            IsDefaultItem = true,
            IsEquipped = true,
            ExtraDataCount = 1,
            ExtraDataList = new List<ExtraDataBase>() {
                new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    DurabilityRoll = 0.31736F,
                    ModCount = 1,
                    ItemIndex = 0,
                    ItemInstanceLevel = 0,
                    ModList = new List<ExtraDataObjectInstance.ItemMods>()
                    {
                        new ExtraDataObjectInstance.ItemMods
                        {
                            index = 3469,
                        }
                    },
                }
            },
            Count = 1,
            ITEM_TRANSFER_REASON = 0,
        };

        var pipboyItemEquip = new InventoryItemNetworkData()
        {
            ItemFormID = 138043,
            SerializeID = 4210069679,
            QuickKeyIndex = -2,
            IsDefaultItem = false,
            IsEquipped = true,
            ExtraDataCount = 1,
            ExtraDataList = new List<ExtraDataBase>() {
                new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    DurabilityRoll = 0.31736F,
                    ModCount = 1,
                    ItemIndex = 0,
                    ItemInstanceLevel = 0,
                    ModList = new List<ExtraDataObjectInstance.ItemMods>()
                    {
                        new ExtraDataObjectInstance.ItemMods
                        {
                            index = 3469,
                        }
                    },
                }
            },
            Count = 1,
            ITEM_TRANSFER_REASON = 0,
        };

        var loginoutfit1 = new InventoryItemNetworkData()
        {
            ItemFormID = 138043,
            SerializeID = 4210069679,
            QuickKeyIndex = -2,
            IsDefaultItem = false,
            IsEquipped = true,
            ExtraDataCount = 1,
            ExtraDataList = new List<ExtraDataBase>() {
                new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    DurabilityRoll = 0.31736F,
                    ModCount = 1,
                    ItemIndex = 0,
                    ItemInstanceLevel = 0,
                    ModList = new List<ExtraDataObjectInstance.ItemMods>()
                    {
                        new ExtraDataObjectInstance.ItemMods
                        {
                            index = 3469,
                        }
                    },
                }
            },
            Count = 1,
            ITEM_TRANSFER_REASON = 0,
        };

        // The operations run in list order: add the item, equip it, then remove the chargen item.
        return MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = LargeDataTransferTypes.item;
            item.DataStream = new LargeDataInventoryUpdate
            {
                InventoryUpdateEntities = new List<LargeDataInventoryUpdate.InventoryUpdateEntity>
                {
                    new LargeDataInventoryUpdate.InventoryUpdateEntity
                    {
                        entityID = actor.EntityId,
                        operations = new List<LargeDataInventoryUpdate.Operations>
                        {
                            new LargeDataInventoryUpdate.Operations
                            {
                                OperationType = LargeDataInventoryUpdate.OperationTypes.Add,
                                OperationData = new LargeDataInventoryUpdate.OpTypeItemData
                                {
                                    inventoryItem = pipboyItemChange
                                },
                            },
                            new LargeDataInventoryUpdate.Operations
                            {
                                OperationType = LargeDataInventoryUpdate.OperationTypes.Equip,
                                OperationData = new LargeDataInventoryUpdate.OpTypeItemData
                                {
                                    inventoryItem = pipboyItemEquip
                                },
                            },
                            new LargeDataInventoryUpdate.Operations
                            {
                                OperationType = LargeDataInventoryUpdate.OperationTypes.Remove,
                                OperationData = new LargeDataInventoryUpdate.OpTypeItemData
                                {
                                    inventoryItem = pipboychargenItemRemove
                                },
                            },
                        }
                    }
                }
            };
        });
    }


    public BaseGameNetworkMessage ProgressQuest(uint instanceid, FormIndexLists.Quests questindex, List<short> eventtype, List<short> indices, List<short> states)
    {
        // Builds the batched objective message without queuing it. The three lists are parallel,
        // one entry per event.
        return MessageTransformer.New<BGSQuestObjectiveInstanceEventBatchedEventMsg>(item =>
        {
            item.ProgressMeter = 0xFF;
            item.QuestInstanceID = instanceid;
            item.QuestIndex = questindex;
            item.AnnounceState = 0;
            item.SharedFromPlayerID = 0xFFFFFFFF;
            item.timeManager = new();
            item.BGSQuestObjectiveInstanceEventType = eventtype;
            item.ObjectiveIndices = indices;
            // Each state is cast from short to byte before the enum cast; for example, 300 becomes
            // 44.
            item.QuestObjectiveStates = states.ConvertAll(s => (QuestObjectiveState)(byte)s);
        });
    }

    public void UpdateQuestTarget(Actor actor)
    {
        // Removes target 38849 on objective 100, the target added by the objective-100 timer in
        // QuestObjectives.
        var removed = new List<LargeDataQuestTargetUpdate.RemovedTarget>();

        removed.Add(new LargeDataQuestTargetUpdate.RemovedTarget
        {
            _QuestKey = new QuestKey { QuestIndex = QuestIndex, QuestInstanceID = GetCharGenInstanceId(actor), ObjectiveIndex = 100, },
            TargetInstanceID = 38849,
        });


        WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = LargeDataTransferTypes.quest;
            item.DataStream = new LargeDataQuestTargetUpdate
            {
                RemovedTargets = removed,
                TargetLists = new List<LargeDataQuestTargetUpdate.TargetList>(),
            };
        }));
    }

    public void RemoveTheDamnDoor(Actor actor)
    {
        // Baselines are reset before the collision and door messages are queued, so those follow
        // the reset state.
        ResetPlayerStateBaselinesForChargenTransition(actor);

        WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<ClientSpecificCollisionChangeMsg>(item =>
        {
            item.DisableCollision = true;
            // Collision is turned off for the chargen collision marker only on this player's
            // client.
            item.EntityID = actor.charGenlocationData.CollisionMarkerID;
        }));
        Logging.Write(LogLevel.Info, "Remove door collision", actor.EntityId);

        OpenChargenDoor(actor);
        Logging.Write(LogLevel.Info, "open the door", actor.EntityId);

        // The objective batch reads the instance through the QuestInstances indexer rather than
        // the null-returning GetQuestInstance.
        var questInstance = actor.QuestInstances[QuestIndex];
        WorldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questInstance.QuestSequence, QuestIndex, new List<short> { 3 }, new List<short> { 100 }, new List<short> { 3 });
    }

    private void ResetPlayerStateBaselinesForChargenTransition(Actor actor)
    {
        // This list and the UpdateComponent calls below name the same nine components, and they
        // must be kept in step.
        var baselineComponents = new[]
        {
            ComponentType.ActorCoreSnapshotComponent,
            ComponentType.ActorValuesSnapshotComponentRepAll,
            ComponentType.ActorValuesSnapshotComponentRepOne,
            ComponentType.RemoteServerActorBehaviorComponent,
            ComponentType.PlayerCoreSnapshotComponent,
            ComponentType.PlayerPrivateCoreSnapshotComponent,
            ComponentType.PlayerPrivateQuestComponent,
            ComponentType.LowPriorityActorValuesSnapshotComponentRepAll,
            ComponentType.LowPriorityActorValuesSnapshotComponentRepOne,
        };

        // Both calls use the null-conditional operator, so an actor without a session skips the
        // clears but still runs the updates below.
        foreach (var component in baselineComponents)
            actor.Session?.ClearBaseOf(actor.EntityId, component);
        actor.Session?.ClearQueuedComponents(actor.EntityId, baselineComponents);

        // Each empty update applies no field change. It only runs the component through
        // UpdateComponent again after its baseline and queue were cleared.
        actor.UpdateComponent<ActorCoreSnapshotComponent>(_ => { });
        actor.UpdateComponent<ActorValuesSnapshotComponentRepAll>(_ => { });
        actor.UpdateComponent<ActorValuesSnapshotComponentRepOne>(_ => { });
        actor.UpdateComponent<RemoteServerActorBehaviorComponent>(_ => { });
        actor.UpdateComponent<PlayerCoreSnapshotComponent>(_ => { });
        actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(_ => { });
        actor.UpdateComponent<PlayerPrivateQuestComponent>(_ => { });
        actor.UpdateComponent<LowPriorityActorValuesSnapshotComponentRepAll>(_ => { });
        actor.UpdateComponent<LowPriorityActorValuesSnapshotComponentRepOne>(_ => { });
    }

    private void OpenChargenDoor(Actor actor)
    {
        var door = WorldState.DataService.Get<REFR>(actor.charGenlocationData.DoorID);
        // Without the door's REFR nothing is spawned; the error is logged and the method returns.
        if (door == null)
        {
            Logging.Write(LogLevel.Error, "Unable to open chargen door {0}: REFR not found",
                TypeHelpers.ToHex(actor.charGenlocationData.DoorID));
            return;
        }

        // The door is spawned again at its REFR position, rotation and scale, with the signature
        // taken from its base record.
        WorldState.ObjectManager.CreateAndSpawnObject(
            actor.charGenlocationData.DoorID,
            WorldState.DataService.GetResourceIDByFormID(actor.charGenlocationData.DoorID),
            door.Reference, door.Scale,
            TypeHelpers.ToVector3(door.Rotation), TypeHelpers.ToVector3(door.Position),
            actor.charGenlocationData.CellID, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false,
            500f, true, false, Server76.Common.Common.LockLevel.Novice, false, false, false, default,
            WorldState.DataService.GetSignatureByFormID(door.Reference).Signature);
    }

    public void ReclamationDay(AccountSession session)
    {
        var actor = session.ActiveActor;

        // The same two events are enabled at the start of this sequence as in the objective-100
        // timer.
        WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<EnableEventMsg>(item =>
        {
            item.ServerID = 0;
            item.EventType = 0;
            item.EventFlags = 1475;
            item.Enable = true;
            item.SenderID = 3;
        }));

        WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<EnableEventMsg>(item =>
        {
            item.ServerID = 0;
            item.EventType = 1;
            item.EventFlags = 315;
            item.Enable = true;
            item.SenderID = 3;
        }));

        // Every player uses the same literal instance id, 40947, for this quest.
        WorldState.QuestManager.InvokeQuest(actor, 40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, 10, (QuestFlags)43034785, 0, 8, 1, 0, false, true, 10, 0, 65535, null, false, 0, false, null, null, null, null, null, 0);
        WorldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, 40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, new List<short> { 1 }, new List<short> { 10 }, new List<short> { 1 });
        WorldState.QuestManager.SetHUDQuestText(40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, session, 65535, 0, 8, 0);

        actor.UpdateComponent<PlayerPrivateQuestComponent>(item =>
        {
            // Records the quest in slot 9 of the player's private quest component under that
            // instance id.
            item.SetQuest(9, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, 40947, true, true);
        });

        // The same id appears in StageTriggers for stage 900, where it is mapped per chargen cell;
        // here it is spawned unmapped in Appalachia.
        WorldState.ObjectManager.CreateAndSpawnObject(2573857, 106753225, 140515, 1f,
            default, default, WorldStateService.Appalachia, 1, 0, 0, true, false, 0, false, 0, 0, false, 0, 0, false, false);

        // The exit-vault script targets the player's own entity and passes it as the parameter.
        WorldState.QueueService.Queue(actor.Session, QueueExitVaultScript(session.ActiveActor.EntityId));
        WorldState.QuestManager.InvokeQuest(actor, 40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, 10, (QuestFlags)43034785, 0, 6, 1, 0, false, false, 10, 0, 65535, null, false, 0, false, null, null, null, null, null, 0);
        WorldState.QuestManager.InvokeQuest(actor, 40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, 10, (QuestFlags)43034785, 0, 14, 1, 0, false, false, 10, 0, 65535, null, false, 0, false, null, null, null, null, null, 0);
        WorldState.QuestManager.SetHUDQuestText(40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, session, 65535, 0, 14, 0);
        WorldState.QuestManager.InvokeQuest(actor, 40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, 13, (QuestFlags)43034657, 0, 3, 1, 0, false, false, 10, 0, 65535, null, false, 0, false, null, null, null, null, null, 0);
        WorldState.QuestManager.SetHUDQuestText(40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, session, 65535, 0, 3, 0);
        // Both objective batches pass an extra trailing argument of 1, which the earlier calls in
        // this file do not.
        WorldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, 40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, new List<short> { 4 }, new List<short> { 10 }, new List<short> { 0 }, 1);
        WorldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, 40947, FormIndexLists.Quests.CRD_ScriptedLeaveBoat, new List<short> { 4, 1 }, new List<short> { 15, 15 }, new List<short> { 1, 1 }, 1);

        var targetlist = new List<LargeDataQuestTargetUpdate.TargetList>();
        var targets = new List<LargeDataQuestTargetUpdate.Target>();
        targets.Add(new LargeDataQuestTargetUpdate.Target
        {
            TargetInstanceID = 39221,
            cFlags = 128,
            _Radius = 0,
            TargetRefsSize = 1,
            TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef> { new LargeDataQuestTargetUpdate.TargetRef {
                // The target and local tracking target are one fixed id, keyed to objective 10 of
                // the fixed instance.
                Target = 5426193,
                LocalTrackingTarget = 5426193,
                WorldTrackingTarget = 0,
                FallbackCoords = new Vector2(3.402823f, 3.402823f),
                QuestItem = false,
                Flags = 16
            } },
            _QuestKey = new QuestKey
            {
                QuestIndex = FormIndexLists.Quests.CRD_ScriptedLeaveBoat,
                QuestInstanceID = 40947,
                ObjectiveIndex = 10,
            },
        });
        targetlist.Add(new LargeDataQuestTargetUpdate.TargetList
        {
            Targets = targets
        });
        WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = LargeDataTransferTypes.quest;
            item.DataStream = new LargeDataQuestTargetUpdate
            {
                TargetLists = targetlist,
                RemovedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>(),
            };
        }));

        // After the timer fires, six dialogue lines play in a nested chain. Each line starts from
        // the previous one's callback, and the XP is applied only after the last line finishes.
        WorldState.TimerService.CreateTimer(5, delegate (uint id)
        {
            WorldState.DialogueManager.PlayDialog(505731, session.ActiveActor.EntityId, actor, callback: () =>
            {
                WorldState.DialogueManager.PlayDialog(505724, session.ActiveActor.EntityId, actor, callback: () =>
                {
                    WorldState.DialogueManager.PlayDialog(565121, session.ActiveActor.EntityId, actor, callback: () =>
                    {
                        WorldState.DialogueManager.PlayDialog(565115, session.ActiveActor.EntityId, actor, callback: () =>
                        {
                            WorldState.DialogueManager.PlayDialog(5381992, session.ActiveActor.EntityId, actor, callback: () =>
                            {
                                WorldState.DialogueManager.PlayDialog(5813186, actor.EntityId, actor, callback: () =>
                                {
                                    // Grants 200 XP from the quest source once the dialogue chain
                                    // completes.
                                    WorldState.Progression.ApplyXP(session, 200, Server76.Logic.World.Managers.XPSource.Quest);
                                });
                            });
                        });
                    });
                });
            });
        }, false, false, false, 0);

    }

    public BaseGameNetworkMessage SetOutfit(Actor actor, bool dirty = false)
    {

        var loginoutfits = new List<uint> { 5677501, 1038760, 3460872, 5793087, 1127909, 4428325, 4805323, 1101690, 1488029, 1488022, 2847293, 4409285, 1330947, 5875725, 5598556, 5628117, 6129390, 2912127, 5628125, 5523058, 2451178, 5585472, 5864046, 5913407, 6049591, 1406151, 5620735, 4408648, 4671955, 1214359, 6178972, 5668169, 5908532, 651858, 5676561, 5696059, 5628128, 4085608, 5535828, 4525070, 5817730, 2795040, 5722973 };
        var dirtyloginoutfits = new List<uint> { 1690547, 1335671, 1277196, 1488021, 5904355, 5908618, 1120706, 5598557, 5628119, 5628120, 2795698, 4532746, 1127913, 6076893, 5827602, 4121536, 5829209, 5882388, 5913526, 6053719, 4801189, 98956, 4671959, 1369483, 4706824, 4792391, 914517, 429299, 4115289, 5913524 };

        // The dirty flag only chooses which outfit list the random pick comes from.
        var currentloginoutfit = dirty ? dirtyloginoutfits : loginoutfits;
        // The random result indexes the chosen list directly, so it must be below that list's
        // count.
        int index = MersenneRandom.Random(0, currentloginoutfit.Count);
        // Each call takes a new item serial from the pool, so repeated calls give distinct
        // serials.
        var serialid = WorldState.PoolService.GetFreeID(PoolTypes.ITEM);

        Logging.Write(LogLevel.Info, "Login outfit {0} selected", currentloginoutfit[index]);
        var loginoutfit = new InventoryItemNetworkData()
        {
            ItemFormID = currentloginoutfit[index],
            SerializeID = serialid,
            QuickKeyIndex = -2,
            IsDefaultItem = false,
            IsEquipped = false,
            ExtraDataCount = 1,
            PlaySound = true,
            ShowHUDDamage = true,
            ExtraDataList = new List<ExtraDataBase>() {
                new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    DurabilityRoll = 0.550055F,
                    ModCount = 1,
                    ItemIndex = 0,
                    ItemInstanceLevel = 0,
                    ModList = new List<ExtraDataObjectInstance.ItemMods>()
                    {
                        new ExtraDataObjectInstance.ItemMods
                        {
                            index = 6639,
                        }
                    },
                }
            },
            Count = 1,
            ITEM_TRANSFER_REASON = 0,
        };

        var s2 = new InventoryItemNetworkData()
        {
            ItemFormID = currentloginoutfit[index],
            SerializeID = serialid,
            QuickKeyIndex = -2,
            IsDefaultItem = false,
            IsEquipped = false,
            ExtraDataCount = 1,
            ExtraDataList = new List<ExtraDataBase>() {
                new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    DurabilityRoll = 0.550055F,
                    ModCount = 1,
                    ItemIndex = 0,
                    ItemInstanceLevel = 0,
                    ModList = new List<ExtraDataObjectInstance.ItemMods>()
                    {
                        new ExtraDataObjectInstance.ItemMods
                        {
                            index = 6639,
                        }
                    },
                }
            },
            Count = 1,
            ITEM_TRANSFER_REASON = 0,
        };

        var s3 = new InventoryItemNetworkData()
        {
            ItemFormID = currentloginoutfit[index],
            SerializeID = serialid,
            QuickKeyIndex = -2,
            IsDefaultItem = false,
            IsEquipped = true,
            ExtraDataCount = 1,
            ExtraDataList = new List<ExtraDataBase>() {
                new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    DurabilityRoll = 0.550055F,
                    ModCount = 1,
                    ItemIndex = 0,
                    ItemInstanceLevel = 0,
                    ModList = new List<ExtraDataObjectInstance.ItemMods>()
                    {
                        new ExtraDataObjectInstance.ItemMods
                        {
                            index = 6639,
                        }
                    },
                }
            },
            Count = 1,
            ITEM_TRANSFER_REASON = 0,
        };
        // The single record is sent three times, as Update, then Equip, then Add, all under the
        // same serial.
        return MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = LargeDataTransferTypes.item;
            item.DataStream = new LargeDataInventoryUpdate
            {
                InventoryUpdateEntities = new List<LargeDataInventoryUpdate.InventoryUpdateEntity>
                {
                    new LargeDataInventoryUpdate.InventoryUpdateEntity
                    {
                        entityID = actor.EntityId,
                        operations = new List<LargeDataInventoryUpdate.Operations>
                        {
                            new LargeDataInventoryUpdate.Operations
                            {
                                OperationType = LargeDataInventoryUpdate.OperationTypes.Update,
                                OperationData = new LargeDataInventoryUpdate.OpTypeItemData
                                {
                                    inventoryItem = loginoutfit
                                },
                            },
                            new LargeDataInventoryUpdate.Operations
                            {
                                OperationType = LargeDataInventoryUpdate.OperationTypes.Equip,
                                OperationData = new LargeDataInventoryUpdate.OpTypeItemData
                                {
                                    inventoryItem = loginoutfit
                                },
                            },
                            new LargeDataInventoryUpdate.Operations
                            {
                                OperationType = LargeDataInventoryUpdate.OperationTypes.Add,
                                OperationData = new LargeDataInventoryUpdate.OpTypeItemData
                                {
                                    inventoryItem = loginoutfit
                                },
                            },
                        }
                    }
                }
            };
        });
    }

    /// <summary>
    /// Dialogue triggers for the placed chargen NPCs, and the robot NPC for the cell.
    /// </summary>
    private void AddDialogs(uint cellID)
    {
        // Each placed NPC is looked up by its mapped id for this cell. Missing NPCs are skipped
        // without logging, and since AddDialogs runs once per cell, an NPC that spawns later gets
        // no trigger here.
        if (WorldState.ActorManager.TryGetActor(ChargenCells.Map(3606225u, cellID), out var gaypeChargen))
            WorldState.NPCDataHelper.CreateDialogTrigger(gaypeChargen, new List<ActorDialog>
            {
                new ActorDialog { TopicID = 5199939, DialogID = 5199940 },
                new ActorDialog { TopicID = 5199939, DialogID = 5199941 },
                new ActorDialog { TopicID = 5199939, DialogID = 5199942 },
                new ActorDialog { TopicID = 5199939, DialogID = 5199943 },
                new ActorDialog { TopicID = 5199939, DialogID = 5199944 },
            });

        if (WorldState.ActorManager.TryGetActor(ChargenCells.Map(5199979u, cellID), out var incomeWarning))
            WorldState.NPCDataHelper.CreateDialogTrigger(incomeWarning, new List<ActorDialog>
            {
                new ActorDialog { TopicID = 5199918, DialogID = 5199920 },
                new ActorDialog { TopicID = 5199918, DialogID = 5199921 },
                new ActorDialog { TopicID = 5199918, DialogID = 5199922 },
                new ActorDialog { TopicID = 5199918, DialogID = 5199923 },
                new ActorDialog { TopicID = 5199918, DialogID = 5199924 },
            });

        if (WorldState.ActorManager.TryGetActor(ChargenCells.Map(5199976u, cellID), out var siblingCitizen))
            WorldState.NPCDataHelper.CreateDialogTrigger(siblingCitizen, new List<ActorDialog>
            {
                new ActorDialog { TopicID = 5199960, DialogID = 5199961 },
                new ActorDialog { TopicID = 5199960, DialogID = 5199962 },
                new ActorDialog { TopicID = 5199960, DialogID = 5199963 },
                new ActorDialog { TopicID = 5199960, DialogID = 5199964 },
                new ActorDialog { TopicID = 5199960, DialogID = 5199965 },
                new ActorDialog { TopicID = 5199960, DialogID = 5199966 },
                new ActorDialog { TopicID = 5199960, DialogID = 5199967 },
            });

        if (WorldState.ActorManager.TryGetActor(ChargenCells.Map(5199978u, cellID), out var joeChargen))
            WorldState.NPCDataHelper.CreateDialogTrigger(joeChargen, new List<ActorDialog>
            {
                new ActorDialog { TopicID = 5199930, DialogID = 5199931 },
                new ActorDialog { TopicID = 5199930, DialogID = 5199932 },
                new ActorDialog { TopicID = 5199930, DialogID = 5199933 },
                new ActorDialog { TopicID = 5199930, DialogID = 5199934 },
                new ActorDialog { TopicID = 5199930, DialogID = 5199935 },
                new ActorDialog { TopicID = 5199930, DialogID = 5199936 },
                new ActorDialog { TopicID = 5199930, DialogID = 5199937 },
                new ActorDialog { TopicID = 5199930, DialogID = 5199938 },
            });

        if (WorldState.ActorManager.TryGetActor(ChargenCells.Map(5199977u, cellID), out var lundyChargen))
            WorldState.NPCDataHelper.CreateDialogTrigger(lundyChargen, new List<ActorDialog>
            {
                new ActorDialog { TopicID = 5199952, DialogID = 5199953 },
                new ActorDialog { TopicID = 5199952, DialogID = 5199954 },
                new ActorDialog { TopicID = 5199952, DialogID = 5199955 },
                new ActorDialog { TopicID = 5199952, DialogID = 5199956 },
                new ActorDialog { TopicID = 5199952, DialogID = 5199957 },
                new ActorDialog { TopicID = 5199952, DialogID = 5199958 },
                new ActorDialog { TopicID = 5199952, DialogID = 5199959 },
            });

        if (WorldState.ActorManager.TryGetActor(ChargenCells.Map(3606224u, cellID), out var justinChargen))
            WorldState.NPCDataHelper.CreateDialogTrigger(justinChargen, new List<ActorDialog>
            {
                new ActorDialog { TopicID = 5199945, DialogID = 5199946 },
                new ActorDialog { TopicID = 5199945, DialogID = 5199947 },
                new ActorDialog { TopicID = 5199945, DialogID = 5199948 },
                new ActorDialog { TopicID = 5199945, DialogID = 5199949 },
                new ActorDialog { TopicID = 5199945, DialogID = 5199950 },
                new ActorDialog { TopicID = 5199945, DialogID = 5199951 },
            });

        if (WorldState.ActorManager.TryGetActor(ChargenCells.Map(3606223u, cellID), out var cobbChargen))
            WorldState.NPCDataHelper.CreateDialogTrigger(cobbChargen, new List<ActorDialog>
            {
                new ActorDialog { TopicID = 5199968, DialogID = 5199969 },
                new ActorDialog { TopicID = 5199968, DialogID = 5199970 },
                new ActorDialog { TopicID = 5199968, DialogID = 5199971 },
                new ActorDialog { TopicID = 5199968, DialogID = 5199972 },
                new ActorDialog { TopicID = 5199968, DialogID = 5199973 },
                new ActorDialog { TopicID = 5199968, DialogID = 5199974 },
                new ActorDialog { TopicID = 5199968, DialogID = 5199975 },
            });

        // This NPC also receives the StartDialogue action in Tick; the trigger here is added
        // separately.
        if (WorldState.ActorManager.TryGetActor(ChargenCells.Map(3437294u, cellID), out var crutchley))
            WorldState.NPCDataHelper.CreateDialogTrigger(crutchley, new List<ActorDialog>
            {
                new ActorDialog { TopicID = 3437276, DialogID = 3437277 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437278 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437279 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437280 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437281 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437282 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437283 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437284 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437285 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437286 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437287 },
                new ActorDialog { TopicID = 3437276, DialogID = 3437288 },
            });

        // only one robot NPC per cell
        if (WorldState.ActorManager.GetActors().Any(actor =>
            actor.baseNPCType == FormIndexLists.NPCs.chc_dozer_matched && actor.LocationId == cellID))
            return;

        // The mod ids repeat with different ModData_Index values; entries whose oModData is new()
        // carry default mod data.
        var dozerMods = new List<oMod>
        {
            new oMod { oModId = 294425, oModData = new() },
            new oMod { oModId = 1739547, oModData = new(), forcedInventoryItems = new() { 600672 } },
            new oMod { oModId = 1408149, oModData =
                new ExtraDataObjectInstance.ItemMods { index = 0, ModData_Disabled = false, ModData_Index = 1 },
                forcedInventoryItems = new() { 600674 } },
            new oMod { oModId = 1408155, oModData =
                new ExtraDataObjectInstance.ItemMods { index = 0, ModData_Disabled = false, ModData_Index = 2 },
                forcedInventoryItems = new() { 600673 } },
            new oMod { oModId = 294435, oModData = new(), forcedInventoryItems = new() { 177367 } },
            new oMod { oModId = 3486590, oModData = new() },
            new oMod { oModId = 294441, oModData = new() },
            new oMod { oModId = 294441, oModData =
                new ExtraDataObjectInstance.ItemMods { index = 0, ModData_Disabled = false, ModData_Index = 1 } },
            new oMod { oModId = 294441, oModData =
                new ExtraDataObjectInstance.ItemMods { index = 0, ModData_Disabled = false, ModData_Index = 2 } },
            new oMod { oModId = 294446, oModData = new() },
            new oMod { oModId = 469838, oModData = new() },
            new oMod { oModId = 830577, oModData = new() },
            new oMod { oModId = 830578, oModData = new() },
            new oMod { oModId = 294454, oModData = new() },
            new oMod { oModId = 294454, oModData =
                new ExtraDataObjectInstance.ItemMods { index = 0, ModData_Disabled = false, ModData_Index = 1 } },
            new oMod { oModId = 294454, oModData =
                new ExtraDataObjectInstance.ItemMods { index = 0, ModData_Disabled = false, ModData_Index = 2 } },
        };

        // The marker is spawned first because BuildNPC uses its mapped id as markerID.
        WorldState.ObjectManager.CreateAndSpawnObject(ChargenCells.Map(5280586u, cellID), 0,
            11490, 1f, new Vector3(0f, 0f, 145.513f),
            new Vector3(-164.34335f, 4695.199f, 512f), cellID, 1);

        // BuildNPC is called with false, and the built NPC's AI is then pinned to a fixed
        // position.
        WorldState.NPCDataHelper.BuildNPC(new NPCDefinition
        {
            achrID = 0,
            npcID = 5208561,
            npc = FormIndexLists.NPCs.chc_dozer_matched,
            markerID = ChargenCells.Map(5280586u, cellID),
            templateNPC = FormIndexLists.NPCs.chc_DozerTemplate,
            race = FormIndexLists.RaceList.human,
            oMods = dozerMods,
            spawnlocationCell = cellID,
            dialog = new List<ActorDialog>
            {
                new() { TopicID = 5199925, DialogID = 5199926 },
                new() { TopicID = 5199925, DialogID = 5199927 },
                new() { TopicID = 5199925, DialogID = 5199928 },
                new() { TopicID = 5199925, DialogID = 5199929 },
            },
            Name = "Roisterson"
        }, false).AI.SetFixedPosition(true);
    }

    public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
    {
        // A null object is logged together with the caller's stack trace.
        if (tesObject == null)
        {
            Logging.Write(LogLevel.Info, "Failed to invoke activation, missing object reference?, trace: {0}", StackTrace.WhoCalledFull());
            return;
        }

        // When no actor is passed, the object's own InteractingActor is used instead.
        if (interactingActor == null)
            interactingActor = tesObject.InteractingActor;

        if (interactingActor == null)
            return;

        // The base handler runs only for a registered peer with an active actor.
        if (!WorldState.ActorManager.TryGetPeer(interactingActor.EntityId, out var session) || session?.ActiveActor == null)
            return;

        // Players without an instance of the leave-boat quest return before the base handler, so
        // for them the activation does nothing.
        var quest = session.ActiveActor.GetQuestInstance(FormIndexLists.Quests.CRD_ScriptedLeaveBoat);
        if (quest == null)
            return;

        var innerLoopToAdvanceID = quest.QuestSequence;

        ChargenCells.Canonical(tesObject.EntityId);

        // Only activations that pass all the checks above reach the base handler.
        base.HandleActivation(tesObject, interactingActor);
    }
}
