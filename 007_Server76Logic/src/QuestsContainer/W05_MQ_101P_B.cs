/*
 * Quest script that asks the story to fill named aliases from its plan when the story starts and
 * as each stage is reached, with the stage number choosing which names. Stages 400, 450, 500 and
 * 600 do not fill anything: they set stage 700 if it is not already set. Stage 700 fills Paige
 * again. Fill and FillCollection look up each alias by name and skip any name that resolves to
 * uint.MaxValue.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class W05_MQ_101P_B : StoryTellerQuestBase
    {
        public override void Init(StoryManagerEventData eventData)
        {
            // Assigned before base.Init runs, so the index is already in place during the base
            // initialisation.
            QuestIndex = FormIndexLists.Quests.W05_MQ_101P_B;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // Fills every alias that the early stages use in one step; stages 10, 100 and 200
            // later ask for some of these names again.
            Fill("currentPlayer", "Paige",
                 "Stage200TriggerCamp", "Clue01Trigger", "Clue02Trigger", "Clue03Trigger", "Clue04Trigger");
        }

        internal override void OnStoryStage(ushort stage)
        {
            switch (stage)
            {
                case 10:
                    Fill("Paige");
                    break;
                case 100: // Stage0100: Clue triggers placed
                    Fill("Stage200TriggerCamp", "Clue01Trigger", "Clue02Trigger", "Clue03Trigger", "Clue04Trigger");
                    break;
                case 200: // Stage0200: Clue triggers and EWS collection
                    Fill("Stage200TriggerCamp", "Clue01Trigger", "Clue02Trigger", "Clue03Trigger", "Clue04Trigger");
                    FillCollection("EWSScorched");
                    break;
                case 300: // Stage0300: Aubrie and her trigger
                    Fill("Stage350TriggerAubrie", "Aubrie");
                    break;
                case 350: // Stage0350: enable parent + post scene
                    Fill("Aubrie", "AubrieEnableParent", "AubriePostScene");
                    break;
                case 400: // Stages that lead to completion
                case 450:
                case 500:
                case 600:
                    // Each of these stages leads to stage 700, and the HasStage check keeps
                    // repeats harmless: reaching 400 and then 500 sets 700 only once.
                    ResolveAubrieConflict();
                    break;
                case 700: // Stage0700: Paige filled again
                    Fill("Paige");
                    break;
            }
        }

        /// <summary>
        /// Sets stage 700 unless it is already set.
        /// </summary>
        private void ResolveAubrieConflict()
        {
            if (!Story.HasStage(700))
                Story.SetStage(700, true);
        }

        private void Fill(params string[] names)
        {
            foreach (string name in names)
            {
                // A name the story cannot resolve comes back as uint.MaxValue and is skipped
                // without a fill attempt.
                uint alias = Story.AliasNamed(name);
                if (alias != uint.MaxValue)
                    Story.TryFillAliasFromPlan(alias);
            }
        }

        private void FillCollection(string name)
        {
            uint alias = Story.AliasNamed(name);
            // A collection alias goes through TryFillAliasCollectionFromPlan instead of the
            // single-alias fill used by Fill.
            if (alias != uint.MaxValue)
                Story.TryFillAliasCollectionFromPlan(alias);
        }
    }
}
