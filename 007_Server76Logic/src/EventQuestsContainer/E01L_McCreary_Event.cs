/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class E01L_McCreary_Event : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.E01L_McCreary_Event; protected override uint GenericQuestFormId => 4384111u; }
