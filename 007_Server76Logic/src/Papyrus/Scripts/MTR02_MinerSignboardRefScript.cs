using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// MTR02 signboard/note is the quest starter. Vanilla reaches the quest
    /// through complex script-alias machinery; the retail fragment also calls
    /// this ref script directly on OnActivate. Turning the note into an
    /// activatable ref therefore lets ordinary click/activate packets start the
    /// miner frame quest without a separate invisible quest trigger.
    /// </summary>
    public class MTR02_MinerSignboardRefScript : ScriptBase
    {
        /// <summary>
        /// A null session gives a null actor, and StartQuest then returns without effect.
        /// </summary>
        public override void Run(NetworkHandling.AccountSession session, TesObject tesObject) =>
            StartQuest(session?.ActiveActor, tesObject);

        public override void Run(TesObject tesObject) =>
            StartQuest(tesObject?.InteractingActor, tesObject);

        public override void Run(Actor actor, TesObject tesObject) =>
            StartQuest(actor, tesObject);

        /// <summary>
        /// Runs only for an actor that has a session, and only while the signboard is still
        /// activated.
        /// </summary>
        private void StartQuest(Actor actor, TesObject signboard)
        {
            if (actor?.Session == null || signboard == null || !signboard.IsActivated) return;

            // The Papyrus fragment disables the note immediately after it fires.
            signboard.IsActivated = false;

            // The flag is already cleared at this point, so a missing or unresolved quest still
            // leaves the board inactive.
            uint questFormId = GetObjectProperty("MTR02_Miner");
            uint startKeywordFormId = GetObjectProperty("MTR02_MinerMainQuestStartKeyword");
            // An actor who already holds an instance of this quest is skipped, so activating again
            // never restarts it.
            if (questFormId == 0 ||
                !worldStateService.StoryTellers.TryResolveQuest(questFormId, out Common.FormIDRemapper.FormIndexLists.Quests quest) ||
                actor.GetQuestInstance(quest) != null)
                return;

            // objectRefID1 falls back to the entity id when the signboard has no original form id.
            var data = new World.Managers.StoryManagerEventData
            {
                actor = actor,
                keywordID = startKeywordFormId,
                locationId = actor.LocationId,
                objectRefID1 = signboard.originalFormID != 0 ? signboard.originalFormID : signboard.EntityId
            };

            // The keyword event may start the quest by itself, which is why the instance is
            // checked again before the direct start.
            if (startKeywordFormId != 0)
                worldStateService.StoryManager?.InvokeScriptEvent(data, startKeywordFormId);

            // Direct authored discovery is actor-owned. Do not use
            // StartQuest(questId), which stamps/shares story-manager history
            // across individual players. A delayed stage completion can follow
            // through its own actor-aware story-manager event.
            if (actor.GetQuestInstance(quest) == null)
                worldStateService.StoryManager?.StartQuestPlayer(questFormId, actor.Session, data);
        }

        public override void Dispose()
        {
        }

        public MTR02_MinerSignboardRefScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
