/*
 * Reacts to notes being read, keyed by the host object's ReferenceFormID. Three references map to
 * stages of Forecast01_02, and one further reference drives EN01misc. SetStage is the shared
 * helper: it acts only on an active quest state that defines the stage. It reports success even
 * when the stage is already set, which lets ReadQuinnNotes stop early. The Run overloads are
 * empty, so the script acts only through OnRead.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    // EN01_SendImportantNoteEvent advances quests when a note is read: the
    // bunker notes set the stage mapped to the note, and Quinn's notes set
    // stage 20 of the EN01 misc quest, starting that quest through its
    // story-manager keyword first when it is not running yet.
    public class EN01_SendImportantNoteEvent : ScriptBase
    {
        /// <summary>
        /// Maps a note reference FormID to the Forecast01_02 stage it sets. A match returns before
        /// the QuinnNotes comparison is made.
        /// </summary>
        private static readonly Dictionary<uint, ushort> BunkerReadStages = new Dictionary<uint, ushort>
        {
            { 3216351u, 115 },
            { 3216352u, 117 },
            { 2637516u, 119 }
        };

        private const uint QuinnNotes = 4068192;
        private const uint EN01MiscStartKeyword = 1640161;

        public EN01_SendImportantNoteEvent(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

        public override void OnRead(AccountSession session, TesObject noteHost)
        {
            Actor actor = session?.ActiveActor;
            uint noteRef = noteHost?.ReferenceFormID ?? 0;
            // A missing actor or a zero reference ends the handler. A null noteHost yields a zero
            // reference through the null-conditional.
            if (actor == null || noteRef == 0) return;

            if (BunkerReadStages.TryGetValue(noteRef, out ushort stage))
            {
                SetStage(actor, Quests.Forecast01_02, stage);
                return;
            }

            if (noteRef == QuinnNotes)
                ReadQuinnNotes(actor);
        }

        private void ReadQuinnNotes(Actor actor)
        {
            // If EN01misc is active for this actor and defines stage 20, the stage is handled here
            // and nothing else runs. Otherwise, when completedQuestIndexes contains 176, the
            // method stops without starting anything.
            if (SetStage(actor, Quests.EN01misc, 20)) return;
            if (actor.completedQuestIndexes.Contains(176)) return;

            // Start the quest through its story-manager event, then set the
            // stage once it is running.
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = EN01MiscStartKeyword,
                locationId = actor.LocationId,
                Value1 = 5f
            }, EN01MiscStartKeyword);

            // The one-second timer lets the story-manager event take effect first. If the quest is
            // still not active when the timer fires, SetStage returns false and no retry is made.
            worldStateService.TimerService.CreateTimer(1d, _ =>
            {
                SetStage(actor, Quests.EN01misc, 20);
            });
        }

        /// <summary>
        /// Returns false when there is no state for this actor and quest, the state is inactive, or
        /// the stage is undefined. Otherwise it returns true, writing and logging the stage only
        /// the first time, so reading the same note again is a no-op that still returns true.
        /// </summary>
        private bool SetStage(Actor actor, Quests quest, ushort stage)
        {
            var state = worldStateService.StoryTellers.Get(actor.EntityId, quest);
            if (state?.Active != true || !state.DefinesStage(stage)) return false;
            if (!state.HasStage(stage))
            {
                state.SetStage(stage, true);
                Logging.Write(LogLevel.Trace,
                    "EN01_SendImportantNoteEvent: {0} stage {1} for player {2:X8}", quest, stage, actor.EntityId);
            }
            return true;
        }

        /// <summary>
        /// Activation does nothing for this script; only OnRead has behaviour.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
        }

        public override void Run(TesObject tesObject)
        {
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
        }

        public override void Dispose()
        {
        }
    }
}
