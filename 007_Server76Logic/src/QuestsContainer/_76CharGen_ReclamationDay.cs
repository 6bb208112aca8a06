/*
 * Runs a per-player vault walkthrough quest by polling rather than by events. ActorJoinQuest
 * builds a Progress record in the shared static players map. It sends objectives 10 and 20 with
 * their markers, places the tape in the player's terminal, schedules the briefing and spawns the
 * exit trigger. Each Tick hooks newly present terminals, then reads every tracked player's cell,
 * position, inventory and flags and feeds EnterStage, which runs each stage once and sends the
 * matching objective and marker messages. The holotape hook and terminal activation move the tape
 * hand-off on, and QuestObjectives ends the quest when the exit trigger reports objective 10.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using TypeHelpers = Server76.Common.TypeHelpers;
using FloatActorValue = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.FloatActorValue;
using ShortActorValue = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.ShortActorValue;
using BoolActorValue = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.BoolActorValue;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Reclamation Day journal, QUST_000D4D34.
    /// Walks the player from the perk board through the vault halls to Alderton and out through the exit trigger,
    /// with the overseer's holotape on the office terminal and the supervisor briefing once the quest has started.
    /// </summary>
    public class _76CharGen_ReclamationDay : QuestBase
    {
        /// <summary>
        /// These actor values are read through AvSet, which treats any value of 1 or more as set,
        /// and are only ever written as 1.
        /// </summary>
        private const uint ChargenAvCrutchleyTalked = 0x0059_12D4; // 76CharGenCrutchleyTalked = 5837524
        internal const   uint ChargenAvHasPipBoy    = 0x0050_204B; // 76CharGenHavePipBoy      = 5251147
        private const uint ChargenAvCompleted    = 0x0005_5E95; // 76CharGenCompleted       = 351893
        private const uint OverseerTerminal      = 0x0034_E9BC; // OverseerTerminal "Update Overseer's Office Terminal" 3467708
        private const uint OverseerTape          = 0x004E_49F6; // _76HoloTapeOverseerArrival               5130742
        private const uint OfficeTrigger         = 0x0053_043E; // _76VaultTrig_Overseer                    5440574
        private const uint AldertonRef           = 0x004F_586B; // Mr_Alderton                              5199979
        private const uint AldertonSceneId       = 0x0050_DE55; // _76AldertonVault_A                       5299797
        private const uint AtriumBriefingSceneId = 0x0008_9F93; // SC_08A353 supervisor briefing            565139
        private const uint ChargenQuestFormId    = 0x002A_F217; // 76CharGen_Overseer                       2814487 — the master Quest the briefing scene runs under
        private const uint ExitVaultTrigger      = 0x000A_B732; // _76VaultTrig_AT_ExitVault                702258
        private const float TriggerRadius        = 260f;        // the Intercom volume's half-extent
        /// <summary>
        /// Near allows up to 220 above or below the reference, so each trigger is a cylinder 260
        /// wide in radius and 440 tall.
        /// </summary>
        private const float TriggerHeight        = 220f;
        /// <summary>
        /// Alderton is reached by a full 3D distance to his live actor, not by Near; the same value
        /// is also passed to the exit trigger spawn.
        /// </summary>
        private const float AldertonRadius       = 500f;
        /// <summary>
        /// Starting value of Progress.Marker, and the marker RetargetObjective15 uses when Marker
        /// is 0.
        /// </summary>
        private const uint FirstMarker             = 0x0038_B2D3; // 3715795 — the first breadcrumb marker
        /// <summary>The breadcrumbs to Alderton in execution order. A trigger that never fires keeps the
        /// objective at the previous breadcrumb.</summary>
        private static readonly (uint Refr, uint Marker)[] Breadcrumbs =
        {
            (3715793u, 3715795u),
            (3715796u, 3715795u),
            (3715797u, 3715798u),
            (3715802u, 3715801u),
            (3715803u, 3715804u),
            (3715805u, 3715806u),
            (3715808u, 3715807u),
            (3715809u, 3715810u),
            (3715799u, 3715811u),
        };

        /// <summary>
        /// Per-player runtime state, keyed by the peer entity.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, Progress> players = new ConcurrentDictionary<uint, Progress>();
        /// <summary>
        /// Mapped terminal ids that already carry the TerminalActivated handler, so each terminal
        /// is subscribed at most once across all ticks.
        /// </summary>
        private static readonly HashSet<uint> terminalsHooked = new HashSet<uint>();

        /// <summary>
        /// All stage and objective state for one player, shared between Tick, the holotape hook,
        /// terminal activation and QuestObjectives.
        /// </summary>
        private sealed class Progress
        {
            public Actor                 Actor;
            public AccountSession         Session;
            /// <summary>
            /// The player's quest instance sequence, used in every quest message and as the base of
            /// the target ids.
            /// </summary>
            public uint                 Seq;
            /// <summary>
            /// Default cell, also used by ActorJoinQuest when the actor's chargen cell is not a
            /// known chargen cell.
            /// </summary>
            public uint                 Cell = 0x1_8BFE;  // 101374
            public uint                 Marker;            // current breadcrumb formid; also the anchor for objective 15
            /// <summary>
            /// Obj15Shown is set by stage 13 and Obj15Done by stage 20; together they stop
            /// objective 15 being shown, retargeted or completed twice.
            /// </summary>
            public bool                 Obj15Shown;
            public bool                 Obj15Done;
            public bool                 Obj20Done;
            public bool                 ExitDone;
            /// <summary>
            /// Stages already entered. EnterStage relies on Add returning false to run each stage
            /// only once.
            /// </summary>
            public readonly HashSet<ushort> Done = new HashSet<ushort>();
            /// <summary>Overseer Tape played this instance. Set by the end-of-play hook while Tick reads it,
            /// hence volatile.</summary>
            public volatile bool        TapePlayed;
        }

        /// <summary>
        /// Fixes the quest index that every objective, target and invoke message in this class is
        /// keyed on.
        /// </summary>
        public override void Init(StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.Info,
                "Server creating instance of QUST_000D4D34 - 76CharGen_ReclamationDay");
            this.QuestIndex = FormIndexLists.Quests.Quest_223;
        }

        /// <summary>
        /// Hooks the overseer terminal of every chargen cell as it appears, then ticks each tracked player.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            // Terminals are hooked lazily because a cell's terminal is only in the object manager
            // once it has spawned; until then the check simply retries on the next tick.
            foreach (uint cellId in ChargenCells.Cells)
            {
                uint terminal = ChargenCells.Map(OverseerTerminal, cellId);
                if (!terminalsHooked.Contains(terminal) && WorldState.ObjectManager.Contains(terminal))
                {
                    WorldState.ObjectManager[terminal].OnActivated += TerminalActivated;
                    terminalsHooked.Add(terminal);
                }
            }
            // Iterates a snapshot because TickPlayer and QuestObjectives can remove entries. Each
            // player runs in its own try so that one failure does not skip the others.
            foreach (Progress p in players.Values.ToArray())
                try { TickPlayer(p); }
                catch (Exception e) { Logging.Write(LogLevel.Error, "76CharGen_ReclamationDay: tick failed for {0}: {1}", p.Actor?.EntityId.ToHex(), e.Message); }
            // Base tick runs after all players have been processed.
            base.Tick(deltaTime);
        }

        private void TickPlayer(Progress p)
        {
            Actor a = p.Actor;
            // Dead players are skipped but stay tracked, so they resume once alive. Finished
            // players are skipped until they are removed.
            if (a == null || p.ExitDone || a.IsDead) return;
            // A departed peer's actor can linger: drop it once it is no longer the session's active actor.
            if (!WorldState.ActorManager.TryGetPeer(a.EntityId, out AccountSession ss) || !ReferenceEquals(ss.ActiveActor, a))
            {
                players.TryRemove(a.EntityId, out _);
                return;
            }
            // Entries are kept while the player is outside the cell, and checks resume when the
            // player is back in p.Cell.
            if (a.LocationId != p.Cell) return;        // left the vault
            Vector3 pos = a.Position;

            // Talking to Crutchley sets the talked AV once.
            if (a.InDialogueWithActor == ChargenCells.Map(0x0034_72EEu, p.Cell) && !AvSet(a, ChargenAvCrutchleyTalked))
                a.SetActorValue(ChargenAvCrutchleyTalked, 1f, true, 0f, 0f, 0f, 1);

            // The Overseer Tape: the journal entry appears as soon as the tape is held or has been read.
            if (!p.Done.Contains(12))
            {
                // Inventory can be null, in which case only the read-books list can raise stage
                // 12.
                ContainerInventoryState inv = a.Inventory;
                // Either holding at least one tape or having read it is enough. Stage 12 also
                // enters 13, so objective 15 appears here.
                if ((inv != null && inv.GetItem(OverseerTape)?.Count > 0) || a.ReadBooks.Contains(OverseerTape))
                    EnterStage(p, 12);
            }
            // The tape has played: file it and complete the hand-off.
            if (p.TapePlayed && !p.Done.Contains(20)) { EnterStage(p, 12); EnterStage(p, 20); }

            // Reaching the office while objective 15 is open moves its marker from the breadcrumb
            // to the terminal.
            if (!p.Done.Contains(11) && Near(pos, ChargenCells.Map(OfficeTrigger, p.Cell), TriggerRadius)) EnterStage(p, 11);

            // Breadcrumbs: the first trigger in range moves the marker on.
            foreach ((uint refr, uint station) in Breadcrumbs)
                if (station != p.Marker && Near(pos, ChargenCells.Map(refr, p.Cell), TriggerRadius)) { SetCurrentTarget(p, station); break; }

            // Checked only until stage 15 is entered. GetActor returns null while Alderton's
            // mapped actor is absent, and the check then waits for a later tick.
            if (!p.Done.Contains(15))
            {
                Actor alderton = WorldState.ActorManager.GetActor(ChargenCells.Map(AldertonRef, p.Cell));
                // Distance is 3D to the live actor. For example, a player 300 along x and 400
                // along y away is 500 away and counts as reached.
                if (alderton != null && Vector3.Distance(pos, alderton.Position) <= AldertonRadius)
                    EnterStage(p, 15);
            }
        }

        /// <summary>AV-valued conditions are CURRENT reads — one-way latches.</summary>
        internal static bool AvSet(Actor actor, uint av)
        {
            // Matches on the value's runtime type. For example, a float of 0.5 or a short of 0
            // reads as not set, and a null or any other type also returns false.
            switch (actor.GetActorValue(av))
            {
                case FloatActorValue f: return f.Value >= 1f;
                case ShortActorValue s: return s.Value >= 1;
                case BoolActorValue  b: return b.Value;
            }
            return false;
        }

        /// <summary>
        /// Compares against the reference's record position from the data service for the
        /// cell-mapped form, not against a live object. A missing record or one with fewer than
        /// three coordinates never counts as near.
        /// </summary>
        private bool Near(Vector3 position, uint refForm, float radius)
        {
            float[] at = WorldState.DataService.Get<REFR>(refForm)?.Position;
            if (at == null || at.Length < 3) return false;
            // Example: dx 200 and dy 150 give a horizontal distance of 250, which is within 260. A
            // dz of 230 would still fail the 220 height band.
            float dx = position.X - at[0], dy = position.Y - at[1], dz = position.Z - at[2];
            // Horizontal radius plus a height band.
            return MathF.Sqrt(dx * dx + dy * dy) <= radius && MathF.Abs(dz) <= TriggerHeight;
        }

        /// <summary>
        /// Stages can call each other recursively (12 enters 13, and the Alderton scene callback
        /// enters 17). The Add guard keeps repeated or re-entrant calls harmless.
        /// </summary>
        private void EnterStage(Progress p, ushort stage)
        {
            if (!p.Done.Add(stage)) return;
            // Logged only on the first entry of a stage, because duplicates return above.
            Logging.Write(LogLevel.Debug, "76CharGen_ReclamationDay: player {0} reached stage {1}", p.Actor.EntityId.ToHex(), stage);

            switch (stage)
            {
                // If the office is reached before the tape is found, objective 15 does not exist
                // yet, and stage 13 later picks the terminal through RetargetObjective15.
                case 11: // The office was reached — point objective 15 at the terminal.
                    if (p.Obj15Shown && !p.Obj15Done) RetargetObjective15(p);
                    break;
                // Objective 20 is sent as completed with state 3 and its marker is cleared. Stage
                // 13 then raises objective 15 in the same call.
                case 12: // The tape is held or read: objective 20 completes.
                    p.Obj20Done = true;
                    Objective(p, 20, true);   // completed, not removed
                    RemoveTarget(p, 20);
                    EnterStage(p, 13);
                    break;
                case 13: // Objective 15 only exists once the tape has been found.
                    // Skipped once objective 15 is complete, so a late stage 12 cannot reopen it.
                    if (p.Obj15Done) break;
                    p.Obj15Shown = true;
                    Objective(p, 15, false);
                    RetargetObjective15(p);
                    break;
                // The scene is queued on Alderton's cell-mapped reference under this quest. Its
                // callback enters stage 17, which has no case and is only recorded in Done.
                case 15: // Alderton's scene.
                    SCEN alderton = WorldState.DataService.Get<SCEN>(AldertonSceneId);
                    // A missing scene record still leaves stage 15 in Done, so the scene is not
                    // retried on later ticks.
                    if (alderton == null) break;
                    WorldState.DialogueManager.QueueQuestScene(p.Session, ChargenCells.Map(AldertonRef, p.Cell), QuestFormID,
                        p.Seq, alderton, null, () => EnterStage(p, 17));
                    break;
                // Completes objective 15 only if it was shown. If the tape played before the tape
                // was ever seen, Tick enters 12 first so that 13 shows it.
                case 20: // The tape has played: objective 15 completes and its marker is removed.
                    if (p.Obj15Shown && !p.Obj15Done) { p.Obj15Done = true; Objective(p, 15, true); RemoveTarget(p, 15); }
                    break;
            }
        }

        /// <summary>
        /// End of the Overseer Tape: marks the tape as played for the player, whom Tick then moves on.
        /// </summary>
        public static void OnHolotapePlayed(Actor actor, uint noteFormId)
        {
            // Only the overseer tape matters, and only for players this class tracks.
            if (noteFormId != OverseerTape || actor == null) return;
            if (!players.TryGetValue(actor.EntityId, out Progress p)) return;
            // The flag is consumed on the next Tick, which enters stages 12 and 20 if 20 is not
            // yet done.
            p.TapePlayed = true;
        }

        /// <summary>
        /// The actor argument can be omitted, in which case the terminal's interacting actor is
        /// used. Stage 20 needs stage 13 and a played tape, the same conditions the Tick path
        /// depends on.
        /// </summary>
        private void TerminalActivated(TesObject terminal, Actor interactingActor = null)
        {
            interactingActor ??= terminal?.InteractingActor;
            if (interactingActor != null && players.TryGetValue(interactingActor.EntityId, out Progress p) && p.Done.Contains(13) && p.TapePlayed)
                EnterStage(p, 20);
        }

        /// <summary>One target id per objective within the player's quest instance.</summary>
        private static ushort TargetId(Progress p, short objective) => (ushort)(p.Seq + objective switch { 10 => 0, 20 => 1, _ => 2 });

        /// <summary>
        /// Completed objectives are sent with state 3 and active ones with state 1, matching the
        /// initial activation in ActorJoinQuest and the exit completion in QuestObjectives.
        /// </summary>
        private void Objective(Progress p, short objective, bool completed)
        {
            if (completed) this.QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(p.Actor, p.Seq, this.QuestIndex,
                new List<short> { 3 }, new List<short> { objective }, new List<short> { 3 }, 0, false, 0, null);
            else           this.QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(p.Actor, p.Seq, this.QuestIndex,
                new List<short> { 1 }, new List<short> { objective }, new List<short> { 1 }, 0, false, 0, null);
        }

        /// <summary>
        /// The target id comes from TargetId: with Seq 40, objective 10 gets 40, objective 20 gets
        /// 41 and objective 15 (any other) gets 42. This keeps the three markers apart within one
        /// instance.
        /// </summary>
        private LargeDataQuestTargetUpdate.Target MakeTarget(Progress p, short objective, uint refForm)
        {
            // Every marker reference is translated into the player's own chargen cell before
            // lookup and sending.
            refForm = ChargenCells.Map(refForm, p.Cell);
            // Fallback coordinates when the reference cannot be resolved.
            Vector2 position = WorldState.DataService.Get<REFR>(refForm)?.Position is { Length: >= 2 } at
                ? new Vector2(at[0], at[1])
                : new Vector2(3.402823f, 3.402823f);
            return new LargeDataQuestTargetUpdate.Target
            {
                TargetInstanceID = TargetId(p, objective),
                cFlags = 128,
                _Radius = 0,
                TargetRefsSize = 1,
                TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>
                {
                    new LargeDataQuestTargetUpdate.TargetRef
                    {
                        // The same mapped reference serves as target and local tracking target,
                        // with no world tracking target. When the record cannot be resolved, the
                        // fixed fallback coordinates above are used instead.
                        Target = refForm,
                        LocalTrackingTarget = refForm,
                        WorldTrackingTarget = 0,
                        FallbackCoords = position,
                        QuestItem = false,
                        Flags = 0x10,
                    },
                },
                _QuestKey = new QuestKey { QuestIndex = this.QuestIndex, QuestInstanceID = p.Seq, ObjectiveIndex = (ushort)objective },
            };
        }

        /// <summary>
        /// Uses the same id and quest key as MakeTarget, so the removal matches the marker that
        /// MakeTarget produced for that objective.
        /// </summary>
        private LargeDataQuestTargetUpdate.RemovedTarget RemovedFor(Progress p, short objective)
        {
            return new LargeDataQuestTargetUpdate.RemovedTarget
            {
                TargetInstanceID = TargetId(p, objective),
                _QuestKey = new QuestKey { QuestIndex = this.QuestIndex, QuestInstanceID = p.Seq, ObjectiveIndex = (ushort)objective },
            };
        }

        /// <summary>Clear-then-set through the batched writer's list semantics, which has no per-key upsert.</summary>
        private void SetTarget(Progress p, short objective, uint refForm)
        {
            // The removal goes out in its own update before the new target, so the replacement
            // with the same target id arrives after the old one is cleared.
            UpdateQuestTargetList(new List<LargeDataQuestTargetUpdate.Target>(),
                new List<LargeDataQuestTargetUpdate.RemovedTarget>{RemovedFor(p, objective)}, p.Session);
            UpdateQuestTargetList(new List<LargeDataQuestTargetUpdate.Target>{MakeTarget(p, objective, refForm)},
                new List<LargeDataQuestTargetUpdate.RemovedTarget>(), p.Session);
        }

        /// <summary>
        /// Removes only the marker. The objective's own state is sent separately through Objective.
        /// </summary>
        private void RemoveTarget(Progress p, short objective)
        {
            UpdateQuestTargetList(new List<LargeDataQuestTargetUpdate.Target>(),
                new List<LargeDataQuestTargetUpdate.RemovedTarget>{RemovedFor(p, objective)}, p.Session);
        }

        /// <summary>
        /// The marker is stored even after exit, but objective 10 is only retargeted before exit.
        /// Objective 15 follows the breadcrumbs only while it is shown, open and the office has not
        /// been reached.
        /// </summary>
        private void SetCurrentTarget(Progress p, uint marker)
        {
            p.Marker = marker;
            if (!p.ExitDone) SetTarget(p, 10, marker);
            if (p.Obj15Shown && !p.Obj15Done && !p.Done.Contains(11)) SetTarget(p, 15, marker);
        }

        /// <summary>
        /// Priority is terminal once stage 11 is done, then the current breadcrumb, then
        /// FirstMarker when Marker is 0.
        /// </summary>
        private void RetargetObjective15(Progress p)
        {
            SetTarget(p, 15, p.Done.Contains(11) ? OverseerTerminal : p.Marker == 0 ? FirstMarker : p.Marker);
        }

        /// <summary>
        /// Requires the actor to already hold an instance of this quest, because the sequence is
        /// read from it immediately.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session)
        {
            Actor actor = session.ActiveActor;
            QuestInstance questInstance = actor.GetQuestInstance(this.QuestIndex);
            // Spawns and registers the exit trigger using the raw chargen cell id, before any
            // validation of that cell.
            this.SetupQuestObjects(actor.charGenlocationData.CellID, questInstance.QuestSequence, session);

            Logging.Write(LogLevel.Info, "Actor {0} has joined QUST_000D4D34 - 76CharGen_ReclamationDay", session.ActiveActor.EntityId.ToHex());

            // Marker starts at FirstMarker so that the first two breadcrumbs, which share that
            // marker, do not move it.
            Progress p = new Progress
            {
                Actor = actor,
                Session = session,
                Seq = questInstance.QuestSequence,
                Marker = FirstMarker,
                Cell = ChargenCells.IsChargenCell(actor.charGenlocationData.CellID) ? actor.charGenlocationData.CellID : 0x1_8BFEu,
            };
            // Stage 10 is recorded directly without going through EnterStage, which has no case
            // for it.
            p.Done.Add(10);
            // Indexer assignment replaces any earlier record for the same entity, so rejoining
            // starts from fresh progress.
            players[actor.EntityId] = p;

            // Starts the quest at stage 10, the same stage recorded in Done above.
            QuestService.InvokeQuest(actor, questInstance.QuestSequence, QuestIndex, 10, (QuestFlags)43034785, 0, 8u, 1u, 0u, false, true,
                10, 0, 65535, null, false, 0u, false, null, null, null, null, null, 0u);
            QuestService.SetHUDQuestText(questInstance.QuestSequence, QuestIndex, session, 65535, 32626, 0u, 0u, null, null, null, 10, null);

            // Objectives 10 (the breadcrumbs) and 20 (the overseer's terminal) start active, each with its marker.
            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questInstance.QuestSequence, QuestIndex,
                new List<short> { 1, 1 }, new List<short> { 10, 20 }, new List<short> { 1, 1 }, 0, false, 0, null);
            // Initial markers: objective 10 at the first breadcrumb and objective 20 at the cell's
            // overseer terminal.
            UpdateQuestTargetList(new List<LargeDataQuestTargetUpdate.Target> { MakeTarget(p, 10, p.Marker), MakeTarget(p, 20, OverseerTerminal) },
                new List<LargeDataQuestTargetUpdate.RemovedTarget>(), session);

            // The tape waits in the player's own copy of the terminal.
            WorldState.Inventories.AddOwnerScopedContainerItem(ChargenCells.Map(OverseerTerminal, p.Cell), actor, OverseerTape, 1);

            // Five seconds in, the supervisor briefing; its fallback is the plain dialogue chain. Either way it ends with XP.
            TimerService.CreateTimer(5d, timerId =>
            {
                // Shared completion action, so the scene and the fallback chain both award the
                // same 200 XP.
                Action briefingDone = () => WorldState.Progression.ApplyXP(session, 200, XPSource.Quest);
                // If that other quest instance is missing, the scene runs under this quest's
                // sequence instead.
                QuestInstance chargenQuest = actor.GetQuestInstance(FormIndexLists.Quests.Quest_337);
                SCEN briefing = WorldState.DataService.Get<SCEN>(AtriumBriefingSceneId);
                // Falls back when the scene record is missing or QueueQuestScene returns false.
                // Slot 11 of the scene is filled with the player.
                if (briefing == null || !WorldState.DialogueManager.QueueQuestScene(session, actor.EntityId, ChargenQuestFormId,
                        chargenQuest?.QuestSequence ?? questInstance.QuestSequence, briefing,
                        new Dictionary<int, uint> { [11] = actor.EntityId }, briefingDone))
                {
                    // The fallback plays these dialogue ids in list order and then awards the XP.
                    WorldState.DialogueManager.PlayDialogChain(actor,
                        new List<uint>(new uint[] { 505731u, 505724u, 565121u, 565115u, 5381992u, 5813186u }), briefingDone);
                }
            }, false, false, false, 0);
        }

        /// <summary>Makes sure a player leaving the vault has the Pip-Boy flag and the starting perk cards.</summary>
        internal void EnsureStartingPerkCards(Actor actor)
        {
            // Called from QuestObjectives after the exit, and also callable on its own for a
            // null-safe top-up.
            if (actor == null) return;
            // Sets the Pip-Boy flag only when it is not already set, so repeated exits write
            // nothing.
            if (!AvSet(actor, ChargenAvHasPipBoy))
                actor.SetActorValue(ChargenAvHasPipBoy, 1f, true, 0f, 0f, 0f, 1);

            // 3958584 = 76CharGenHavePerkCards
            if (CharGenPerkBoardActivatorScript.HasStartingPerkCards(actor))
            {
                // Cards present: only the flag is brought into line and nothing is granted.
                if (!AvSet(actor, CharGenPerkBoardActivatorScript.HavePerkCardsAv))
                    actor.SetActorValue(CharGenPerkBoardActivatorScript.HavePerkCardsAv, 1f, true, 0f, 0f, 0f, 1);
                // Returning here keeps the grant below for players who actually lack the cards.
                return;
            }
            // The log records whether the perk-card flag was already set even though the cards are
            // missing.
            Logging.Write(LogLevel.Warn,
                "Chargen: player {0} left the vault without their starting perk cards (76CharGenHavePerkCards = {1}); granting them now.",
                actor.EntityId.ToHex(), AvSet(actor, CharGenPerkBoardActivatorScript.HavePerkCardsAv));
            // Grants the cards through the perk board script.
            CharGenPerkBoardActivatorScript.GrantStartingPerkCards(WorldState, actor);
        }

        /// <summary>
        /// Dropping the entry stops ticking for this player. A null session or actor is tolerated.
        /// </summary>
        public override void ActorExitQuest(AccountSession session)
        {
            if (session?.ActiveActor != null)
                players.TryRemove(session.ActiveActor.EntityId, out _);
            base.ActorExitQuest(session);
        }

        /// <summary>The exit trigger fired: complete the quest, clear this player's markers and hand over to the next quests.</summary>
        public override void QuestObjectives(QuestObjects objects, Actor actor = null)
        {
            // The actor must hold this quest's instance, because its sequence is read before the
            // objective filter below.
            uint seq = actor.QuestInstances[QuestIndex].QuestSequence;
            // p may be null when the player is not tracked, and the quest is still completed; only
            // the per-player marker cleanup then is skipped.
            players.TryGetValue(actor.EntityId, out Progress p);
            // Only an activated objective-10 quest object, the exit trigger, finishes the quest.
            if (objects.LinkedObjective != 10u || !objects.IsActivated) return;

            // Marks objective 10 completed with state 3, the same form Objective uses.
            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, seq, QuestIndex,
                new List<short> { 3 }, new List<short> { 10 }, new List<short> { 3 }, 0, false, 0, null);
            // Five invokes at stage 999, sent with these state values in this order.
            foreach (uint state in new uint[] { 8u, 4u, 2u, 3u, 7u })
                QuestService.InvokeQuest(actor, seq, QuestIndex, 999, (QuestFlags)33596451, 0, state, 0u, 0u, false, false,
                    0, 0, 65535, null, false, 0u, false, null, null, null, null, null, 0u);
            QuestService.TESQuestEventEvent(actor.Session, QuestIndex, 1u, 0u, uint.MaxValue, 65535);
            // Both this quest and index 337 are recorded as completed for the actor.
            actor.completedQuestIndexes.Add((uint)QuestIndex);
            actor.completedQuestIndexes.Add(337u);

            // Clearing the flags and removing the object stops this trigger from completing the
            // quest again.
            objects.IsUpdated = false;
            objects.IsActivated = false;
            QuestService.QuestObjects.Remove(objects);

            // Exit award of 400 XP, on top of the 200 XP from the briefing.
            WorldState.Progression.ApplyXP(actor.Session, 400, XPSource.Quest);
            // Sets the completed flag that AvSet reads as a one-way latch.
            actor.SetActorValue(ChargenAvCompleted, 1f, true, 0f, 0f, 0f, 1);

            if (p != null)
            {
                // ExitDone is set first so that any later Tick or SetCurrentTarget leaves
                // objective 10 alone.
                p.ExitDone = true;
                p.Done.Add(100);
                // Completes any objective still open, so all three end as completed before their
                // markers are removed.
                if (!p.Obj20Done) Objective(p, 20, true);
                if (p.Obj15Shown && !p.Obj15Done) Objective(p, 15, true);
                // A single update removes all three target ids for this instance.
                UpdateQuestTargetList(new List<LargeDataQuestTargetUpdate.Target>(),
                    new List<LargeDataQuestTargetUpdate.RemovedTarget> { RemovedFor(p, 10), RemovedFor(p, 20), RemovedFor(p, 15) }, actor.Session);
                // Removal ends ticking for the player; later holotape or terminal events find no
                // entry.
                players.TryRemove(actor.EntityId, out _);
            }

            // Ensures the Pip-Boy flag and starting perk cards before the follow-on quests start.
            EnsureStartingPerkCards(actor);
            // Next quests are created by name for this peer's session.
            QuestService.CreateForPeer(actor.Session, "MQ_Overseer");
            QuestService.CreateForPeer(actor.Session, "_76ExitEventAnnounce");
            // Two story manager events follow, the second one carrying a value of 103.
            WorldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData { actor = actor, keywordID = 3951663u }, 0u);
            WorldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData { actor = actor, keywordID = 4218566u, Value1 = 103f }, 0u);
        }

        /// <summary>
        /// Returns the index set in Init.
        /// </summary>
        public override FormIndexLists.Quests GetQuestIndex()
        {
            return QuestIndex;
        }

        /// <summary>
        /// Returns QuestFormID from the base class.
        /// </summary>
        public override uint GetQuestFormID()
        {
            return QuestFormID;
        }

        /// <summary>Spawns the exit trigger for this quest instance and registers it as the objective-10 quest object.</summary>
        private void SetupQuestObjects(uint cellId, uint instanceId, AccountSession session)
        {
            // Fixed world transform for the exit trigger in Appalachia; it is not derived from the
            // cell id.
            Vector3 rotation = new Vector3(0f, 0f, 103.8996f);
            Vector3 position = new Vector3(-103827.08f, 93865.086f, 15220.5f);
            // Spawns the trigger as an object of this quest, passing AldertonRadius as one of its
            // size arguments.
            TesObject exitTrigger = WorldState.ObjectManager.CreateAndSpawnObject(ExitVaultTrigger, 0u, 140515u, 1f, rotation, position,
                WorldStateService.Appalachia, 1, 0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, AldertonRadius,
                false, false, default(LockLevel), false, false, false, default(UInt128), (WorldSpaceSignature)27, null, null, QuestIndex,
                true, false, 0f, false, 0f, false, 0, false, false, false, false, false, 1f, false, 0u, false, null, uint.MaxValue, null,
                false, 0u, uint.MaxValue);

            // Drop this instance's old exit object and any left behind by instances no peer holds any more.
            QuestService.QuestObjects.RemoveAll(item => item.questObject == ExitVaultTrigger &&
                (item.QuestInstance == instanceId || !WorldState.ActorManager.GetPeers().Any(peer =>
                    peer.ActiveActor != null
                    && peer.ActiveActor.QuestInstances.TryGetValue(QuestIndex, out QuestInstance other)
                    && other.QuestSequence == item.QuestInstance)));

            // The registration QuestObjectives matches on: objective 10, stage 100, keyed to this
            // instance's sequence.
            QuestService.QuestObjects.Add(new QuestObjects
            {
                questObject = ExitVaultTrigger,
                IsActivated = false,
                LinkedObjective = 10u,
                IsAlive = false,
                CanRemoveWhenComplete = true,
                IsDestroyed = false,
                LinkedStage = 100u,
                IsUpdated = false,
                objectBase = 140515u,
                objectFormType = "ACTI",
                QuestIndex = QuestIndex,
                QuestInstance = instanceId,
            });
            // The radius trigger is tied to this session and instance with a radius of 1000.
            QuestService.CreateRadiusTriggerForQuest(session, exitTrigger, 1000f, instanceId);
        }
    }
}
