/*
 * Adds stage handling for the MTRz02_Demerits quest: stage 10 queues the Intro scene with 15 as
 * its follow-up stage, stage 35 starts the plan's first encounter wave with 40, and stage 100
 * completes the quest.
 */
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MTRz02_Demerits : MTRQuestBase
    {
        protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTRz02_Demerits;

        internal override void OnStoryStage(ushort stage)
        {
            if (stage == 10)
            {
                Story.TryQueueAuthoredScene("Intro", 15);
            }
            else if (stage == 35)
            {
                // If the plan has no encounter waves, string.Empty is passed as the wave id.
                Story.StartEncounterWave(
                    Story.Plan.EncounterWaves.FirstOrDefault()?.Id ?? string.Empty,
                    40);
            }
            else if (stage == 100)
                Story.CompleteQuest();
        }
    }
}
