/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class DebugEventScoreQuest : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.DebugEventScoreQuest; protected override uint GenericQuestFormId => 5548393u; }
