/*
 * Contract for a quest, close to IEventQuest but not the same. QuestFormID is read-only here. Init
 * takes StoryManagerEventData, and the objective and stage handlers also take the Actor concerned.
 * UpdateItemQuantities has no player argument, and PrepareInstancedQuest adds a step that takes a
 * session.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Quest.Interface
{
  public interface IQuest
  {
    FormIndexLists.Quests QuestIndex { get; set; }
    uint QuestFormID { get; }

    void Init(StoryManagerEventData eventData);
    void ActorJoinQuest(AccountSession session);
    void ActorExitQuest(AccountSession session);
    void Dispose();
    void SpawnQuestObjects();
    void QuestObjectives(QuestObjects objects, Actor actor);
    void QuestStages(QuestObjects objects, Actor actor);
    void CustomButtonPressEventHandler(ActiveUIEvents activeUIEvents, RequestButtonPressOnServer msg);
    void UpdateItemQuantities(uint itemID, uint quantity);
    void PrepareInstancedQuest(AccountSession session);

    /// <summary>
    /// When a caller omits interactingActor, it is null.
    /// </summary>
    void HandleActivation(TesObject tesObject, Actor interactingActor = null);
  }
}
