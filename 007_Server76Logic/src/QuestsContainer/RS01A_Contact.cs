/*
 * Drives a contact quest. Stage 0 advances to 10. Stage 10 and every resume run a catch-up that
 * jumps to 170 when the owner carries a particular item and no later stage has been reached. Stage
 * 150, whether it comes from the story or from dialogue, hands over a holotape through
 * PenningtonDialogue, and stage 1000 starts RS02_Contact for the owner. Static helpers hold the
 * catch-up and dialogue-condition rules so they can be checked without a live world.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Linq;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Quests.TouristMawConstruction;

namespace Server76.Logic.QuestsContainer
{

    public sealed class RS01A_Contact : StoryTellerQuestBase
    {
        internal override void OnStoryResumed()
        {
            // On resume, the tape is handed over again when the display value is below 1 and stage
            // 150 or 160 was reached.
            Story.OwnerActor.TryGetDisplayValue(0x4E62C6, out float varG01A_IsRS01Holotape);
            if (varG01A_IsRS01Holotape < 1)
            {
                if (Story.HasStage(150) || Story.HasStage(160))
                {
                    GiveOverseerHolotape(Story.OwnerActor);
                }
            }
            CatchUpCampTape();
        }

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.RS01A_Contact;
            base.Init(eventData);
        }
        internal override void OnStoryStage(ushort stage)
        {
            if (stage == 10)
                CatchUpCampTape();
            if (stage == 0)
                Story.SetStage(10);
            else if (stage == 150)
            {
                GiveOverseerHolotape(Story.OwnerActor);
            }
            else if (stage == 1000)
            {
                // The follow-up quest starts only for an owner with a live session.
                if (Story.OwnerActor?.Session != null)
                {
                    WorldState.StoryManager.StartQuestPlayer(FormIndexLists.Quests.RS02_Contact.GetFormID(), Story.OwnerActor.Session, new StoryManagerEventData { actor = Story.OwnerActor });
                }
            }
        }

        public override void OnDialogueSetStage(Actor? player, int stage)
        {
            if (stage == 150)
                GiveOverseerHolotape(player);
        }

        private void GiveOverseerHolotape(Actor? player)
        {
            PenningtonDialogue.GiveTape(WorldState, player);
        }

        // has-stage probe injected so this rule is testable without an Actor.
        internal static bool NeedsCampTapeCatchup(bool hasTape, ushort current, System.Func<ushort, bool> hasStage)
        {
            // Example: with the item held, current stage 150 and none of 170, 200, 400, 500, 1100
            // or 9000 recorded, this returns true; any one of those stages, or a current stage of
            // 170 or more, returns false.
            return hasTape && current < 170
                && !hasStage(170) && !hasStage(200) && !hasStage(400)
                && !hasStage(500) && !hasStage(1100) && !hasStage(9000);
        }

        internal static bool OffersPenningtonTape(bool hasTape, bool hasPlayed)
            => !hasTape && !hasPlayed;

        /// <summary>
        /// Returns false for any info id other than the two handled here, or when the player has no
        /// inventory. For 5788343, passes equals the offer rule; for 5788342, it is the opposite.
        /// Example: a player without the tape who has not played it gets an offer, so 5788343
        /// passes and 5788342 fails.
        /// </summary>
        internal static bool TryEvaluatePenningtonTapeInfo(
            uint info, Actor? player, out bool passes)
        {
            passes = false;
            if ((info != 5788342 && info != 5788343) || player?.Inventory == null)
                return false;
            player.TryGetDisplayValue(0x4E70A2, out float varG01G_PlayedTape);
            var hasTape = player.Inventory.GetItem(0x4E49F6)?.Count > 0;
            var offer = OffersPenningtonTape(hasTape,
                varG01G_PlayedTape >= 1 || player.ReadBooks.Contains(0x4E49F6));
            passes = info == 5788343 ? offer : !offer;
            return true;
        }

        private void CatchUpCampTape()
        {
            // Here, holding the item means GetItem returned any entry, without checking its count.
            if (NeedsCampTapeCatchup(
                Story.OwnerActor?.Inventory?.GetItem(0x1389EC) != null,
                Story.CurrentStage, Story.HasStage))
                Story.SetStage(170);
        }
    }
}
