/*
 * Quest type whose init, join and objective hooks do nothing; each tick is passed straight to
 * QuestBase.Tick.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public class SF06_RespectTheDead : QuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {

    }

    public override void Tick(float deltaTime) => base.Tick(deltaTime);
    public override void ActorJoinQuest(AccountSession session) { }
    public override void QuestObjectives(QuestObjects objects, World.Classes.Actor actor) { }
}
