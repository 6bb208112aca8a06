using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using static Server76.Logic.Common.Logging;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// EN06_Debate — the debate event quest (FormID 0x2B477B). The debate master
    /// mirrors its enemy tally into this instance.
    /// </summary>
    public class EN06_Debate : EventQuestBase
    {
        /// <summary>
        /// Shared with EN06_Debate_Master, which starts this quest by this FormID from its own
        /// Init.
        /// </summary>
        public const uint FormId = 2836347u; // 0x2B477B

        /// <summary>Total debate enemies spawned.</summary>
        public int EnemiesTotal;

        /// <summary>Debate enemies taken down.</summary>
        public int EnemiesKilled;

        public EN06_Debate(WorldStateService service) : base(service)
        {
        }

        public EN06_Debate() : base()
        {
        }

        public override void Init()
        {
            questIndex = Quests.EN06_Watoga_DebateEvent;
            questFormID = EN06_Debate.FormId;
            base.Init();
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
        }

        /// <summary>
        /// No per-tick work here. EnemiesTotal and EnemiesKilled are written only by
        /// EN06_Debate_Master, and only while this quest is in ActiveEventQuests.
        /// </summary>
        public override void Tick(float deltaTime)
        {
        }
    }
}
