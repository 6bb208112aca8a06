/*
 * Shows a feedback message when a player triggers the scripted object without the obstacle course
 * quest active. The object-only and actor Run overloads do nothing.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN05_ButtonFeedbackScript : AuthoredTriggerScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            var actor = session?.ActiveActor;
            if (actor == null) return;
            // A missing story teller entry and an inactive one both count as not active. Either
            // case falls through to the message, and only an active quest suppresses it.
            if (worldStateService.StoryTellers.Get(actor.EntityId, Common.FormIDRemapper.FormIndexLists.Quests.EN05_ObstacleCourseQuest)?.Active ?? false) return;
            ShowMessage(actor, "EN05_ObstacleCourse_PlayerLacksQuestMessage");
        }
        public override void Run(TesObject tesObject)
        {
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
        }
        public override void Dispose()
        {
        }
        public EN05_ButtonFeedbackScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
