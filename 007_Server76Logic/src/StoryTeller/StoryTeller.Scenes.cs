/*
 * Turns quest stage changes into objective packets, scene dispatch, stage-flag outcomes and alias
 * bindings for one quest instance. ApplyDerivedStage asks the plan for a stage's alias fills and
 * objective changes and passes the resulting list to SetObjectives. QueueScenesForStage picks the
 * scenes that begin at the current stage, resolves their speaking aliases to live actors and hands
 * each scene to the quest radio or the dialogue manager. Scene completion comes back through
 * ApplySceneEndStage and NotifyParentStageSet into SetStage. SetAliasInternal records an alias,
 * prepares its entity and requeues scenes, so a late fill can release a deferred scene; the
 * playedScenes set is shared by both dispatch paths and stops a recorded scene from being queued
 * again.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.CTDA;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.StoryTeller;

/// <summary>
/// Server-side driver for one ESM quest instance. Executes only the quest's authored ESM truth:
/// QUST objective defs, stage-triggered SCEN actions, conditions, aliases, and RefIDs.
/// Policy-heavy branches can be supplied by an explicit C# <see cref="StoryTellerQuestBase"/> wrapper.
/// </summary>
public sealed partial class StoryTeller
{
    /// <summary>
    ///   Applies one stage's derived alias fills and objective changes WITHOUT snapping the
    ///   stage number.
    /// </summary>
    private void ApplyDerivedStage(ushort stage,
        IReadOnlySet<short>? shownByFragment = null)
    {
        // When the C# quest script reports that it applied this stage's objectives itself, the
        // ESM-derived fills and objective changes are skipped entirely; a null script or a false
        // result falls through to the authored data.
        if (questScript?.ApplyStoryStageObjectives(stage) == true)
            return;

        // The plan works from the current objective states, the stages already done and the
        // active/complete flags, and gets EvaluateWorldCondition as a callback for any conditions
        // it needs to test.
        var actions = plan.DeriveStage(stage, objectiveStates, stagesDone,
            Active, Complete, EvaluateWorldCondition);

        foreach (var (alias, actor) in actions.FillAliases)
        {
            // A resolved entity of 0 means no actor was found, so the alias stays unfilled instead
            // of being bound to nothing.
            var entity = ResolveAliasEntity(actor, alias);
            if (entity != 0) FillAlias(alias, entity);
        }
        // Every alias that carries scripts gets another fill attempt from the plan, whether or not
        // this stage listed it.
        foreach (var alias in plan.AliasIdsWithScripts)
            TryFillAliasFromPlan(alias);

        List<(short, QuestObjectiveState, QuestObjectiveInstanceEvent)> display = new();
        // A stage with its own fragment is treated as owning objective display, so derived
        // Displayed entries are suppressed for it.
        var ownsObjectiveVisuals = HasStageFragment(stage);
        foreach (short idx in actions.DisplayObjectives)
        {
            // Displayed entries are added only when neither the stage fragment nor the quest
            // script owns the visuals.
            if (!ownsObjectiveVisuals && questScript?.OwnsStoryObjectives != true)
                display.Add((idx, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed));
        }

        foreach (short idx in actions.CompleteObjectives)
        {
            // Completions are not gated on the stage fragment, only on the quest script, and an
            // index the fragment already showed is skipped so it gets no second Completed event; a
            // null set lets every completion through.
            if (questScript?.OwnsStoryObjectives != true
                && (shownByFragment is null || !shownByFragment.Contains(idx)))
                display.Add((idx, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed));
        }

        // A stage with no objectives (e.g. a dialogue-only stage) produces no objective packet.
        if (display.Count == 0)
            Logging.Write(LogLevel.Trace, "StoryTeller: {0} stage {1} derived NO objective changes (QUST has {2} objectives) — no batch sent",
                QuestIndex, stage, def?.Objectives?.Count ?? 0);

        // The list is handed over even when empty; the trace above records that case.
        SetObjectives(display);
    }

    // Scenes the runtime dispatches. Read-only DERIVED VIEW of the authored SCEN bindings — no
    // scripted fallbacks.
    public IReadOnlyList<SCEN> Scenes => plan.Scenes;


    /// <summary>Scenes that begin at the current stage.</summary>
    public IReadOnlyList<SCEN> ScenesForStage(bool isStartStage = false)
        => plan.ScenesBeginningAt(CurrentStage, isStartStage).ToList();

    /// <summary>
    /// Dispatches each eligible scene at the current stage; called on stage changes and again after
    /// every alias fill, so a scene skipped for a missing speaker gets retried.
    /// </summary>
    private void QueueScenesForStage(bool isStartStage = false)
    {
        // Without an active owner actor the OwnerActor fallbacks below would have nothing to bind
        // to.
        if (!Active || Owner?.ActiveActor is null) return;

        foreach (var scene in ScenesForStage(isStartStage))
        {
            // A scene the radio takes is marked played inside TryBroadcastScene, so the later
            // dialogue path never sees it.
            if (scene is null || playedScenes.Contains(scene.FormID) || TryBroadcastScene(scene)) continue;

            // Collects the aliases a scene cannot run without: speakers of dialogue actions and,
            // below, the targets of response dialogue; a negative ActorId means no alias.
            var requiredAliases = new HashSet<int>();
            foreach (var action in scene.Actions ?? new List<SceneAction>())
            {
                if (action.ActorId >= 0 && action.Type is SceneActionType.Dialog
                    or SceneActionType.PlayerResponseDialog
                    or SceneActionType.NpcResponseDialog)
                    requiredAliases.Add(action.ActorId);
                // Only the two response-dialogue types name a target actor; every other type
                // yields -1, which is ignored.
                int target = action.Type switch
                {
                    SceneActionType.PlayerResponseDialog => action.PlayerDialogueActionPayload?.DialogueTargetActor ?? -1,
                    SceneActionType.NpcResponseDialog => action.NpcResponseDialogueActionPayload?.PlayerDialogue?.DialogueTargetActor ?? -1,
                    _ => -1,
                };
                // The target alias becomes required too, so a response scene waits until both
                // sides are bound.
                if (target >= 0) requiredAliases.Add(target);
            }
            // Maps each required alias id to the entity that will play it; this map is also handed
            // to the dialogue manager.
            Dictionary<int, uint> actorsByAlias = new();
            foreach (int aliasId in requiredAliases)
            {
                // An alias counts as filled only with an entity that is neither 0 nor
                // uint.MaxValue and that the actor manager still knows; failing that, a ref alias
                // named Player, PlayerRef or currentPlayer, in any case, is bound to the owner.
                if (aliases.TryGetValue((uint)aliasId, out var alias)
                    && alias.EntityId != 0 && alias.EntityId != uint.MaxValue
                    && world.ActorManager.GetActor(alias.EntityId) is not null)
                    actorsByAlias[aliasId] = alias.EntityId;
                else if (def?.RefAliases?.Any(candidate => (int)candidate.Id == aliasId
                    && (string.Equals(candidate.Name, "Player", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.Name, "PlayerRef", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.Name, "currentPlayer", StringComparison.OrdinalIgnoreCase))) == true)
                    actorsByAlias[aliasId] = OwnerActor.EntityId;
            }
            // Any unresolved alias defers the whole scene without marking it played, so a later
            // queue can pick it up.
            if (requiredAliases.Any(aliasId => !actorsByAlias.ContainsKey(aliasId)))
            {
                Logging.Write(LogLevel.Trace, "StoryTeller: {0} deferred scene 0x{1:X8}; required speaking alias(es) [{2}] are not filled",
                    QuestIndex, scene.FormID,
                    string.Join(",", requiredAliases.Where(aliasId => !actorsByAlias.ContainsKey(aliasId))));
                continue;
            }

            // Takes one resolved alias actor as the scene's primary actor; it is 0 when the scene
            // required no alias.
            uint actorEntity = actorsByAlias.Values.FirstOrDefault();
            bool hasDialogue = scene.Actions?.Any(action =>
                action.Type is SceneActionType.Dialog
                    or SceneActionType.PlayerResponseDialog
                    or SceneActionType.NpcResponseDialog) == true;
            // A dialogue scene with no speaking alias is deferred rather than voiced by the owner;
            // a scene without dialogue falls back to the owner below.
            if (actorEntity == 0 && hasDialogue)
            {
                Logging.Write(LogLevel.Trace, "StoryTeller: {0} deferred scene 0x{1:X8}; it has dialogue but no authored speaking alias",
                    QuestIndex, scene.FormID);
                continue;
            }
            if (actorEntity == 0) actorEntity = OwnerActor.EntityId;

            var targetActor = world.ActorManager.GetActor(actorEntity);
            // In a shared instance a participant other than the owner must be in the owner's
            // location and within SharedSceneJoinRange, otherwise the scene is skipped for this
            // owner without being marked played.
            if (SharedInstance && targetActor is not null && actorEntity != OwnerActor.EntityId)
            {
                if (targetActor.LocationId != OwnerActor.LocationId
                    || Vector3.Distance(targetActor.Position, OwnerActor.Position) > SharedSceneJoinRange)
                {
                    Logging.Write(LogLevel.Trace, "StoryTeller: {0} skipped scene 0x{1:X8} for distant participant 0x{2:X8}",
                        QuestIndex, scene.FormID, OwningPlayer);
                    continue;
                }
            }

            // Condition context: the speaker (or the owner if the actor lookup fails) as subject
            // and the owner as target.
            var sceneData = new StoryManagerEventData
            {
                actor = world.ActorManager.GetActor(actorEntity) ?? OwnerActor,
                targetActor = OwnerActor,
                QuestInstanceId = InstanceID,
            };
            // Conditions are tested only when the scene has some; a failed check leaves the scene
            // unplayed so a later queue can retry it.
            if (scene.Conditions is { Count: > 0 }
                && !world.StoryManager.CheckConditions(scene.Conditions, sceneData, 0u, 0u, true, 0))
                continue;

            // Mark before dispatch so onComplete, which advances the stage that selected this scene,
            // cannot dispatch the same scene a second time.
            playedScenes.Add(scene.FormID);
            // The completion callback routes through ApplySceneEndStage, so the parent stage
            // advances only when the scene finishes.
            if (!world.DialogueManager.QueueQuestScene(Owner, actorEntity, QuestFormID, InstanceID, scene,
                actorsByAlias, () =>
                {
                    ApplySceneEndStage(scene);
                }))
            {
                // A refused queue clears the mark, keeping the scene eligible for the next
                // attempt.
                playedScenes.Remove(scene.FormID);
                continue;
            }

            Logging.Write(LogLevel.Trace,
                "StoryTeller: {0} queued authored scene 0x{1:X8} at stage {2}{3}",
                QuestIndex, scene.FormID, CurrentStage, isStartStage ? " (quest start)" : "");

            // An OnBegin stage strictly between 0 and 65535 advances the parent immediately after
            // queuing; 0 and 65535 are treated as unset.
            if (scene.SetParentQuestStage?.OnBegin is { } start and > 0 and < ushort.MaxValue)
                NotifyParentStageSet(start);
        }
    }

    /// <summary>
    /// Chooses the parent stage to reach when a scene ends: an explicit OnEnd stage wins, otherwise
    /// the highest phase completion marker above the current stage.
    /// </summary>
    private void ApplySceneEndStage(SCEN completingScene)
    {
        // Uses the same 0 and 65535 "unset" bounds as OnBegin.
        if (completingScene.SetParentQuestStage?.OnEnd is { } exactEnd and > 0 and < ushort.MaxValue)
        {
            NotifyParentStageSet(exactEnd);
            return;
        }
        // SCEN records can keep the real parent-stage advancement on a phase's completion marker
        // instead of the scene's end stage. The authored next stage is the highest
        // positive completion marker above the current stage. This is still ESM-driven: no stage,
        // dialogue id, or quest-specific branch is invented here.
        int scenePhaseEnd = completingScene.PhaseList?.Select(phase => phase.ParentStageOnCompletion)
            .Where(value => value > CurrentStage && value < ushort.MaxValue)
            .DefaultIfEmpty((short)0)
            .Max() ?? 0;
        // Example: at stage 20 with phase markers 10, 30 and 50 the result is 50; with no marker
        // above 20, or no phase list, it is 0 and nothing is advanced.
        var nextStage = scenePhaseEnd > 0 ? (ushort)scenePhaseEnd : (ushort)0;
        if (nextStage > 0)
            NotifyParentStageSet(nextStage);
    }

    /// <summary>
    /// Returns true only when the scene is a broadcast scene and the radio accepted it; a null
    /// QuestRadio gives false, sending the scene down the dialogue path.
    /// </summary>
    private bool TryBroadcastScene(SCEN scene)
    {
        if (!QuestRadioManager.IsBroadcastScene(scene)
            || world.QuestRadio?.PlayScene(this, scene, () => ApplySceneEndStage(scene), false) != true)
            return false;

        // Marked only after the radio accepts, so a rejected broadcast can still be queued as
        // dialogue.
        playedScenes.Add(scene.FormID);
        Logging.Write(LogLevel.Trace, "StoryTeller: {0} put broadcast scene 0x{1:X8} on air at stage {2}",
            QuestIndex, scene.FormID, CurrentStage);
        // Broadcasts apply OnBegin in the same way as dialogue scenes.
        if (scene.SetParentQuestStage?.OnBegin is { } start and > 0 and < ushort.MaxValue)
            NotifyParentStageSet(start);
        return true;
    }

    /// <summary>Advance to a parent stage requested by a scene or a dialogue INFO.</summary>
    public void NotifyParentStageSet(int stage)
    {
        // Ignores inactive quests, out-of-range values and the current stage, so a scene or INFO
        // naming the stage already in force does not re-run it.
        if (!Active || stage <= 0 || stage >= ushort.MaxValue || stage == CurrentStage) return;
        SetStage((ushort)stage, true);
    }

    /// <summary>
    /// Build a read-only debugger view of one authored quest instance: generic stage/objective
    /// progress plus ESM-backed aliases, targets and scene/response coverage. No quest-specific
    /// branch is baked here.
    /// </summary>
    public StoryTellerDebugQuestSnapshot GetDebugSnapshot(string? source = null)
        => new()
        {
            QuestIndex = QuestIndex,
            QuestIndexName = QuestIndex.ToString(),
            QuestFormId = QuestFormID,
            EditorId = def?.EditorId,
            FullName = def?.FullName,
            InstanceId = InstanceID,
            OwningPlayer = OwningPlayer,
            CurrentStage = CurrentStage,
            Active = Active,
            Complete = Complete,
            Failed = Failed,
            ServerOwned = ServerOwned,
            Flags = Flags.ToString(),
            FlagsRaw = (uint)Flags,
            Source = source,
            StagesDone = stagesDone.OrderBy(s => s).ToList(),
            Stages = plan.DebugStages(stagesDone).ToList(),
            Objectives = plan.DebugObjectives(objectiveStates, CurrentStage, stagesDone, Active, Complete).ToList(),
            Aliases = plan.DebugAliases(aliases).ToList(),
            Targets = questTargets.Select(target => new StoryTellerDebugTargetSnapshot
            {
                TargetInstanceId = target.TargetInstanceID,
                ObjectiveIndex = target._QuestKey?.ObjectiveIndex ?? 0,
                QuestIndexName = target._QuestKey?.QuestIndex.ToString(),
                Flags = target.cFlags,
                Radius = target._Radius,
                Refs = target.TargetRefs?.Select(r => new StoryTellerDebugTargetRefSnapshot
                {
                    Target = r.Target,
                    LocalTrackingTarget = r.LocalTrackingTarget,
                    WorldTrackingTarget = r.WorldTrackingTarget,
                    FallbackCoords = r.FallbackCoords.ToString(),
                    QuestItem = r.QuestItem,
                    Flags = r.Flags,
                }).ToList() ?? new(),
            }).ToList(),
            Scenes = plan.DebugScenes().ToList(),
            Bindings = plan.DebugBindings().ToList(),
            InferredLinks = plan.DebugInferredLinks().ToList(),
            LinkGraph = plan.LinkGraph,
        };

    /// <summary>Execute one link as an explicit editor/debug override. Returns false when the
    /// link's endpoints are data, not executable quest truth.</summary>
    public bool ApplyDebugLink(StoryTellerLink link)
    {
        // Returns false with no side effects when inactive or when the link has no target
        // endpoint.
        if (!Active || link?.To is null) return false;
        // An Objective -CompletesTo-> link completes the source objective first; that completion
        // stands even if the target endpoint below is not executable and the method returns false.
        if (string.Equals(link.From?.Type, "Objective", StringComparison.OrdinalIgnoreCase)
            && short.TryParse(link.From.Id, out short completedObjective)
            && string.Equals(link.Relation, "CompletesTo", StringComparison.OrdinalIgnoreCase))
        {
            CompleteObjective(completedObjective);
        }
        // A parsable stage id goes through SetStage, so its scenes, flags and objectives run as
        // for any other stage change.
        if (string.Equals(link.To.Type, "Stage", StringComparison.OrdinalIgnoreCase)
            && ushort.TryParse(link.To.Id, out ushort stage))
        {
            SetStage(stage, true);
            Logging.Write(LogLevel.Trace, "StoryTeller: debug emitted link {0}:{1} -[{2}]-> Stage:{3} on {4} instance 0x{5:X8}",
                link.From?.Type, link.From?.Id, link.Relation, stage, QuestIndex, InstanceID);
            return true;
        }
        if (string.Equals(link.To.Type, "Objective", StringComparison.OrdinalIgnoreCase)
            && short.TryParse(link.To.Id, out short objective))
        {
            // Objective targets are set directly through SetObjective, without touching the stage.
            SetObjective(objective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Completed);
            Logging.Write(LogLevel.Trace, "StoryTeller: debug emitted link {0}:{1} -[{2}]-> Objective:{3} on {4} instance 0x{5:X8}",
                link.From?.Type, link.From?.Id, link.Relation, objective, QuestIndex, InstanceID);
            return true;
        }
        // Any other endpoint type, or an id that does not parse, ends here.
        return false;
    }

    /// <summary>Hook for a played dialogue INFO. Only applies when the INFO carries a
    /// SetParentQuestStage.</summary>
    public void NotifyInfoPlayed(INFO info)
    {
        // Only the OnCompletion or OnStart values decide the stage; any further filtering happens
        // in NotifyParentStageSet.
        if (info?.Setparentqueststage is null || !Active) return;
        // Prefer the explicit completion edge when present and fall back to the start edge.
        if (info.Setparentqueststage.Oncompletion > 0)
            NotifyParentStageSet(info.Setparentqueststage.Oncompletion);
        else if (info.Setparentqueststage.Onstart > 0)
            NotifyParentStageSet(info.Setparentqueststage.Onstart);
    }

    // ── internals ──────────────────────────────────────────────────────────

    /// <summary>Snap an arbitrary stage number to one actually defined by the QUST. Script-driven
    /// SetStage can target any uint16; FO76 QUST STGs are sparse, so out-of-range stages would
    /// orphan objectives.</summary>
    private ushort SnapStage(ushort stage)
    {
        // With no defined stages known the request passes through unchanged.
        if (validStages.Count == 0 || validStages.Contains(stage)) return stage;
        var sorted = validStages.OrderBy(x => x).ToList();
        // Picks the highest defined stage at or below the request, or the lowest defined one if
        // none is lower. Example: defined {10, 20, 40}; 30 snaps to 20 and 5 snaps to 10.
        var best = sorted.Where(s => s <= stage).DefaultIfEmpty(sorted[0]).Max();
        Logging.Write(LogLevel.Trace, "StoryTeller: {0} stage {1} not defined in QUST — snapping to {2}",
            QuestIndex, stage, best);
        return best;
    }

    /// <summary>Honour a stage's QUST flags: a logged STAGE_FLAG_QUEST_COMPLETE /
    /// STAGE_FLAG_QUEST_FAIL stage ends the quest itself. With no explicit flags, a vanilla
    /// final stage (INDEX_Flags bit 2) also completes the quest.</summary>
    private void ApplyStageFlags(ushort stage)
    {
        // A stage absent from the QUST has no flags to honour.
        var stg = def?.Stages?.FirstOrDefault(s => s.StageIndex == stage);
        if (stg is null) return;

        // The first log entry carrying either flag decides; within one entry failure is checked
        // before completion, and the quest script may defer either.
        foreach (var log in stg.LogEntries ?? new List<QuestLogEntry>())
        {
            if (log.StageFlags.HasFlag(QuestLogEntryFlags.FailQuest))
            {
                if (questScript?.TryDeferStoryFailure(stage) != true) FailQuest();
                return;
            }
            if (log.StageFlags.HasFlag(QuestLogEntryFlags.CompleteQuest))
            {
                if (questScript?.TryDeferStoryCompletion(stage) != true) CompleteQuest();
                return;
            }
        }
        // Reached only when no log entry carried a fail or complete flag; this path offers the
        // script no deferral.
        if (stg.Flags.HasFlag(StageIndexFlags.CompleteQuest))
            CompleteQuest();
    }

    /// <summary>
    /// Sends one batched objective event built from three parallel lists, one entry per objective
    /// change.
    /// </summary>
    private void EmitObjectiveBatch(List<short> eventTypes, List<short> indices,
        List<short> states, byte announceState, bool timer = false, uint time = 0,
        byte progressMeter = 255, bool incrementingTimer = false)
    {
        // The batch size is the longest of the three lists; unequal lengths are logged as errors.
        int count = Math.Max(eventTypes.Count, Math.Max(indices.Count, states.Count));
        if (eventTypes.Count != count || indices.Count != count || states.Count != count)
            Logging.Write(LogLevel.Error,
                "StoryTeller: {0} objective batch length mismatch (events={1} indices={2} states={3}) — padding to {4}",
                QuestIndex, eventTypes.Count, indices.Count, states.Count, count);
        // An empty batch sends nothing.
        if (count == 0) return;

        Logging.Write(LogLevel.Trace,
            "StoryTeller: {0} inst 0x{1:X8} BGS objective batch [{2} entries] announce={3} -> events [{4}] indices [{5}] states [{6}]",
            QuestIndex, InstanceID, count, announceState,
            string.Join(",", eventTypes), string.Join(",", indices), string.Join(",", states));

        // The trace above is still written for server-owned quests.
        if (ServerOwned) return; // server-owned quests have no client to update.
        world.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(OwnerActor,
            InstanceID, QuestIndex, eventTypes, indices, states, announceState,
            timer, time, null, progressMeter, incrementingTimer);
    }

    /// <summary>Shared FillAlias implementation. Records the alias, tracks and enables its object,
    /// starts alias monitoring, populates container items, syncs the bound actor's dialogue and
    /// requeues the stage's scenes.</summary>
    private void SetAliasInternal(uint aliasId, uint entityId, uint formId, uint refDisplayMessageFormId)
    {
        // When the QUST defines aliases, an id outside that set is dropped; an empty set accepts
        // any id.
        if (validAliases.Count > 0 && !validAliases.Contains(aliasId))
        {
            Logging.Write(LogLevel.Trace, "StoryTeller: {0} dropping undefined alias 0x{1:X} (not in QUST)", QuestIndex, aliasId);
            return;
        }

        // Replaces any earlier record for the same alias id.
        aliases[aliasId] = new Alias
        {
            AliasId = aliasId,
            EntityId = entityId,
            FormID = formId,
            RefDisplayMessageFormID = refDisplayMessageFormId,
        };

        // The entity is tracked and made activatable before monitoring starts and before its
        // container and dialogue are set up.
        EnsureAliasObjectTracked(entityId);
        EnableAliasActivation(entityId);
        MonitorAlias(aliasId, entityId);
        PopulateAliasContainerItems(aliasId, entityId);
        SyncAliasActorDialogue(aliasId, entityId);

        // A quest-created encounter actor can arrive AFTER the start/stage cascade queued the
        // authored scene, so requeue once the speaker binding actually fills. The
        // played-scene guard prevents duplicate authored scenes.
        if (Active && !externallyDriven)
            QueueScenesForStage(isStartStage: true);
    }

    /// <summary>
    /// Makes sure an alias entity exists in the world with registered bounds; a trigger-volume
    /// reference that is not loaded yet is spawned from its ESM reference.
    /// </summary>
    private void EnsureAliasObjectTracked(uint entityId)
    {
        // 0 and uint.MaxValue are treated as "no entity" throughout alias handling.
        if (entityId == 0 || entityId == uint.MaxValue) return;
        var entity = ResolveEntity(entityId);
        if (entity is not null)
        {
            entity.EnsureBoundsAndTriggerRegistered();
            return;
        }

        // Continues only for a reference with a base object and bounds whose base activator has a
        // trigger-volume editor id.
        var rawReference = world.DataService.Get<REFR>(entityId);
        if (rawReference is null || rawReference.Reference == 0 || rawReference.Bounds is null) return;
        var activator = world.DataService.Get<ACTI>(rawReference.Reference);
        if (!TesObject.IsTriggerVolumeEditorId(activator?.EditorId)) return;

        // An unknown signature defaults to ACTI, so the check below passes for it.
        var signature = world.DataService.GetSignatureByFormID(rawReference.Reference)?.Signature
                   ?? WorldSpaceSignature.ACTI;
        if (signature != WorldSpaceSignature.ACTI) return; // only activator-based trigger volumes

        // Spawn the trigger reference in its interior cell or the main world so its bounds get registered.
        var rawRef = world.ESM?.GetRawForm(entityId) as TESObjectREFR;
        var rawParentCellId = rawRef?.ParentObjectFormId ?? 0;
        var parentCell = rawParentCellId != 0 ? world.DataService.Get<CELL>(rawParentCellId) : null;
        // A reference whose parent cell is an interior is placed in that cell; anything else goes
        // to the main world.
        uint locationId = parentCell is not null && parentCell.Flags.HasFlag(CellFlags.IsInteriorCell)
            ? parentCell.FormID
            : WorldStateService.Appalachia;

        // The alias entity id is reused as the spawned object's id; a missing resource id is
        // looked up by FormID, a non-positive scale becomes 1 and a missing rotation or position
        // becomes zero.
        var spawned = world.ObjectManager.CreateAndSpawnObject(entityId,
            rawReference.ResourceId != 0 ? rawReference.ResourceId : world.DataService.GetResourceIDByFormID(entityId),
            rawReference.Reference,
            rawReference.Scale <= 0f ? 1f : rawReference.Scale,
            rawReference.Rotation is null ? Vector3.Zero : TypeHelpers.ToVector3(rawReference.Rotation),
            rawReference.Position is null ? Vector3.Zero : TypeHelpers.ToVector3(rawReference.Position),
            locationId,
            1, 0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false,
            500f, false, false, default(LockLevel), false, true, false, default(UInt128),
            signature, null, null, default(Quests), true, false, 0f, false, 0f, false, 0,
            false, false, false, true, false, 1f, false, 0u, false, null, uint.MaxValue, null,
            false, 0u, uint.MaxValue);
        spawned?.EnsureBoundsAndTriggerRegistered();
        if (spawned is not null)
            Logging.Write(LogLevel.Trace, "StoryTeller: {0} tracked DefaultBlankTrigger alias ref 0x{1:X8} with bounds {2} at {3} loc 0x{4:X8}",
                QuestIndex, entityId, spawned.Bounds, spawned.Position, spawned.LocationId);
    }

    private void EnableAliasActivation(uint entityId)
    {
        // Enables activation unless the entity belongs to an event quest that is currently active.
        var entity = ResolveEntity(entityId);
        if (entity is not null && (entity.QuestIndex == 0 || !world.QuestManager.ActiveEventQuests.ContainsKey(entity.QuestIndex)))
            entity.CanActivate = true;
    }

    private void SyncAllAliasActorDialogue()
    {
        // Re-binds every recorded alias, for example after the stage changes.
        foreach (var alias in aliases.Values)
            SyncAliasActorDialogue(alias.AliasId, alias.EntityId);
    }

    private void SyncAliasActorDialogue(uint aliasId, uint entityId)
    {
        // Unfilled aliases have no actor to bind.
        if (entityId == 0 || entityId == uint.MaxValue) return;
        // Bind the alias's NPC to this quest instance so its quest dialogue is unlocked;
        // actors with a session (players) are skipped.
        if (!world.ActorManager.TryGetActor(entityId, out var actor) || actor.Session is not null)
            return;
        // Overwrites any earlier binding, so the latest sync decides which quest and alias the NPC
        // answers for; an instance id of 0 falls back to the actor's own entity id.
        actor.DialogueQuest = new NpcDialogueQuestState
        {
            QuestFormID = QuestFormID,
            InstanceId = InstanceID != 0 ? InstanceID : actor.EntityId,
            Stage = CurrentStage,
            FilledAliasId = (int)aliasId,
            ServerOwnedQuest = ServerOwned,
        };
    }
}
