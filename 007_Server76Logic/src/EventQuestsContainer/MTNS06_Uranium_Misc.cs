/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class MTNS06_Uranium_Misc : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.MTNS06_Uranium_Misc; protected override uint GenericQuestFormId => 222417u; }
