/*
 * Quest class whose overridden flags are plain auto-properties, each holding its own value. Init,
 * ActorJoinQuest and QuestObjectives do nothing.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public class QP_Babylon_FleeBlast : EventQuestBase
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

        public QP_Babylon_FleeBlast(Server76.Logic.Services.ServiceClasses.WorldStateService service)
            : base(service)
        {
        }

        public override void Init()
        {
        }

        public override void Tick(float deltaTime)
        {
            // Tick only forwards to the base class, so any per-frame behaviour comes from
            // EventQuestBase.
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
