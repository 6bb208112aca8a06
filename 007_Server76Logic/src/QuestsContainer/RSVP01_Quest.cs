/*
 * Runs the stage chain and the pickup and water handlers for RSVP01. Stage 320 leads to 400, 500
 * opens the water-sample objectives and moves to 600, and 700 follows once both 605 and 610 are
 * set. Picking up a form watched by the Player alias's inventory script sets that script's stage
 * and advances to 600. Collecting dirty water at stage 600 sets 610 at a pump and 605 anywhere
 * else.
 */
using System;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Quests.Responders;

namespace Server76.Logic.QuestsContainer
{
    public sealed class RSVP01_Quest : RespondersQuestBase
    {
        protected override FormIndexLists.Quests RespondersQuestIndex => FormIndexLists.Quests.RSVP01;
        internal override void OnStoryStage(ushort stage)
        {
            switch (stage)
            {
            case 300:
            case 1000:
                Story.OwnerActor?.SetActorValue(3216574, 1);
                break;
            case 320:
                SetStage(400);
                break;
            case 400:
                Complete(300);
                Complete(310);
                Complete(320);
                break;
            case 500:
                StartWaterSampleObjectives();
                SetStage(600);
                break;
            case 605:
            case 610:
                // Either stage can arrive second; whichever does sets 700, while the first one
                // alone does nothing.
                if (Story.HasStage(605) && Story.HasStage(610)) SetStage(700);
                break;
            default:
                break;
            }
        }

        internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            var form = itemBaseFormId != 0 ? itemBaseFormId : itemRefId;
            var playerAlias = Story.AliasNamed("Player");
            // uint.MaxValue is treated as "no alias"; with no Player alias or a zero form there is
            // nothing to match.
            if (form == 0 || playerAlias == uint.MaxValue) return false;

            // Picks the first Player alias script whose name contains InventoryManagement in any
            // case, that sets a nonzero stage, and that watches this form.
            var rule = Story.Plan.AliasScriptsFor(playerAlias).FirstOrDefault(rule =>
                rule.StageToSet != 0 &&
                rule.WatchedForms.Contains(form) &&
                rule.Name.Contains("InventoryManagement", StringComparison.OrdinalIgnoreCase));
            if (rule == null) return false;
            if (!Story.HasStage(rule.StageToSet)) SetStage(rule.StageToSet);

            StartWaterSampleObjectives();
            // Moves to 600 only while the story is active and the script's stage is actually set.
            if (Story.Active && Story.HasStage(rule.StageToSet) && !Story.HasStage(600)) SetStage(600);
            return true;
        }

        internal override bool HandleStoryWaterCollected(Actor actor, uint waterSourceRefId, uint itemFormId)
        {
            if (actor?.EntityId != Story.OwningPlayer || !Story.HasStage(600) || itemFormId == 0 ||
                itemFormId != Story.BoundForm("WaterDirty")) return false;
            var stage = IsWaterPump(waterSourceRefId) ? (ushort)610 : (ushort)605;
            return SetStage(stage);
        }

        private void StartWaterSampleObjectives()
        {
            Complete(400);
            Display(605);
            Display(610);
        }

        private bool IsWaterPump(uint sourceRefId)
        {
            var names = new[] { "Activator_WaterPump01", "Activator_WaterPump02" };
            foreach (var name in names)
            {
                var pumpAlias = Story.AliasNamed(name);
                // A missing pump alias compares as entity 0. The source matches either the alias
                // entity itself or a resolved entity whose original or reference form ID equals
                // it.
                var pumpEntity = pumpAlias == uint.MaxValue ? 0u : Story.GetAliasEntityId(pumpAlias);
                if (pumpEntity == sourceRefId) return true;
                if (Story.ResolveEntity(sourceRefId) is { } entity && (entity.originalFormID == pumpEntity || entity.ReferenceFormID == pumpEntity)) return true;
            }
            return false;
        }
    }
}
