/*
 * Runs the MoMVeil quest. Its starting stage fills the production alias, and an action at the
 * fabricator terminal pushes the quest forward to the Use the Fabricator stage. Crafting any
 * equippable item whose editor ID contains Veil completes the quest. That item set is read from
 * the master quest's equippable item list, found through the MoMVeilManager entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MoMVeil : MoMQuestBase
    {
        protected override ushort InitialPlayableStage => Story.StageMentioning("Silent Startup");

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoMVeil;
            base.Init(eventData);
        }

        internal override void OnStoryStage(ushort stage)
        {
            base.OnStoryStage(stage);
            if (Story.Active && Story.CurrentStage == stage && stage == InitialPlayableStage)
                Fill("QT_MoMProduction");
        }

        internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
        {
            if (!IsTerminal(selection, "FabricatiorTerminal") || !IsAction(selection))
                return false;

            var usedTerminal = Story.StageMentioning("Use the Fabricator");
            // A zero result means no stage text matched. The stage is only ever moved forward,
            // never back.
            if (usedTerminal != 0 && Story.CurrentStage < usedTerminal)
                Story.SetStage(usedTerminal, true);
            // Any fabricator action counts as handled, even when no stage change was made.
            return true;
        }

        internal override bool HandleStoryItemCrafted(World.Classes.Actor actor, uint itemFormId)
            => VeilForms().Contains(itemFormId) && CompleteAndSet(10, Story.StageMentioning("Complete"));

        /// <summary>
        /// Rebuilt on every crafting event. The master quest is read from the ESM first, with the
        /// data service as a fallback. Zero forms are dropped, and forms whose editor ID lacks
        /// Veil, compared case-insensitively, are dropped too. When the ESM is absent, the == true
        /// test fails for every form, so the set is empty.
        /// </summary>
        private IReadOnlyCollection<uint> VeilForms()
        {
            var masterQuest = MoMQuestBase.RowForm(MasterEntry("MoMVeilManager"), "MoMQuest");
            var master = masterQuest == 0 ? null :
                Story.World.ESM?.GetRawTyped<QUST>(masterQuest, "QUST") ?? Story.World.DataService.Get<QUST>(masterQuest);
            return MoMQuestBase.StructRows(master, "MoMEquippableItemList")
                .Select(row => RowForm(row, "MoMEquippableBaseObject"))
                .Where(form => form != 0u && Story.World.ESM?.GetRawNode(form)?.EditorId?.Contains("Veil", StringComparison.OrdinalIgnoreCase) == true)
                .ToHashSet();
        }
    }
}
