/*
 * Runs a responders quest in which stage 600 advances straight to 1000, and stage 1000 removes
 * four specific holotapes from the owner's inventory, taking the whole quantity of each.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Quests.Responders;

namespace Server76.Logic.QuestsContainer
{
    public sealed class RS01B_Contact : RespondersQuestBase
    {
        protected override FormIndexLists.Quests RespondersQuestIndex =>
            FormIndexLists.Quests.RS01B_Contact;
        internal override void OnStoryStage(ushort stage)
        {
            if (stage == 600)
                SetStage(1000);
            else if (stage == 1000)
                RemoveQuestHolotapes();
        }

        private void RemoveQuestHolotapes()
        {
            var player = Story.OwnerActor;
            if (player == null) return;
            // Each tape is removed only when the owner holds a positive quantity, and the whole
            // loop is skipped when there is no owner.
            foreach (var tape in new uint[] { 0x27D70, 0x3D376B, 0x3D376C, 0x3D376E })
            {
                var quantity = Story.World.Inventories.GetQuantity(
                    player.EntityId, tape);
                if (quantity > 0)
                    Story.World.Inventories.RemoveSome(
                        player.EntityId, tape, quantity);
            }
        }
    }
}
