/*
 * Turns an activation of an object into a story-manager event keyed by a start keyword. Each Run
 * overload picks the acting actor (the session's active actor, the given actor, or the object's
 * interacting actor) and passes it to Activate. Activate consumes the object's IsActivated flag
 * and checks the scout rank and active-quest keyword taken from the script properties. If those
 * checks pass, it fires the start keyword event with the actor and the object.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class QuestsM01COnActivateScript : ScriptBase
    {
        public QuestsM01COnActivateScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Activate(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Activate(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Activate(tesObject?.InteractingActor, tesObject);
        }

        private void Activate(Actor actor, TesObject target)
        {
            if (actor == null || target == null || !target.IsActivated)
            {
                return;
            }

            // The flag is cleared before any property check. A single activation therefore leads
            // to at most one attempt, even when a later check returns early.
            target.IsActivated = false;
            uint startKeyword = GetObjectProperty("StartKeyword");
            uint scoutRankValue = GetObjectProperty("PioneerScoutRank");
            if (startKeyword == 0)
            {
                return;
            }

            // With no ScoutRankToCheck the threshold is 0, and with no PioneerScoutRank the
            // actor's rank stays 0, so 0 < 0 fails and the check passes. A threshold of 2 with a
            // rank of 1 returns.
            int scoutRankToCheck = GetIntProperty("ScoutRankToCheck", 0);
            float actorScoutRank = 0;
            if (scoutRankValue != 0)
            {
                actor.TryGetDisplayValue(scoutRankValue, out actorScoutRank);
            }

            if (actorScoutRank < scoutRankToCheck)
            {
                return;
            }

            uint activeKeyword = GetObjectProperty("ActiveKeyword");
            // The event is skipped when the actor already has a quest carrying ActiveKeyword. A
            // null StoryTellers counts as no such quest.
            if (activeKeyword != 0 &&
                (worldStateService.StoryTellers?.ActorHasActiveQuestKeyword(actor, activeKeyword) ?? false))
            {
                return;
            }

            // objectRefID1 uses the object's original form id when it is non-zero, otherwise its
            // runtime entity id.
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = startKeyword,
                objectRefID1 = target.originalFormID != 0 ? target.originalFormID : target.EntityId
            }, startKeyword);
        }

        public override void Dispose()
        {
        }
    }
}
