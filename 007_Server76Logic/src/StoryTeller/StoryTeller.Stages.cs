using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.StoryTeller
{
    public sealed partial class StoryTeller
    {
        // Quests carrying a questline restart script resume their questline for the
        // owner, then stop themselves a second later.
        private void RunQuestlineRestartScript()
        {
            // Either restart script name matches, compared case-insensitively; a missing
            // definition, VM adapter or script list counts as no script.
            bool hasRestartScript = def?.Virtualmachineadapter?.Scripts?.Any(script =>
                string.Equals(script.Scriptname, "DefaultQuestlineRestartScript", StringComparison.OrdinalIgnoreCase)
                || string.Equals(script.Scriptname, "DefaultQuestlineRestartScriptB", StringComparison.OrdinalIgnoreCase)) ?? false;
            // Resuming needs an owner actor, so a server-owned quest with no OwnerActor never
            // resumes or stops itself here.
            if (!Active || !hasRestartScript || OwnerActor == null)
                return;
            DefaultQuestlineRestartScript.ResumeQuestline(world, QuestFormID, OwnerActor);
            // The stop is deferred by one second rather than called inline, so the questline
            // resume above runs while this quest is still active.
            world.TimerService.CreateTimer(1d, _ => StopQuest(), false, true);
        }

        // Start a QUST using the server (FO76) definition: allocate the deterministic
        // instance, fill its aliases, place recorded containers, and open at the
        // chosen/lowest entry stage. Enables the per-quest scripts via Active.
        public bool StartServerOwned(ushort stage = 0)
        {
            // A stageless quest is simply "on" — no stage to enter. Seed it as a
            // server-owned instance and fill every declared alias.
            if (def?.Stages == null || def.Stages.Count == 0)
            {
                // The stageless path leaves CurrentStage and stagesDone untouched, runs no stage
                // fragment and arms no stage rules; only the aliases and OnStoryStarted run.
                ServerOwned = true;
                InstanceID = QuestFormID;
                Active = true;
                foreach (uint aliasId in validAliases)
                    TryFillAliasFromPlan(aliasId);
                questScript?.OnStoryStarted();
                Logging.Write(LogLevel.Debug, "StoryTeller: started server-owned stageless controller {0}", QuestIndex);
                return true;
            }
            // Stage 0 means "pick the entry": the first non-null stage flagged StartsQuest,
            // otherwise the lowest index. With stages 20, 5 and 10 and none flagged, the quest
            // opens at 5.
            if (stage == 0)
            {
                List<QuestStage> definedStages = def.Stages
                    .Where(candidate => candidate != null)
                    .ToList();
                // A stage list that holds only nulls leaves no entry stage, so the start is
                // refused and nothing is marked active.
                if (definedStages.Count == 0)
                    return false;
                var startupStage = definedStages.FirstOrDefault(candidate =>
                    candidate.Flags.HasFlag(StageIndexFlags.StartsQuest));
                stage = startupStage?.StageIndex ?? definedStages.Min(candidate => candidate.StageIndex);
            }
            ServerOwned = true;
            InstanceID = QuestFormID;
            CurrentStage = SnapStage(stage);
            Active = true;
            // Recording the entry stage matters to SetStageCore, whose backwards gate consults
            // stagesDone.
            stagesDone.Add(CurrentStage);
            // Populate every AliasID the plan knows server-side so the enable
            // fragment reads filled aliases.
            FillDynamicAliases();
            ApplyQuestInitialPlacementScripts();
            ApplyQuestOnAddPlayerAliasRules();
            Logging.Write(LogLevel.Debug, "StoryTeller: started server-owned {0} at stage {1}", QuestIndex, CurrentStage);
            questScript?.OnStoryStarted();
            ApplyQuestOnAddPlayerActorValueRules();
            ApplyPlayerInstanceContainerRule();
            // Snapshot the entry stage BEFORE the fragment: the enable fragment can
            // call SetStage re-entrantly, leaving CurrentStage != entry.
            ushort entryStage = CurrentStage;
            RunStageFragment(entryStage);
            ApplyRandomStageRules(entryStage);   // Random-flagged stages pick one post-stage
            // Skip the entry post-stage work if the enable fragment (or anything it
            // cascaded into) has already ended the quest or moved it off the entry stage.
            if (!Active || CurrentStage != entryStage)
                return Active;
            questScript?.OnStoryStage(entryStage);
            ApplyQuestMapMarkerRules(entryStage);
            ArmQuestStageTimerRules(entryStage, true);
            ApplyStageFlags(entryStage);
            return Active;
        }

        // StartShared(owner, …) — the per-player / shared-instance entry point.
        // Pushes the quest onto the owning client's active-quest tracker.
        // sharedInstanceId is the QuestManager-allocated id that broadcast
        // SetQuestStage / QuestText / Objective must carry so every spectator's
        // QuestInstance line up with ours.
        public bool StartShared(AccountSession owner, uint sharedInstanceId,
            ushort stage = 10, uint timerMs = 0, IEnumerable<Alias> aliasFills = null,
            bool runInitialWorldFragments = true, bool externallyDriven = false)
        {
            // Instance id 0 is refused because every broadcast must carry a nonzero id that
            // spectators can match.
            if (owner?.ActiveActor == null || sharedInstanceId == 0)
                return false;
            // A shared quest needs both stages and objectives; a stageless or objectiveless QUST
            // is only startable through StartServerOwned.
            if (def?.Stages == null || def.Stages.Count == 0
                || def.Objectives == null || def.Objectives.Count == 0)
            {
                Logging.Write(LogLevel.Debug,
                    "StoryTeller: refusing to start shared {0} — QUST has {1} stages / {2} objectives",
                    QuestIndex,
                    def?.Stages?.Count ?? 0,
                    def?.Objectives?.Count ?? 0);
                return false;
            }
            stage = SnapStage(stage);
            Owner = owner;
            OwningPlayer = owner.ActiveActor.EntityId;
            InstanceID = sharedInstanceId;
            SharedInstance = true;
            // Only a start that runs its world fragments and is not externally driven owns the
            // shared world side.
            sharedWorldOwner = runInitialWorldFragments && !externallyDriven;
            this.externallyDriven = externallyDriven;
            CurrentStage = stage;
            if (aliasFills != null)
            {
                // Shared source quests create one canonical actor and expose it through
                // several source alias IDs. Apply those source links before tracker refs.
                foreach (Alias fill in aliasFills)
                    SetAliasInternal(fill.AliasId, fill.EntityId, fill.FormID == 0 ? fill.EntityId : fill.FormID, fill.RefDisplayMessageFormID);
            }
            if (!externallyDriven)
                ApplyQuestOnAddPlayerAliasRules();
            // Shared starts carry the HUD flag plus the startup flag.
            Flags |= QuestFlags.HUD;
            Flags |= QuestFlags.UnknownStartUp2;
            Active = true;
            stagesDone.Add(stage);
            SyncAllAliasActorDialogue();
            TagAliasQuestItems();

            // Play the quest on the owner's client, record its private slot, push the
            // HUD text, then send the stage itself.
            Actor ownerActor = owner.ActiveActor;
            // An owner who already holds this quest keeps their existing private slot; only a new
            // quest takes a free slot.
            int slot = ownerActor.QuestInstances.TryGetValue(QuestIndex, out QuestInstance existingQuest)
                ? (int)existingQuest.PrivateQuestIndex
                : QuestManager.FreeQuestSlot(ownerActor, QuestIndex, InstanceID);
            world.QuestManager.InvokeQuest(ownerActor, InstanceID, QuestIndex, stage, Flags,
                0, 8u,
                0, 0,
                false, true,
                NoLogStage, 0, ushort.MaxValue,
                AliasList(), timerMs != 0, timerMs, false, textVars);
            ownerActor.UpdateComponent<PlayerPrivateQuestComponent>(item =>
                item.SetQuest(slot, QuestIndex, InstanceID, true, true));
            // This replaces any earlier record for the quest, so its objective list starts empty.
            ownerActor.QuestInstances[QuestIndex] = new QuestInstance
            {
                PrivateQuestIndex = (uint)slot,
                QuestFormID = QuestFormID,
                Player = ownerActor.EntityId,
                QuestIndex = QuestIndex,
                CurrentStage = stage,
                Objectives = new List<short>(),
                QuestSequence = InstanceID
            };
            world.QuestManager.SetHUDQuestText(InstanceID, QuestIndex, owner, ushort.MaxValue,
                32626, 0, timerMs, AliasList(), textVars,
                null, stage);
            world.QuestManager.InvokeQuest(ownerActor, InstanceID, QuestIndex, stage, Flags,
                0, 3u,
                0, 0,
                false, false,
                NoLogStage, 0, ushort.MaxValue,
                AliasList(), timerMs != 0, timerMs, false, textVars);
            Logging.Write(LogLevel.Debug,
                "StoryTeller: started shared {0} instance 0x{1:X8} for 0x{2:X8} at stage {3}",
                QuestIndex, InstanceID, OwningPlayer, stage);

            // An externally driven start stops here: no start script, radio, actor values,
            // fragment, stage rules, watches or scenes.
            if (externallyDriven)
                return Active;

            questScript?.OnStoryStarted();
            world.QuestRadio?.Register(this);
            ApplyQuestOnAddPlayerActorValueRules();
            if (runInitialWorldFragments)
                RunStageFragment(stage);
            // Random stage rules apply even when runInitialWorldFragments is false and the
            // fragment was skipped.
            ApplyRandomStageRules(stage);
            if (!Active || CurrentStage != stage)
                return Active;
            questScript?.OnStoryStage(stage);
            ApplyQuestMapMarkerRules(stage);
            ArmQuestStageTimerRules(stage, true);
            ApplyStageFlags(stage);
            ApplyAliasScriptObjectiveWindows();
            ArmDistanceWatches();
            ArmLocationWatches();
            ArmCombatWatches();
            QueueScenesForStage(true);
            return Active;
        }

        // Advance the quest to the given stage and drive everything it does —
        // objectives, aliases, fragment. runFragment=false for seeding an
        // already-running quest's restore stage (its enable fragment ran in a past
        // session). Nested calls are capped at MaxSetStageDepth.
        public void SetStage(ushort stage, bool runFragment = true)
        {
            if (!Active)
                return;
            // The cap stops a fragment that sets stages in a loop from overflowing the stack; the
            // call is dropped and logged, not queued.
            if (setStageDepth >= MaxSetStageDepth)
            {
                Logging.Write(LogLevel.Info, "StoryTeller: {0} SetStage({1}) nesting exceeded {2} — ignored",
                    QuestIndex, stage, MaxSetStageDepth);
                return;
            }
            setStageDepth++;
            // The depth counter is lowered in finally, so an exception inside a stage cannot leave
            // it raised and block later calls.
            try { SetStageCore(stage, runFragment); }
            finally { setStageDepth--; }
        }

        // The real stage advance (SetStage minus the depth bookkeeping).
        private void SetStageCore(ushort stage, bool runFragment)
        {
            // Normalization runs before the virtual check, and a virtual stage is handled entirely
            // by the script: it is never snapped, recorded, saved or sent.
            stage = questScript?.NormalizeStoryStage(stage) ?? stage;
            if (questScript?.TryHandleVirtualStoryStage(stage) == true)
                return;
            ushort rawStage = stage;
            stage = SnapStage(stage);
            // A vanilla stage that the plan never landed on may have a stage range that
            // overlaps a defined boundary.
            if (stage != rawStage && (stage <= CurrentStage || stagesDone.Contains(stage)))
                return;   // don't let a continuation gate drag a live quest backwards
            if (questScript?.CanEnterStoryStage(stage) == false)
                return;   // author-owned predicate refuses desynchronised re-entry
            questScript?.BeforeStoryStage(stage);
            // Daily reputation is granted while CurrentStage still holds the previous stage.
            ApplyDailyReputationRewards(stage);
            CurrentStage = stage;
            stagesDone.Add(stage);
            RecordCheckpoint(stage);
            RequestOwnerSave("quest stage");
            SyncAllAliasActorDialogue();
            TagAliasQuestItems();
            // Keeps the owner's per-actor record in step, so a later slot reuse or save sees the
            // new stage.
            if (OwnerActor?.QuestInstances.TryGetValue(QuestIndex, out QuestInstance instance) == true)
                instance.CurrentStage = stage;

            // Tell the client the stage moved (objectives/aliases update there).
            // Skip when ServerOwned: the client never invoked this quest, so there
            // is no tracker entry to advance.
            if (!ServerOwned)
            {
                world.QuestManager.InvokeQuest(OwnerActor, InstanceID, QuestIndex, stage, Flags,
                    0, 6u,
                    0, 0,
                    false, false,
                    NoLogStage, 0, ushort.MaxValue,
                    AliasList(), false, 0, false, textVars);
                if (IsHudQuest)
                    world.QuestManager.SetHUDQuestText(InstanceID, QuestIndex, Owner, ushort.MaxValue,
                        32626, 0, 0, AliasList(), textVars,
                        null, stage);
            }

            // An externally driven quest only mirrors the stage: rewards are paid only when
            // PaysSharedStageRewards is set, and no fragment, scripts or rules run here.
            if (externallyDriven)
            {
                if (PaysSharedStageRewards)
                    GrantStageRewards(stage);
                RefreshConditionedObjectiveTargets();
                return;
            }

            // Grant stage EXP/caps (if any).
            GrantStageRewards(stage);

            if (runFragment)
                RunStageFragment(stage);

            // A post-stage script may end or advance this quest. In that case the
            // nested transition already owns rewards, objectives and fragment
            // execution; continuing with this outer call would rewrite the wrong stage.
            if (!Active || CurrentStage != stage)
                return;
            questScript?.OnStoryStage(stage);
            // OnStoryStage can itself end or advance the quest, so the guard is repeated after
            // each step that may cascade.
            if (!Active || CurrentStage != stage)
                return;
            ApplyRandomStageRules(stage);   // post-stage Random → one branch
            if (!Active || CurrentStage != stage)
                return;
            ApplyQuestMapMarkerRules(stage);
            ArmQuestStageTimerRules(stage, false);
            ApplyAliasScriptObjectiveWindows();
            // After the guards above, CurrentStage equals stage here.
            ApplyStageFlags(CurrentStage);
            ApplyCrossQuestStageLinks(stage);
            DriveAliasActorPackages(stage);  // reevaluate alias-owned packages for CTDA gates
            QueueScenesForStage(false);
            RefreshConditionedObjectiveTargets();
        }

        // Re-evaluate CTDA-conditioned objective target aliases. When the
        // currently-true alias set differs from what we last emitted for an
        // active objective, re-emit its targets so the client's QuestObjective
        // array carries the new alias set. Drops silently for objectives that
        // aren't currently displayed and for server-owned quests.
        //
        // Called from SetStage AFTER the stage's enable fragment has had a chance
        // to fill the conditioning aliases.
        private void RefreshConditionedObjectiveTargets()
        {
            // Server-owned quests have no client tracker to re-emit to.
            if (ServerOwned || !Active)
                return;
            foreach (short index in ActiveDisplayedObjectives())
            {
                IReadOnlyList<int> current = ActiveTargetAliasesFor(index);
                // Sorting makes the key independent of order: aliases 7,3 and 3,7 both give "3,7",
                // so reordering alone never triggers a re-send.
                string currentKey = string.Join(",", current.OrderBy(a => a));
                if (!emittedTargetAliasKeys.TryGetValue(index, out string lastKey) || lastKey != currentKey)
                {
                    emittedTargetAliasKeys[index] = currentKey;
                    // The first sighting of an objective only records its key; its targets were
                    // already sent when it opened, so only a later change re-sends them.
                    if (lastKey != null)
                        RefreshObjectiveTargets(index);
                }
            }
        }

        // Re-evaluate alias-owned packages against the new stage. Pairs with
        // RefreshConditionedObjectiveTargets and the scene-queue tail of SetStage.
        private void DriveAliasActorPackages(ushort stage)
        {
            // Duplicate alias/actor pairs are removed, and the list is copied before looping so
            // alias changes made during reevaluation cannot break the enumeration.
            foreach ((uint AliasId, uint EntityId) alias in aliases.Values
                .Select(alias => (AliasId: alias.AliasId, EntityId: alias.EntityId))
                .Concat(collectionExtraActors.SelectMany(pair => pair.Value
                    .Select(id => (AliasId: pair.Key, EntityId: id))))
                .Distinct()
                .ToList())
            {
                // Each alias is isolated so one failing actor does not stop the packages of the
                // rest.
                try
                {
                    // Both 0 and uint.MaxValue mean an empty alias.
                    if (alias.EntityId == 0 || alias.EntityId == uint.MaxValue)
                        continue;
                    if (!world.ActorManager.TryGetActor(alias.EntityId, out Actor actor))
                        continue;
                    // Actors owned by another quest are left to that quest's stages.
                    if (actor.OwningQuestFormId != QuestFormID)
                        continue;
                    List<uint> spawnPackages = actor.SpawnPackages;
                    if (spawnPackages == null || spawnPackages.Count == 0)
                        continue;
                    // The stage is stored on the actor before reevaluation so the package
                    // conditions read the new stage.
                    actor.OwningQuestStage = stage;
                    actor.AI?.ReevaluatePackages(actor.SpawnPackages);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Debug,
                        "StoryTeller: {0} failed to drive alias 0x{1:X} packages at stage {2}: {3}",
                        QuestIndex, alias.AliasId, stage, ex.Message);
                }
            }
        }

        // Follow structured SetsQuestStage graph edges through the runtime's canonical
        // public transition path. The linked quest owns its participant set and reward
        // policy; this method only activates that child when its author predicate is true.
        private void ApplyCrossQuestStageLinks(ushort stage)
        {
            foreach (StoryTellerLink link in plan.LinkGraph.Links)
            {
                // Only Stage→Quest "SetsQuestStage" edges leaving this exact stage, with a nonzero
                // target stage, are followed. The quest form must name a Quests member: form
                // 0x0001ABCD must exist as QUST_0001ABCD.
                if (link?.From == null || link.To == null
                    || !string.Equals(link.From.Type, "Stage", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(link.Relation, "SetsQuestStage", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(link.To.Type, "Quest", StringComparison.OrdinalIgnoreCase)
                    || !ushort.TryParse(link.From.Id, out ushort fromStage)
                    || fromStage != stage
                    || !ushort.TryParse(link.TargetStage, out ushort targetStage)
                    || targetStage == 0
                    || !TryParseHexForm(link.To.Id, out uint questFormId)
                    || !Enum.TryParse($"QUST_{questFormId:X8}", out Quests targetQuest))
                    continue;
                StoryTeller target = world.StoryTellers?.Get(OwningPlayer, targetQuest);
                // A linked quest is never started from here; it must already be active for the
                // same player.
                if (target == null || !target.Active)
                {
                    Logging.Write(LogLevel.Debug, "StoryTeller: {0} stage {1} has a SetsQuestStage link to {2} stage {3}, but that quest isn't active for player {4} — skipped",
                        QuestIndex, stage, targetQuest, targetStage, OwningPlayer);
                    continue;
                }
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} stage {1} matched authored SetsQuestStage link — setting {2} stage {3}",
                    QuestIndex, stage, targetQuest, targetStage);
                target.SetStage(targetStage, true);
            }
        }

        // Play the quest's expected forward track stage by stage — a deterministic
        // critical-path walk over every defined stage. maxSteps caps the walk;
        // quests with hundreds of stages just walk the first N. Returns the number
        // of stage transitions scheduled. The caller is responsible for having
        // started the quest; this just drives the timeline via the timer service.
        public int PlayThrough(int maxSteps = 200, float secondsPerStage = 2f)
        {
            // Without a stage list nothing is scheduled and 0 is returned.
            if (def?.Stages == null)
                return 0;

            // Critical path = the defined stage indices in ascending order.
            List<ushort> chain = def.Stages
                .Where(x => x != null)
                .Select(x => x.StageIndex)
                .Distinct()
                .OrderBy(x => x)
                .Take(maxSteps)
                .ToList();

            // Delays accumulate: three stages at 2 seconds fire at 2, 4 and 6 seconds.
            float at = 0;
            // Schedule each transition secondsPerStage after the previous one; each
            // goes through SetStage so clients and scripts see the advance.
            foreach (ushort nextStage in chain)
            {
                at += secondsPerStage;
                world.TimerService.CreateTimer(at, _ =>
                {
                    // Active is checked when each timer fires, so stopping the quest cancels the
                    // remaining steps in effect.
                    if (Active)
                        SetStage(nextStage);
                });
            }

            return chain.Count;
        }

        // Set one objective to a new state and fill the aliases it names so the
        // client can resolve its targets.
        public void SetObjective(short index, QuestObjectiveState state,
            QuestObjectiveInstanceEvent evt = QuestObjectiveInstanceEvent.UpdateFlags,
            byte announceState = 0) => SetObjectives(
                new[] { (index, state, evt) }, announceState);

        // Apply a batch of objective updates in one packet, then move the client's
        // objective targets: closed objectives drop theirs, newly displayed ones
        // gain theirs. A lone newly displayed objective with a timed rule gets its timer.
        public void SetObjectives(IReadOnlyCollection<(short, QuestObjectiveState, QuestObjectiveInstanceEvent)> updates,
            byte announceState = 0, bool timer = false, uint time = 0, byte progressMeter = 255,
            bool incrementingTimer = false)
        {
            if (!Active || updates == null || updates.Count == 0)
                return;
            List<short> events = new();
            List<short> indices = new();
            List<short> states = new();
            List<short> opened = new();
            List<short> closed = new();
            foreach ((short index, QuestObjectiveState state, QuestObjectiveInstanceEvent evt) in updates)
            {
                // An empty validObjectives list means no filter, and every index passes.
                if (validObjectives.Count > 0 && !validObjectives.Contains((ushort)index))
                {
                    Logging.Write(LogLevel.Debug, "StoryTeller: {0} dropping undefined objective {1} (not in QUST)",
                        QuestIndex, index);
                    continue;
                }
                // Repeating an objective's current state is a no-op: no packet, no save and no
                // target change.
                if (objectiveStates.TryGetValue(index, out QuestObjectiveState previous) && previous == state)
                    continue;
                bool displayed = state.HasFlag(QuestObjectiveState.Displayed)
                    && !state.HasFlag(QuestObjectiveState.Completed)
                    && !state.HasFlag(QuestObjectiveState.Failed);
                // Aliases are filled before the batch is emitted so the client can resolve the new
                // targets.
                if (displayed)
                    EnsureObjectiveAliasesFilled(index);
                objectiveStates[index] = state;
                events.Add((short)evt);
                indices.Add(index);
                states.Add((short)state);
                // Remove, Completed or Failed closes the objective even if Displayed is still set.
                if (evt == QuestObjectiveInstanceEvent.Remove
                    || state.HasFlag(QuestObjectiveState.Completed)
                    || state.HasFlag(QuestObjectiveState.Failed))
                    closed.Add(index);
                else if (displayed)
                    opened.Add(index);
            }
            // When every update was dropped or unchanged, nothing is saved or sent.
            if (indices.Count == 0)
                return;
            RequestOwnerSave("quest objective");
            // An automatic timer is added only when the caller asked for none and exactly one
            // objective opened. A 90-second rule gives 90000 ms, and the clamp keeps the result at
            // least 1 ms.
            if (!timer && opened.Count == 1)
            {
                QuestTimedObjectiveRule rule = plan.TimedObjectiveRuleFor(opened[0]);
                if (rule != null)
                {
                    timer = true;
                    time = (uint)Math.Clamp(rule.DurationSeconds * 1000f, 1f, uint.MaxValue);
                    incrementingTimer = true;
                }
            }
            EmitObjectiveBatch(events, indices, states, announceState, timer, time, progressMeter, incrementingTimer);
            // Closed targets are removed before opened ones are added.
            foreach (short index in closed)
                RemoveObjectiveTargets(index);
            foreach (short index in opened)
                AddObjectiveTargets(index);
            // Quest containers and timed objectives stay with the side that drives the quest, so
            // an externally driven copy skips them.
            if (!externallyDriven)
            {
                PopulateQuestContainersForObjectives(opened);
                ArmTimedObjectives(opened);
            }
        }

        // Re-send the targets of a displayed, uncompleted objective.
        internal void RefreshObjectiveTargets(short objective)
        {
            if (ServerOwned
                || !objectiveStates.TryGetValue(objective, out QuestObjectiveState state)
                || !state.HasFlag(QuestObjectiveState.Displayed)
                || state.HasFlag(QuestObjectiveState.Completed))
                return;
            RemoveObjectiveTargets(objective);
            AddObjectiveTargets(objective);
        }

        // Push an objective's progress meter (0–255) as current / required.
        internal void EmitObjectiveProgress(short objective, int current, int required)
        {
            // Objective 0 is ignored, and a required count of zero or less would divide by zero.
            // Integer math: 3 of 4 gives 3*255/4 = 191; overshooting is clamped to 255.
            if (objective == 0 || required <= 0)
                return;
            byte meter = (byte)Math.Clamp(current * 255 / required, 0, 255);
            // This sends Displayed without touching objectiveStates, so the recorded state stays
            // as it was.
            EmitObjectiveBatch(
                new List<short> { (short)QuestObjectiveInstanceEvent.UpdateFlags },
                new List<short> { objective },
                new List<short> { (short)QuestObjectiveState.Displayed },
                0, false, 0, meter, false);
        }

        private void EnsureObjectiveAliasesFilled(short index)
        {
            // Negative indices are skipped because the plan is keyed by ushort.
            if (index < 0)
                return;
            foreach (int aliasId in plan.TargetAliasesFor((ushort)index))
            {
                if (aliasId < 0)
                    continue;
                TryFillAliasFromPlan((uint)aliasId);
            }
        }

        // Resolve one alias from the QuestPlan's source evidence. This is required
        // for server-built containers: an empty alias cannot run any stage rule.
        internal bool TryFillAliasFromPlan(uint aliasId)
        {
            // A quest script can veto auto-filling any alias.
            if (questScript?.CanAutoFillStoryAlias(aliasId) == false)
                return false;
            // An already filled alias is never re-resolved; 0 and uint.MaxValue count as empty.
            if (aliases.TryGetValue(aliasId, out Alias alreadyFilled)
                && alreadyFilled.EntityId != 0
                && alreadyFilled.EntityId != uint.MaxValue)
                return true;
            // A fill can re-enter itself while the same alias is already being
            // populated; refuse the nested attempt.
            if (!aliasFillInProgress.Add(aliasId))
                return false;
            try
            {
                return TryFillAliasFromPlanCore(aliasId);
            }
            finally
            {
                aliasFillInProgress.Remove(aliasId);
            }
        }

        // Populate one alias through the same plan-owned resolver as its authored
        // single-reference fill, then advertise the alias as a collection: every
        // matching location reference joins the alias, and a filled actor anchor
        // spawns its collection squad with the anchor's own definition and position.
        internal bool TryFillAliasCollectionFromPlan(uint aliasId)
        {
            // The alias is marked as an explicit collection even when the fill below fails.
            explicitCollectionFills.Add(aliasId);
            bool filled = TryFillAliasFromPlan(aliasId);
            // Location references are monitored whether or not the anchor filled.
            foreach (uint matchRef in LocationCollectionReferences(aliasId))
                MonitorAlias(aliasId, matchRef);
            // The squad spawns once per alias; a later call finds collectionExtraActors already
            // keyed and skips it.
            if (filled
                && !collectionExtraActors.ContainsKey(aliasId)
                && aliases.TryGetValue(aliasId, out var anchorAlias)
                && world.ActorManager.TryGetActor(anchorAlias.EntityId, out Actor anchorActor))
            {
                var anchorDef = new NPCDefinition
                {
                    achrID = 0,
                    npcID = anchorActor.baseNPCType.GetFormID(),
                    npc = anchorActor.baseNPCType, templateNPC = anchorActor.baseNPCType,
                    race = anchorActor.Race, Name = anchorActor.Name,
                    position = anchorActor.Position, spawnlocationCell = anchorActor.LocationId,
                    realCellID = anchorActor.LocationId, AliasPackages = anchorActor.SpawnPackages,
                    OwningQuestFormId = QuestFormID, OwningQuestStage = CurrentStage,
                };
                SpawnCollectionSquad(aliasId, anchorDef, anchorActor.Position,
                    anchorActor.LocationId);
            }
            return filled;
        }

        private bool TryFillAliasFromPlanCore(uint aliasId)
        {
            // Resolution order: forced ref, location map marker, linked-location marker, event
            // data, NearAlias, created event member, and last object creation. The first nonzero
            // reference wins.
            uint referenceId = plan.ForcedRefFor(aliasId);
            if (referenceId == 0)
            {
                // Location aliases resolve to the location's map marker.
                uint locationId = plan.LocationFor(aliasId);
                if (locationId == 0)
                    locationId = ResolveConditionalLocationAlias(aliasId);
                if (locationId != 0)
                    referenceId = ResolveMapMarkerRef(locationId, MapMarkerRefType);
            }
            if (referenceId == 0)
            {
                uint linkedLocationId = plan.LinkedLocationFor(aliasId);
                uint markerRefType = plan.LocationMarkerRefTypeForAlias(aliasId);
                // The linked location is used only when the alias also names its own marker ref
                // type.
                if (linkedLocationId != 0 && markerRefType != 0)
                    referenceId = ResolveMapMarkerRef(linkedLocationId, markerRefType);
            }

            var aliasDef = plan.RefAliasDef(aliasId);
            // Event-relative fills.
            if (referenceId == 0 && aliasDef != null && !string.IsNullOrEmpty(aliasDef.FromEventData))
                referenceId = ResolveFromEventRef(aliasDef);
            // NearAlias fallback for aliases that only carry a NearAlias relation.
            if (referenceId == 0 && aliasDef?.NearAlias != null)
                referenceId = ResolveNearAliasRef(aliasId, aliasDef);
            // Creation events resolve to a member the quest creates this run.
            if (referenceId == 0)
            {
                string eventMember = plan.EventFillFor(aliasId);
                if (eventMember != null)
                    referenceId = ResolveEventMember(eventMember);
            }
            if (referenceId != 0)
            {
                uint entityId = ResolveAliasEntity(referenceId, aliasId);
                // A reference that yields no entity falls through to object creation.
                if (entityId != 0)
                {
                    FillAlias(aliasId, entityId);
                    return true;
                }
            }

            // No recorded ref — only meaningful when the alias CREATES its object.
            uint createObject = aliasDef?.CreateObject ?? 0;
            // Without a CreateObject the alias stays empty and false is returned.
            return createObject != 0 && TryCreateAliasReference(aliasId, aliasDef);
        }
    }
}
