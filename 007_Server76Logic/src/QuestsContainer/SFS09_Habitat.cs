/*
 * Links this storyteller quest to the active event quest that shares its quest index. A stage can
 * be entered only when it is not already set and that event instance authorizes it. The quest
 * reports that it grants its own rewards, and it claims every alias event without acting on it.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class SFS09_Habitat : StoryTellerQuestBase
    {
        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.SFS09_Habitat;

            base.Init(eventData);
        }

        /// <summary>
        /// Yields null when Story is null, no active event quest has this index, or the entry is
        /// not this event type. In those cases CanEnterStoryStage returns false.
        /// </summary>
        private EventQuestsContainer.SFS09_Habitat Event
            => Story?.World.QuestManager.ActiveEventQuests
                .TryGetValue(FormIndexLists.Quests.SFS09_Habitat, out var q) == true
                ? q as EventQuestsContainer.SFS09_Habitat
                : null;

        internal override bool CanEnterStoryStage(ushort stage)
            => !Story.HasStage(stage) && Event?.Authorizes(stage) == true;

        internal override bool GrantsOwnRewards => true;

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            // Returns true for every alias event, so each one is claimed and nothing is done with
            // it.
            return true;
        }
    }
}
