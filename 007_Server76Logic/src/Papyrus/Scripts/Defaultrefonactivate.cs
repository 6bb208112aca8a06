/*
 * Sets a configured quest stage for the activating player when the host reference is activated.
 * Run clears IsActivated first, then resolves MyUniqueQuest for that actor. It sets StageToSet
 * only once the optional preReqStage has been reached.
 */
using System.Diagnostics.CodeAnalysis;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fires when the host object is activated.
    /// </summary>
    public class Defaultrefonactivate(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void Run(AccountSession? session, TesObject tesObject)
        {
            Actor? actor = session?.ActiveActor;
            if (actor is null || tesObject is null || !tesObject.IsActivated)
                return;

            // The activation handler is once-shot. Keep it consumed even if the
            // accompanying quest conditions are not satisfied.
            tesObject.IsActivated = false;

            uint questFormId = GetObjectProperty("MyUniqueQuest");
            int targetStage = GetIntProperty("StageToSet", -1);
            // StageToSet defaults to -1, so an unset stage stops here, while stage 0 is accepted.
            if (questFormId == 0 || targetStage < 0 || !worldStateService.StoryTellers.TryResolveQuest(questFormId, out Common.FormIDRemapper.FormIndexLists.Quests questId))
                return;

            // The quest is looked up per actor entity, so only the activating player's instance
            // changes.
            StoryTeller.StoryTeller? quest = worldStateService.StoryTellers.Get(actor.EntityId, questId);
            if (quest is null)
                return;

            int prereq = GetIntProperty("preReqStage", 0);
            // The prerequisite holds if that stage was recorded or the current stage is at or past
            // it. For example, preReqStage 20 passes at current stage 30 even if stage 20 was
            // skipped.
            if (prereq > 0 && !quest.HasStage((ushort)prereq) && quest.CurrentStage < prereq)
                return;

            quest.SetStage((ushort)targetStage, true);
        }

        public override void Dispose() { }
    }
}
