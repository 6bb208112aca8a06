/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class E02A_Meat_BBQ_Personal : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.E02A_Meat_BBQ_Personal; protected override uint GenericQuestFormId => 5551099u; }
