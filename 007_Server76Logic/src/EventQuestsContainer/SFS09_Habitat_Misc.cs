/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class SFS09_Habitat_Misc : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.SFS09_Habitat_Misc; protected override uint GenericQuestFormId => 4290132u; }
