/*
 * Sets this quest's completion stage early for an owner who has already moved past it. On start it
 * wraps up when the owner's completedQuestIndexes holds 195 or their EN05_Vault76 story is active.
 * TrainingStarted lets outside code trigger the same wrap-up for a given actor, and both routes
 * end in WrapUp.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using System;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN05_Basic_Misc : ENQuestPlanBase
    {
        protected override uint FormId => 0x002C5EB1;
        internal override void OnStoryStarted()
        {
            base.OnStoryStarted();
            var actor = Story.OwnerActor;
            if (actor != null && (actor.completedQuestIndexes.Contains(195u) ||
                Story.World.StoryTellers.Get(actor.EntityId, FormIndexLists.Quests.EN05_Vault76)?.Active == true))
                WrapUp();
        }
        /// <summary>
        /// Does nothing for a null actor, a missing story, or a story whose script isn't an
        /// EN05_Basic_Misc.
        /// </summary>
        internal static void TrainingStarted(WorldStateService world, Actor actor)
        {
            if (actor != null && world.StoryTellers.Get(actor.EntityId, FormIndexLists.Quests.EN05_Basic_Misc) is StoryTeller.StoryTeller
                    { Script: EN05_Basic_Misc basic }) basic.WrapUp();
        }
        private void WrapUp()
        {
            // The stage comes from the script's iCompletionStage, and is 100 when that value is
            // unset.
            ushort stage = (ushort)ScriptInt("EN05_Basic_MiscQuestScript", "iCompletionStage", 100);
            // The Active and HasStage guards make a second wrap-up from either route a no-op.
            if (Story.Active && !Story.HasStage(stage)) Story.SetStage(stage);
        }
    }
}
