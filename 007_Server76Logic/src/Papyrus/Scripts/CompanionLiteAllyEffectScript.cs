/*
 * Both player-facing Run overloads funnel into Recruit. Recruit returns silently when the session,
 * actor, ESMData or InitialQuest id is missing; otherwise it asks the story manager to start that
 * quest, carrying the actor in the event data, and logs the result at info level.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Lightweight companion recruit: reads the InitialQuest object property
    /// and starts that quest for the affected player's actor.
    /// </summary>
    public class CompanionLiteAllyEffectScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            // ActiveActor is read only when session is non-null, and the null check in Recruit
            // covers both cases.
            Recruit(session, session?.ActiveActor);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // The session is taken from the actor, so an actor without a session does nothing.
            Recruit(actor?.Session, actor);
        }

        /// <summary>
        /// With no actor or session, there is no one to recruit.
        /// </summary>
        public override void Run(TesObject tesObject) { }

        private void Recruit(AccountSession session, Actor actor)
        {
            if (session == null || actor == null)
                return;

            if (ESMData == null)
            {
                return;
            }

            // A zero id is treated as no quest being configured.
            uint questId = GetObjectProperty("InitialQuest");
            if (questId == 0)
            {
                return;
            }

            // StartQuestPlayer gates the quest start for this player.
            worldStateService.StoryManager.StartQuestPlayer(questId, session, new StoryManagerEventData
            {
                actor = actor
            });

            // This line is logged whatever StartQuestPlayer decided, because its outcome is not
            // checked here.
            Logging.Write(LogLevel.Info,
                "CompanionLiteAllyEffectScript: started recruit quest {0} for {1}",
                TypeHelpers.ToHex(questId),
                TypeHelpers.ToHex(actor.EntityId));
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public override void Dispose() { }

        /// <summary>
        /// Adds no state; both arguments go to ScriptBase.
        /// </summary>
        public CompanionLiteAllyEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
