/*
 * Contract for an event quest. Its lowercase questIndex and questFormID properties are both
 * settable, and Init takes no arguments. Sessions join and leave through ActorJoinQuest and
 * ActorExitQuest. Objective and stage handlers receive QuestObjects, and button presses arrive
 * with their ActiveUIEvents. Item-quantity updates and activations can name the acting player,
 * which defaults to null.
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
  public interface IEventQuest
  {
    FormIndexLists.Quests questIndex { get; set; }
    uint questFormID { get; set; }

    void Init();
    void ActorJoinQuest(AccountSession session);
    void ActorExitQuest(AccountSession session);
    void Dispose();
    void SpawnQuestObjects();
    /// <summary>
    /// Only IEventQuest has this member; IQuest has no counterpart.
    /// </summary>
    void TestingEntryPoint();
    void QuestObjectives(QuestObjects objects);
    void QuestStages(QuestObjects objects);
    void CustomButtonPressEventHandler(ActiveUIEvents activeUIEvents, RequestButtonPressOnServer msg);
    void UpdateItemQuantities(uint itemID, uint quantity, Actor player = null);

    void HandleActivation(TesObject tesObject, Actor interactingActor = null);
  }
}
