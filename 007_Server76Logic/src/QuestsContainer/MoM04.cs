/*
 * Walks the MoM04 quest through stages found by their text. Two actions at the headmistress
 * terminal each advance one stage. In the clue stage, actions at three named terminals each add a
 * clue. Once all three are found, objectives 40 and 41 complete and the quest moves to Search the
 * Bodies, where the password, the final battle holotape and the Eye of Ra are placed on two
 * bodies. Holding both final items leads to Become a Mistress, and a Cryptos action there reaches
 * Authorized Promotion, which completes the quest at once.
 */
using System;
using System.Collections.Generic;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MoM04 : MoMQuestBase
    {
        /// <summary>
        /// Holds one case-insensitive key per clue terminal. It is cleared when Look for Clues
        /// begins, and a count of 3 means all three have been found.
        /// </summary>
        private readonly HashSet<string> clues = new(StringComparer.OrdinalIgnoreCase);

        protected override ushort InitialPlayableStage
            => Story.StageMentioning("Gain access to the Headmistress");

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoM04;
            base.Init(eventData);
        }

        internal override void OnStoryStage(ushort stage)
        {
            base.OnStoryStage(stage);
            if (!Story.Active || Story.CurrentStage != stage)
                return;

            if (stage == InitialPlayableStage)
            {
                GiveAliasItem("MoM04MistressHolotape");
                Fill("RiversideHeadmistressTerminal");
            }
            else if (stage == Story.StageMentioning("Look for Clues"))
            {
                clues.Clear();
                Fill("RiversideHeadmistressTerminal", "RiversideStudyTerminal", "RiversideOliviasTerminal");
            }
            else if (stage == Story.StageMentioning("Search the Bodies"))
            {
                Fill("ShannonRivers", "OliviaRivers", "MoMBattleSiteMapMarkerRef");
                PutAliasItemInContainer("ShannonRiversPassword", "ShannonRivers");
                PutAliasItemInContainer("FinalBattleHolotape", "ShannonRivers");
                PutAliasItemInContainer("MoMEyeOfRa", "OliviaRivers");
            }
            else if (stage == Story.StageMentioning("Become a Mistress"))
                Fill("Cryptos");
            else if (stage == Story.StageMentioning("Authorized Promotion"))
                CompleteAndSet(60, Story.StageMentioning("Complete"));
        }

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            if (kind == "bounds" && AliasIs(aliasId, "MoMBattleSiteTrigger"))
                return CompleteAndSet(41, Story.StageMentioning("Search the Bodies"));
            // A pickup or read of either final item checks both items. The event stays handled
            // while one of them is still missing.
            if ((kind == "pickedup" || kind == "read") && AliasIs(aliasId, "FinalBattleHolotape", "MoMEyeOfRa"))
                return CheckFinalItems();
            if (kind == "pickedup" && AliasIs(aliasId, "ShannonRiversPassword"))
                return true;

            return false;
        }

        internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
        {
            if (!IsAction(selection))
                return false;

            var stage = Story.CurrentStage;
            // Only one branch runs per selection. The first action here advances to Find out what
            // happened, and the next action at the same terminal advances to Look for Clues.
            if (stage == Story.StageMentioning("Gain access to the Headmistress") && IsTerminal(selection, "HeadmistressOffice"))
                return CompleteAndSet(20, Story.StageMentioning("Find out what happened"));
            if (stage == Story.StageMentioning("Find out what happened") && IsTerminal(selection, "HeadmistressOffice"))
                return CompleteAndSet(30, Story.StageMentioning("Look for Clues"));
            // In this range the headmistress terminal also counts as a clue. Any action selection
            // returns true, even at an unrelated terminal.
            if (stage >= Story.StageMentioning("Look for Clues") &&
                stage < Story.StageMentioning("Search the Bodies"))
            {
                if (IsTerminal(selection, "HeadmistressOffice"))
                    AddClue("Headmistress", "Headmistress' Terminal");
                if (IsTerminal(selection, "OliviasTerminal"))
                    AddClue("Olivia", "Olivia's Terminal");
                if (IsTerminal(selection, "StudyTerminal"))
                    AddClue("Study", "Study Terminal");
                // The terminals can be used in any order. For example, Olivia, then Headmistress,
                // then Olivia again, then Study reaches 3 only on the Study action, because
                // AddClue ignores repeats.
                if (clues.Count == 3)
                {
                    Story.CompleteObjectives([40, 41]);
                    Story.SetStage(Story.StageMentioning("Search the Bodies"));
                }
                return true;
            }
            if (stage == Story.StageMentioning("Become a Mistress") && IsCryptos(selection))
            {
                Story.SetStage(Story.StageMentioning("Authorized Promotion"));
                return true;
            }

            return false;
        }

        /// <summary>
        /// The marker stage is recorded only the first time a key is added.
        /// </summary>
        private void AddClue(string key, string stageText)
        {
            if (clues.Add(key))
                MarkStage(stageText);
        }

        /// <summary>
        /// Each held item records its marker stage. If either item is missing, the method returns
        /// true without advancing. When both are held, the result is that of CompleteAndSet.
        /// </summary>
        private bool CheckFinalItems()
        {
            if (HasAliasItem("FinalBattleHolotape"))
                MarkStage("Final Battle Holotape");
            if (HasAliasItem("MoMEyeOfRa"))
                MarkStage("Eye of Ra");

            return !HasAliasItem("FinalBattleHolotape") || !HasAliasItem("MoMEyeOfRa") ||
                CompleteAndSet(50, Story.StageMentioning("Become a Mistress"));
        }
    }
}
