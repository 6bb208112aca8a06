/*
 * Handles two story stages of one quest. At stage 90 it gives the owner actor a single
 * PresidentialSeal item and clears CanCollectSeal. It then records the actor as president with an
 * active EN06_Master quest, or sets BecamePresident if that quest is not active. Last, it queues a
 * dispenser scene that leads to stage 110. Stage 110 completes the quest if the story is still
 * active.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Presidential Seal stage 90 grants the singular Seal and queues the dispenser scene;
    /// stage 110 completes the quest.
    /// </summary>
    public sealed class EN06_Seal : ENQuestPlanBase
    {
        private const uint PresidentialSeal = 2841023u;
        private const uint BecamePresident = 3670458u;
        private const uint CanCollectSeal = 3528963u;

        protected override uint FormId => 0x002B477C;

        internal override void OnStoryStage(ushort stage)
        {
            var actor = Story.OwnerActor;
            // Without an owner actor neither stage does anything.
            if (actor == null) return;
            if (stage == 90)
            {
                var world = Story.World;
                // The seal is only added when the actor's container lacks it, so repeating stage
                // 90 never yields a second seal.
                if (!world.Inventories.ContainerHasItem(actor.EntityId, PresidentialSeal))
                    world.Inventories.AddItem(actor, PresidentialSeal, 1, -2, false, ItemTransferReason.QuestReward, false, false, null, false, true, true, false, false, false);
                actor.SetActorValue(CanCollectSeal, 0f);
                if (world.QuestManager.ActivePrivateQuests.TryGetValue(EN06_Master.FormId, out var succession) &&
                    succession is EN06_Master master)
                    master.RecordPresident(actor);
                else
                    actor.SetActorValue(BecamePresident, 1f, true, 0f, 0f, 0f, 1);
                uint dispenser = Story.AliasNamed("Dispenser");
                // If the Dispenser alias is unfilled (uint.MaxValue) or the scene cannot be
                // queued, stage 110 is set directly so the quest can still complete.
                if (dispenser == uint.MaxValue ||
                    !Story.TryQueueSimpleScene("EN06_Seal_DispenseSeal", dispenser, 110))
                    Story.SetStage(110);
            }
            else if (stage == 110 && Story.Active) Story.CompleteQuest();
        }
    }
}
