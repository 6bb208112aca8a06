/*
 * Registers a public event quest with no custom logic, supplying only its quest enum entry and
 * form ID to GenericPublicEventQuest.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer;
public class SFS01_Brew_CUT_FlaggedToNotExportInScript : GenericPublicEventQuest { protected override Quests GenericQuestIndex => Quests.SFS01_Brew_CUT_FlaggedToNotExportInScript; protected override uint GenericQuestFormId => 2450650u; }
