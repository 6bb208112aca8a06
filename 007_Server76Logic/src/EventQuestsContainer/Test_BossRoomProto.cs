/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class Test_BossRoomProto : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.Test_BossRoomProto; protected override uint GenericQuestFormId => 5928154u; }
