/*
 * Advances the acquiring player's own quest to StageToSet when the host item enters their
 * inventory. The actor must be session bound, and the quest must be active and not yet hold that
 * stage. The optional PrereqStage must have been reached, and the optional TurnOffStage must not
 * have been reached.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Advances the picking player's quest to the configured stage when that player acquires the host object.
    /// </summary>
    public class Defaultrefoncontainerchangedto(VMAD? esmData, WorldStateService worldStateService)
        : ScriptBase(esmData, worldStateService)
    {
        public override void OnAddedToPlayer(Actor actor, TesObject itemHost, uint itemBaseFormId)
        {
            if (actor?.IsSessionBound != true || itemHost is null || worldStateService.StoryTellers is null)
                return;

            uint questFormId = GetObjectProperty("MyQuest");
            int targetStage = GetIntProperty("StageToSet", -1);
            // A StageToSet of zero or less is rejected, so stage 0 can never be set here.
            if (questFormId == 0 || targetStage <= 0 || !worldStateService.StoryTellers.TryResolveQuest(questFormId, out Common.FormIDRemapper.FormIndexLists.Quests questId))
                return;

            StoryTeller.StoryTeller? quest = worldStateService.StoryTellers.Get(actor.EntityId, questId);
            if (quest is null || !quest.Active || quest.HasStage((ushort)targetStage))
                return;

            int prereq = GetIntProperty("PrereqStage", -1);
            // A PrereqStage of -1 or 0 disables this check.
            if (prereq > 0 && quest.CurrentStage < prereq && !quest.HasStage((ushort)prereq))
                return;

            int turnOff = GetIntProperty("TurnOffStage", -1);
            // For example, TurnOffStage 50 stops the advance once the current stage is 50 or
            // higher; -1 or 0 disables this check.
            if (turnOff > 0 && quest.CurrentStage >= turnOff)
                return;

            quest.SetStage((ushort)targetStage, true);
            Common.Logging.Write(Common.LogLevel.Normal,
                "DefaultRefOnContainerChangedTo: player {0} acquired {1}; advanced {2} to stage {3}.",
                Server76.Common.TypeHelpers.ToHex(actor.EntityId), Server76.Common.TypeHelpers.ToHex(itemHost.EntityId),
                Server76.Common.TypeHelpers.ToHex(questFormId), targetStage);
        }

        public override void Dispose()
        {
        }
    }
}
