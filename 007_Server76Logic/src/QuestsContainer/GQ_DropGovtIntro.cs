using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// GQ_DropGovtIntro - the radio intro to the air-drop event. When stage 300 is reached, the
    /// quest's owner actor is handed to the active <see cref="GQ_DropGovtMaster"/> quest, which
    /// starts the drop.
    /// </summary>
    public sealed class GQ_DropGovtIntro : StoryTellerQuestBase
    {
        private const uint MasterQuestForm = 0x0000FFE7; // GQ_DropGovtMaster

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.GQ_DropGovtIntro;
            base.Init(eventData);
        }

        // Fill the quest's aliases from the plan.
        internal override void OnStoryStarted()
        {
            Fill("Player");
            Fill("RadioStation");
            Fill("MapMarker");
        }

        internal override void OnStoryStage(ushort stage)
        {
            if (stage != 300) return;

            // Without an owner actor there is no position to pick a drop point from, so stage 300
            // does nothing.
            if (Story.OwnerActor == null) return;
            // The drop starts only if GQ_DropGovtMaster is among the active private quests;
            // otherwise stage 300 has no effect.
            if (Story.World.QuestManager.ActivePrivateQuests.TryGetValue(MasterQuestForm, out var master)
                && master is GQ_DropGovtMaster airDrop)
                airDrop.TriggerAirDrop(Story.OwnerActor);
        }

        private void Fill(string name)
        {
            uint alias = Story.AliasNamed(name);
            // An alias name that is not found comes back as uint.MaxValue and is skipped.
            if (alias != uint.MaxValue)
                Story.TryFillAliasFromPlan(alias);
        }
    }
}
