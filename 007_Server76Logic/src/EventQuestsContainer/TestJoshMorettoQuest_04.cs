/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class TestJoshMorettoQuest_04 : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.TestJoshMorettoQuest_04; protected override uint GenericQuestFormId => 5910530u; }
