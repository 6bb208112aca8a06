/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class CUT_GQ_Invasion : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.CUT_GQ_Invasion; protected override uint GenericQuestFormId => 3994697u; }
