/*
 * Drives a holotape-collecting quest for its owning player, plus a companion quest that restarts
 * it after a reconnect. Picking up or playing any of six tapes, or picking up a keycard, moves the
 * story forward through Advance. Advance also copies the stage into a tracker actor value.
 * ApplyStoryStageObjectives then turns the stage that was reached into objective changes. The
 * connect quest starts the main quest at stage 5, and OnStoryStage answers that stage by
 * rebuilding progress from the actor's flags, read books and inventory.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using BaseComponentTypes = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

namespace Server76.Logic.QuestsContainer
{
    public sealed class OverseerPersonal : StoryTellerQuestBase
    {
        /// <summary>
        /// Advance writes each stage it reaches into this actor value before setting the stage.
        /// </summary>
        private const uint QuestTrackerAv = 0x51E0B6u;

        // Holotape item → flag set when picked up → flag set when played.
        private static readonly (uint Item, uint Flag, uint ReadFlag)[] Tapes =
        {
            (0x26AA2Cu, 0x12F6FAu, 0x12961Eu),
            (0x26A05Du, 0x12F6FBu, 0x12961Fu),
            (0x26A05Eu, 0x12E401u, 0x129620u),
            (0x26984Fu, 0x12E402u, 0x129621u),
            (0x269850u, 0x12E403u, 0x126715u),
            (0x269851u, 0x12E404u, 0x126716u),
        };
        private const uint MineKeycard = 0x52EE0Au;
        private const ushort KeycardStage = 67;

        /// <summary>
        /// Kept in ascending order because ApplyStoryStageObjectives takes the first entry above
        /// the current stage as the next objective.
        /// </summary>
        private static readonly short[] Objectives = { 15, 20, 25, 30, 35, 40, 45, 50, 55, 60, 65, 67, 70 };

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.OverseerPersonal;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            Fill("currentPlayer", "Holotape01", "Holotape02", "Holotape03", "Holotape04", "Holotape05", "Holotape06",
                "Keycard", "CardReader", "VTecUnivQT");
        }

        internal override bool ApplyStoryStageObjectives(ushort stage)
        {
            bool Displayed(short objective) => Story.ObjectiveState(objective).HasFlag(QuestObjectiveState.Displayed);
            bool Completed(short objective) => Story.ObjectiveState(objective).HasFlag(QuestObjectiveState.Completed);

            var added = new List<(short Objective, QuestObjectiveState State, QuestObjectiveInstanceEvent When)>();
            // Below stage 10, objectives that are shown but not finished get state None, with no
            // next objective.
            if (stage < 10)
            {
                foreach (var o in Objectives.Where(o => Displayed(o) && !Completed(o)))
                    added.Add((o, QuestObjectiveState.None, QuestObjectiveInstanceEvent.StoryMgrRestore));
            }
            else
            {
                // At stage 70 objectives complete only through 69, so objective 70 stays open
                // while its encounter runs; at 100 or above, Derived completes every objective.
                int completeThrough = stage != 70 ? stage : 69;
                bool Derived(short o) => (o <= completeThrough || stage >= 100) && !Completed(o);
                // Examples: stage 20 gives 25 and stage 67 gives 70, while stage 70 re-targets 70
                // itself. FirstOrDefault yields 0 when nothing is higher, and 0 is treated as "no
                // next objective".
                var selfNext = stage < 100 ? (stage == 70 ? (short)70 : Objectives.FirstOrDefault(o => o > stage)) : (short)0;
                foreach (var o in Objectives.Where(Derived))
                    added.Add((o, QuestObjectiveState.Updated, QuestObjectiveInstanceEvent.StoryMgrCompleteReached));
                if (selfNext != 0 && !Displayed(selfNext))
                    added.Add((selfNext, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.StoryMgrStart));
            }
            if (added.Count > 0) Story.SetObjectives(added);
            return true;
        }

        internal override void OnStoryStage(ushort stage)
        {
            if (stage == 5)
            {
                // Stage 5 is the stage the connect quest starts at, so it rebuilds progress
                // instead of changing objectives.
                ResumeFromProgress();
                return;
            }

            if (stage == 70)
            {
                Fill("EvanSpawnMarker");
                Story.StartEncounterWave("Wave 1");
            }
        }

        internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            if (actor?.EntityId != Story.OwningPlayer) return false;
            // The keycard check runs before the tape loop, so one item can trigger both; Advance
            // ignores any stage that is not past the current one.
            if (itemBaseFormId == MineKeycard) Advance(KeycardStage);
            for (int i = 0; i < Tapes.Length; i++)
            {
                if (Tapes[i].Item1 != itemBaseFormId) continue;
                SetFlag(actor, Tapes[i].Flag);
                // Pickups map tape i to stage (i+1)*10, so the first tape gives 10 and the sixth
                // gives 60.
                Advance((ushort)((i + 1) * 10));
            }
            return false;
        }

        internal override bool HandleStoryBookRead(Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            if (actor?.EntityId != Story.OwningPlayer) return false;
            for (int i = 0; i < Tapes.Length; i++)
            {
                if (Tapes[i].Item1 != itemBaseFormId) continue;
                // The pickup flag is also set here, so a tape played without being recorded as
                // picked up still counts as held when progress is rebuilt.
                SetFlag(actor, Tapes[i].Flag);
                SetFlag(actor, Tapes[i].ReadFlag);
                // Plays give the stage after the pickup stage: the first tape gives 15 and the
                // sixth gives 65.
                Advance((ushort)((i + 1) * 10 + 5));
            }
            return false;
        }

        private void ResumeFromProgress()
        {
            if (Story.OwnerActor is not { } actor) return;
            ushort highest = 0;
            for (int i = 0; i < Tapes.Length; i++)
            {
                var (item, flag, read) = Tapes[i];
                bool read_ = Flag(actor, read) || actor.ReadBooks.Contains(item);
                bool held = Flag(actor, flag) || actor.Inventory?.GetItem(item)?.Count > 0;
                // A later tape overwrites an earlier one, so the last tape in the array with any
                // progress decides the result. A read tape beats a held one: read 3 gives 35, held
                // 3 gives 30.
                if (read_) highest = (ushort)((i + 1) * 10 + 5);
                else if (held) highest = (ushort)((i + 1) * 10);
            }
            // The keycard counts only after the sixth tape's read flag is set, giving 67 in place
            // of 65.
            if (actor.Inventory?.GetItem(MineKeycard)?.Count > 0 && Flag(actor, Tapes[5].ReadFlag)) highest = KeycardStage;
            if (highest != 0) Advance(highest);
        }

        private void Advance(ushort stage)
        {
            // Advance only moves forward to stages not reached before, and only while the story is
            // active.
            if (!Story.Active || Story.HasStage(stage) || stage <= Story.CurrentStage) return;
            Story.OwnerActor?.SetActorValue(QuestTrackerAv, stage, false);
            Story.SetStage(stage, true);
        }

        /// <summary>
        /// An actor value counts as set when it is at least 1, or true for bool values; any other
        /// value type reads as unset.
        /// </summary>
        private static bool Flag(Actor actor, uint av) => actor.GetActorValue(av) switch
        {
            BaseComponentTypes.FloatActorValue f => f.Value >= 1f,
            BaseComponentTypes.ShortActorValue s => s.Value >= 1,
            BaseComponentTypes.BoolActorValue b => b.Value,
            _ => false,
        };

        private static void SetFlag(Actor actor, uint av)
        {
            // The value is written only when it does not already read as set.
            if (!Flag(actor, av)) actor.SetActorValue(av, 1f, true, 0f, 0f, 0f, 1);
        }

        private void Fill(params string[] names)
        {
            foreach (var name in names)
            {
                uint handle = Story.AliasNamed(name);
                // Names whose lookup returns uint.MaxValue are skipped.
                if (handle != uint.MaxValue) Story.TryFillAliasFromPlan(handle);
            }
        }
    }

    public sealed class OverseerPersonal_PlayerConnect : StoryTellerQuestBase
    {
        private const ushort ReconnectStage = 5;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.OverseerPersonalConnect;
            base.Init(eventData);
        }
        internal override void OnStoryStarted()
        {
            var actor = Story.OwnerActor;
            var session = actor?.Session;
            // No restart is attempted without a session, during character creation, or once the
            // main quest is completed.
            if (session is null || actor.IsInCharGen || actor.completedQuestIndexes.Contains((uint)FormIndexLists.Quests.OverseerPersonal)) return;
            Story.World.TimerService.CreateTimer(0.5, _ =>
            {
                // The session is checked again when the timer fires, so nothing starts if the
                // actor changed or the main quest is already active.
                if (session.ActiveActor == actor)
                    if (Story.World.StoryTellers.Get(actor.EntityId, FormIndexLists.Quests.OverseerPersonal)?.Active != true)
                        Story.World.StoryTellers.StartQuest(session, FormIndexLists.Quests.OverseerPersonal, ReconnectStage);
            }, false, true, false, 0);
        }
    }
}
