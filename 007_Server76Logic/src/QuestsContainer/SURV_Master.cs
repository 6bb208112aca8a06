/*
 * Declares the SURV_Master quest with no behaviour of its own. Tick defers to the base class,
 * while Init, actor joining and objective handling are empty, and Init neither sets QuestIndex nor
 * calls base.Init.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
namespace Server76.Logic.QuestsContainer
{
    public class SURV_Master : Quest.Base.QuestBase
    {
        public override void Init(StoryManagerEventData eventData)
            {            
            }
        public override void Tick(float deltaTime) { base.Tick(deltaTime); }
        public override void ActorJoinQuest(AccountSession session)
        {
        }
        public override void QuestObjectives(QuestObjects objects, Actor actor) { }
    }
}
