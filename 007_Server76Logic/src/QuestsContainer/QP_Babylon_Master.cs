/*
 * Quest class with the same shape as QP_Babylon_FleeBlast. The cleanup, dispose, running and
 * public-event flags are independent auto-properties, and every hook is empty apart from Tick.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public class QP_Babylon_Master : EventQuestBase
    {
        public override bool ReadyForCleanUp
        {
            get;
            set;
        }

        public override bool CanDispose
        {
            get;
            set;
        }

        public override bool IsRunning
        {
            get;
            set;
        }

        public override bool AvailableForPublicEvent
        {
            get;
            set;
        }

        public QP_Babylon_Master(Server76.Logic.Services.ServiceClasses.WorldStateService service)
            : base(service)
        {
        }

        public override void Init()
        {
        }

        public override void Tick(float deltaTime)
        {
            // The only behaviour is the base Tick, which receives the delta unchanged.
            base.Tick(deltaTime);
        }

        public override void ActorJoinQuest(Server76.Logic.NetworkHandling.AccountSession session)
        {
        }

        public override void QuestObjectives(Server76.Logic.World.Managers.QuestObjects objects)
        {
        }
    }
}
