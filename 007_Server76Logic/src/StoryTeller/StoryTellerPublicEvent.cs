/*
 * Runs one shared instance of a public-event quest across many players: each joining player gets a
 * separate StoryTeller, while this object keeps the instance's stage, timer, filled aliases,
 * reward settings and keyed runtime state in one place. Join starts a player's StoryTeller at the
 * current stage and replays every stored alias to it; only the first successful join is told to
 * start world fragments. World events come in through the Notify methods, are forwarded to each
 * active participant, and the highest participant stage then becomes the shared stage, also
 * written to the EventQuestManager record. Stage, HUD, alias, objective and end-of-quest commands
 * fan out the same way; when ExternallyDriven is set the Notify methods forward nothing and return
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.PublicEvents;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.StoryTeller
{
    /// <summary>
    /// One shared execution of a public-event quest.
    ///
    /// The object deliberately sits above StoryTeller instances. Each player keeps
    /// their own quest-runtime shell, but stage/objective/fragment/reference state
    /// is forwarded through this one owner.
    /// </summary>
    public sealed class StoryTellerPublicEvent
    {
        /// <summary>
        /// Per-player runtimes keyed by the player actor's EntityId; an entry stays after its quest
        /// stops being active until Leave removes it or Join replaces it.
        /// </summary>
        private readonly Dictionary<uint, StoryTeller> participants = new();
        /// <summary>
        /// Alias state shared by the whole instance, keyed by alias id, so players who join later
        /// receive the same references.
        /// </summary>
        private readonly Dictionary<uint, (uint EntityId, uint FormId, uint RefDisplayMessageFormId)> filledAliases = new();
        /// <summary>
        /// Set only after a StartShared call succeeds; until then every Join counts as the first
        /// participant, so a failed first start lets the next player try again.
        /// </summary>
        private bool worldFragmentsStarted;
        private readonly WorldStateService world;
        /// <summary>
        /// Guards only runtimeState; the other collections here are used without this lock.
        /// </summary>
        private readonly object runtimeStateGate = new();
        /// <summary>
        /// Keys compare ordinally and case-sensitively, so "Votes" and "votes" are separate
        /// entries.
        /// </summary>
        private readonly Dictionary<string, object> runtimeState = new(StringComparer.Ordinal);

        /// <summary>
        /// startStage and timerMs seed CurrentStage and TimerMs, which Join later hands to each new
        /// StoryTeller.
        /// </summary>
        public StoryTellerPublicEvent(
            WorldStateService world,
            FormIndexLists.Quests questIndex,
            uint questFormId,
            uint instanceId,
            ushort startStage,
            uint timerMs,
            bool externallyDriven = false)
        {
            this.world = world;
            QuestIndex = questIndex;
            QuestFormId = questFormId;
            InstanceId = instanceId;
            CurrentStage = startStage;
            TimerMs = timerMs;
            ExternallyDriven = externallyDriven;
        }

        public bool ExternallyDriven { get; }
        public FormIndexLists.Quests QuestIndex { get; }
        public uint QuestFormId { get; }
        public uint InstanceId { get; }
        public ushort CurrentStage { get; private set; }
        public uint TimerMs { get; private set; }
        /// <summary>
        /// Copied into each StoryTeller that Join creates; the setter also pushes every change to
        /// all stored participants, active or not.
        /// </summary>
        private bool paysStageRewards;
        public bool PaysStageRewards
        {
            get => paysStageRewards;
            set
            {
                paysStageRewards = value;
                foreach (var participant in participants.Values)
                    participant.PaysSharedStageRewards = value;
            }
        }
        /// <summary>
        /// Handled like paysStageRewards: copied at join time and pushed to every stored
        /// participant when set.
        /// </summary>
        private Func<Actor, ushort, bool>? rewardGate;
        public Func<Actor, ushort, bool>? RewardGate
        {
            get => rewardGate;
            set
            {
                rewardGate = value;
                foreach (var participant in participants.Values)
                    participant.RewardGate = value;
            }
        }

        public StoryTeller? Join(AccountSession? session)
        {
            // Without an active actor there is no EntityId to key on, so nothing is created and
            // null is returned.
            if (session?.ActiveActor == null) return null;
            var actor = session.ActiveActor;
            // An active runtime is reused so repeated joins, such as from SyncParticipants, do not
            // restart the quest for that player; an inactive one falls through and is replaced
            // below.
            if (participants.TryGetValue(actor.EntityId, out var existing) && existing.Active)
                return existing;

            bool firstParticipant = !worldFragmentsStarted;
            // Each player gets a fresh quest script from the StoryTellers factory, with the
            // current reward flag and gate copied in at creation.
            var storyTeller = new StoryTeller(world, QuestIndex, world.StoryTellers.CreateSharedQuestScript(QuestIndex))
            {
                PaysSharedStageRewards = paysStageRewards,
                RewardGate = rewardGate
            };
            // Starts at the shared stage and timer with a copy of the stored aliases; on failure
            // nothing is recorded and worldFragmentsStarted stays unchanged.
            if (!storyTeller.StartShared(session, InstanceId, CurrentStage, TimerMs, AliasSnapshot(), firstParticipant, ExternallyDriven))
                return null;
            worldFragmentsStarted = true;
            participants[actor.EntityId] = storyTeller;
            // Only the first participant's own aliases seed the shared table; entity ids 0 and
            // uint.MaxValue are skipped as unfilled.
            if (firstParticipant)
            {
                foreach (var alias in storyTeller.AliasSnapshot())
                {
                    if (alias.EntityId != 0 && alias.EntityId != uint.MaxValue)
                        filledAliases[alias.AliasId] = (
                            alias.EntityId,
                            alias.FormID,
                            alias.RefDisplayMessageFormID);
                }
            }
            // Replays the whole table, including aliases the runtime already got through
            // StartShared, so every participant ends up with the same entries.
            foreach (var kvp in filledAliases)
                storyTeller.FillAlias(kvp.Key, kvp.Value.EntityId, kvp.Value.FormId, kvp.Value.RefDisplayMessageFormId);

            Logging.Write(LogLevel.DEBUG,
                "StoryTellerPublicEvent: joined player 0x{0:X8} to {1} shared instance 0x{2:X8}",
                actor.EntityId, QuestIndex, InstanceId);
            return storyTeller;
        }

        public void Leave(Actor? actor)
        {
            if (actor == null) return;
            // Removes the entry whether active or not, but only an active runtime is stopped.
            if (participants.Remove(actor.EntityId, out var storyTeller) && storyTeller.Active)
                storyTeller.StopQuest();
        }

        /// <summary>
        /// Adds late-joining players without re-running shared fragments or
        /// resetting the existing world instance.
        /// </summary>
        public void SyncParticipants(IEnumerable<Actor>? actors)
        {
            // A null sequence counts as empty; actors without a session make Join return null, and
            // players already active are left as they are.
            foreach (var actor in actors ?? [])
                Join(actor.Session);
        }

        /// <summary>
        /// Inactive entries stay in the dictionary but are reported as absent.
        /// </summary>
        public StoryTeller? ParticipantFor(uint playerEntityId)
            => participants.TryGetValue(playerEntityId, out var storyTeller) && storyTeller.Active
                ? storyTeller
                : null;

        /// <summary>
        /// Also drops runtimes whose owner has no session, and copies the result so the broadcast
        /// loops iterate a snapshot rather than the live dictionary.
        /// </summary>
        public IEnumerable<StoryTeller> ActiveParticipants
            => participants.Values.Where(st => st.Active && st.OwnerActor?.Session != null).ToList();

        /// <summary>
        /// Returns the typed adaptation object attached to this shared quest,
        /// creating it once on first access.
        ///
        /// Event adapters use this for people/choice/department state that is not a
        /// generic quest alias, so that every participant observes a single shared
        /// outcome tracker for the instance.
        /// </summary>
        public T GetOrCreateRuntimeState<T>(string key, Func<T> factory) where T : class
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("A public-event runtime state key is required.", nameof(key));
            if (factory == null) throw new ArgumentNullException(nameof(factory));

            lock (runtimeStateGate)
            {
                // If the key was first stored with another type, this cast throws
                // InvalidCastException instead of creating a new value.
                if (runtimeState.TryGetValue(key, out var existing))
                    return (T)existing;

                // The factory runs inside the lock, so concurrent first callers for one key get
                // one object; a null result is stored too and returned later without calling the
                // factory again.
                var value = factory();
                runtimeState[key] = value;
                return value;
            }
        }

        /// <summary>
        /// Broadcasts a shared stage event to every active participant.
        /// </summary>
        public bool NotifyActivated(uint targetEntityId, Actor? activator)
        {
            // CurrentStage changes only through this Notify path, SetStage and RefreshHud, so an
            // externally driven instance moves only through the last two.
            if (ExternallyDriven) return false;
            bool changed = false;
            // Every active participant receives the event even after one reports a change, because
            // the loop never breaks.
            foreach (var storyTeller in ActiveParticipants)
            {
                if (storyTeller.NotifyActivated(targetEntityId, activator))
                    changed = true;
            }
            // Runs whether or not anything changed, so the shared stage is re-derived from
            // participants after every forwarded event.
            SyncCurrentStage();
            return changed;
        }

        /// <summary>
        /// Same fan-out as NotifyActivated for bounds-entry events, with a required actor.
        /// </summary>
        public bool NotifyBoundsEntered(uint targetEntityId, Actor actor)
        {
            if (ExternallyDriven) return false;
            bool changed = false;
            foreach (var storyTeller in ActiveParticipants)
            {
                if (storyTeller.NotifyBoundsEntered(targetEntityId, actor))
                    changed = true;
            }
            SyncCurrentStage();
            return changed;
        }

        /// <summary>
        /// Same fan-out for scripted object events; kind is passed unchanged to each participant.
        /// </summary>
        public bool NotifyScriptedObjectEvent(uint targetEntityId, Actor? actor, string kind)
        {
            if (ExternallyDriven) return false;
            bool changed = false;
            foreach (var storyTeller in ActiveParticipants)
            {
                if (storyTeller.NotifyScriptedObjectEvent(targetEntityId, actor, kind))
                    changed = true;
            }
            SyncCurrentStage();
            return changed;
        }

        /// <summary>
        /// Same fan-out for terminal selections.
        /// </summary>
        public bool NotifyTerminalSelection(StoryTellerTerminalSelection selection)
        {
            if (ExternallyDriven) return false;
            bool changed = false;
            foreach (var storyTeller in ActiveParticipants)
            {
                if (storyTeller.NotifyTerminalSelection(selection))
                    changed = true;
            }
            SyncCurrentStage();
            return changed;
        }

        public void SetStage(ushort stage, uint timerMs = 0, bool runFragments = false)
        {
            // Sets the stage directly and runs even when ExternallyDriven is set.
            CurrentStage = stage;
            // A timerMs of 0 keeps the previous timer; e.g. SetStage(30) after a 600000 ms timer
            // still refreshes HUDs with 600000.
            if (timerMs > 0) TimerMs = timerMs;
            foreach (var storyTeller in ActiveParticipants)
            {
                // runFragments is passed through, so the default false updates participants
                // without running stage fragments.
                storyTeller.SetStage(stage, runFragments);
                storyTeller.RefreshHud(stage, TimerMs);
            }
            // The manager's record, when one exists, tracks the same stage and adds each stage to
            // StagesCompleted once.
            var shared = world.EventQuestManager[QuestIndex];
            if (shared != null)
            {
                shared.CurrentStage = stage;
                if (!shared.StagesCompleted.Contains(stage)) shared.StagesCompleted.Add(stage);
            }
        }

        public void RefreshHud(ushort stage, uint timerMs = 0, IEnumerable<TextVarVal>? textVars = null)
        {
            // Updates stage and timer like SetStage but only redraws HUDs; participants' own
            // stages and the manager record are untouched.
            CurrentStage = stage;
            if (timerMs > 0) TimerMs = timerMs;
            foreach (var storyTeller in ActiveParticipants)
                storyTeller.RefreshHud(stage, TimerMs, textVars);
        }

        public void SetTextVariables(IEnumerable<TextVarVal> textVars)
        {
            // Forwarded but not stored, unlike aliases.
            foreach (var storyTeller in ActiveParticipants)
                storyTeller.SetTextVariables(textVars);
        }

        internal List<Alias> AliasSnapshot()
            => filledAliases.Select(value => new Alias
            {
                AliasId = value.Key,
                EntityId = value.Value.EntityId,
                FormID = value.Value.FormId == 0 ? value.Value.EntityId : value.Value.FormId,
                RefDisplayMessageFormID = value.Value.RefDisplayMessageFormId
            }).ToList();

        public void FillAlias(uint aliasId, uint entityId, uint formId = 0, uint refDisplayMessageFormId = 0)
        {
            // Stored before broadcasting so later joiners receive it through Join's replay;
            // filling the same aliasId again overwrites the earlier entry.
            filledAliases[aliasId] = (entityId, formId, refDisplayMessageFormId);
            foreach (var storyTeller in ActiveParticipants)
                storyTeller.FillAlias(aliasId, entityId, formId, refDisplayMessageFormId);
        }

        public void ObjectiveBatch(List<short> eventTypes, List<short> objectives, List<short> states, byte announceState = 0, bool timer = false, uint time = 0, byte progressMeter = 255, bool incrementingTimer = false)
        {
            // Passed straight to each active participant; objective state is not recorded here.
            foreach (var storyTeller in ActiveParticipants)
                storyTeller.SetObjectiveBatch(eventTypes, objectives, states, announceState, timer, time, progressMeter, incrementingTimer);
        }

        public void CompleteObjective(short objective, byte announceState = 0)
        {
            foreach (var storyTeller in ActiveParticipants)
                storyTeller.CompleteObjective(objective, announceState);
        }

        public void FailObjective(short objective, byte announceState = 0)
        {
            foreach (var storyTeller in ActiveParticipants)
                storyTeller.FailObjective(objective, announceState);
        }

        public void CompleteQuest()
        {
            // Cleanup runs for every stored runtime, inactive ones included, before any quest is
            // completed.
            foreach (var storyTeller in participants.Values)
                storyTeller.CleanupSharedWorldObjects();
            // Iterates a copy and checks only Active, so an active participant with no session is
            // still completed, unlike in FailQuest.
            foreach (var kvp in participants.ToList())
                if (kvp.Value.Active)
                    kvp.Value.CompleteQuest();
        }

        public void FailQuest()
        {
            foreach (var storyTeller in participants.Values)
                storyTeller.CleanupSharedWorldObjects();
            // ActiveParticipants also requires a session, so participants without one are cleaned
            // up but not failed.
            foreach (var storyTeller in ActiveParticipants)
                storyTeller.FailQuest();
        }

        public void SendRewards(Actor? actor, List<RewardItem>? rewards, List<CurrencyItem>? currency = null, uint xp = 0)
        {
            rewards ??= new();
            currency ??= new();
            // With no actor, or no items, no currency and xp 0, there is nothing to send.
            if (actor == null || (rewards.Count == 0 && currency.Count == 0 && xp == 0))
                return;
            // Looks the player up directly, so a runtime that is inactive but not yet removed
            // still receives the rewards, while an unknown player gets nothing.
            if (participants.TryGetValue(actor.EntityId, out var storyTeller))
                storyTeller.SendRewardItems(rewards, currency, xp);
        }

        private void SyncCurrentStage()
        {
            var participantsSnapshot = ActiveParticipants.ToList();
            // With no active participants the stage and the manager record are left as they are.
            if (participantsSnapshot.Count == 0) return;
            // The shared stage becomes the highest participant stage, e.g. stages 10, 20 and 20
            // give 20; it replaces CurrentStage rather than being compared with it, so it can also
            // go down.
            CurrentStage = participantsSnapshot.Max(st => st.CurrentStage);
            var shared = world.EventQuestManager[QuestIndex];
            if (shared != null)
            {
                shared.CurrentStage = CurrentStage;
                if (!shared.StagesCompleted.Contains(CurrentStage)) shared.StagesCompleted.Add(CurrentStage);
            }
        }
    }
}
