/*
 * Quest script that fills named aliases from the story's plan when the story starts and at each
 * stage. Paired stage numbers such as 20/30 and 300/400 share the same fill list. Two violent
 * branches each need two stages before they resolve: 584 and 585 lead to 586, and 684 and 685 lead
 * to 686. Either 586 or 686 then sets stage 800 once. Alias names that resolve to uint.MaxValue
 * are skipped by Fill and FillCollection.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class W05_MQ_102P : StoryTellerQuestBase
    {
        public override void Init(StoryManagerEventData eventData)
        {
            // Set before base.Init so the index is already assigned while the base initialises.
            QuestIndex = FormIndexLists.Quests.W05_MQ_102P;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            Fill("currentPlayer", "OverseerVTec", "ProfessorBot",
                 "Stage20Trigger", "Stage30Trigger");
        }

        internal override void OnStoryStage(ushort stage)
        {
            switch (stage)
            {
                case 20:
                case 30:
                    Fill("OverseerVTec", "ProfessorBot", "SecurityChiefRobinson");
                    break;
                case 300:
                case 400:
                    Fill("SecurityChiefRobinson", "EngineerBrass", "DoctorLoris");
                    break;
                case 550: // Stage0550: Security holotapes and Loris note
                case 560:
                    Fill("SecurityHolotape01", "SecurityHolotape02", "LorisNote01");
                    break;
                case 580: // Stage0580: Security chief and engineers
                case 582:
                    Fill("EngineerBrass", "SecurityChiefRobinson");
                    FillCollection("Engineers");
                    break;
                case 584:
                case 585:
                    // Both actor death and collection death unlock the late violent resolution.
                    ResolveViolentBranch(584, 585, 586);
                    break;
                case 680: // Stage0680: Doctor and medical staff
                case 682:
                    Fill("DoctorLoris", "SecurityChiefRobinson");
                    FillCollection("MedStaff");
                    break;
                case 684:
                case 685:
                    // The medical branch follows the same rule as 584/585: 686 is set only once
                    // both 684 and 685 are set, whichever of the two arrives second.
                    ResolveViolentBranch(684, 685, 686);
                    break;
                case 586: // Stage0586/0686: Violent resolution moves on to stage 800
                case 686:
                    // Guards against setting 800 twice when both branches resolve, for example 586
                    // first and 686 later.
                    if (!Story.HasStage(800))
                        Story.SetStage(800, true);
                    break;
                case 800:
                case 900:
                    // The Stage1000 and Stage1200 triggers are filled here ahead of those stages,
                    // and stages 1000/1100 fill them again.
                    Fill("ProfessorBot", "Stage1000Trigger", "Stage1200Trigger");
                    break;
                case 1000: // Stage1000: Blueprint recovery
                case 1100:
                    Fill("MaintenanceQT", "Stage1000Trigger", "Stage1200Trigger",
                         "Projector", "Blueprints");
                    break;
                case 1200:
                case 1300:
                    Fill("Projector", "Blueprints", "Vault79Plans", "W05_MQ_102P_ProjectorTargetQT");
                    break;
                case 1400:
                case 1500:
                    Fill("OverseerSutton", "Meg", "Paige");
                    break;
            }
        }

        private void ResolveViolentBranch(ushort actorDeathStage, ushort collectionDeathStage, ushort resolutionStage)
        {
            // Trace: if stage 584 arrives first, 585 is not yet set and nothing happens. When 585
            // arrives, both are set and 586 is not, so 586 is set. The third check stops a later
            // call from setting it again.
            if (Story.HasStage(actorDeathStage) && Story.HasStage(collectionDeathStage) && !Story.HasStage(resolutionStage))
                Story.SetStage(resolutionStage, true);
        }

        private void FillCollection(string name)
        {
            // Collection aliases use TryFillAliasCollectionFromPlan rather than the single-alias
            // fill.
            uint alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue)
                Story.TryFillAliasCollectionFromPlan(alias);
        }


        private void Fill(params string[] names)
        {
            foreach (string name in names)
            {
                // A name the story cannot resolve yields uint.MaxValue and is skipped, so the
                // lists may include names this quest lacks.
                uint alias = Story.AliasNamed(name);
                if (alias != uint.MaxValue)
                    Story.TryFillAliasFromPlan(alias);
            }
        }
    }
}
