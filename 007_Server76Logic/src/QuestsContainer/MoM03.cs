/*
 * Walks the MoM03 quest by looking up its stages from their text through StageMentioning. Entering
 * a stage hands out holotapes, prepares the Pleasant Valley aliases and items, or resets the Brody
 * terminal counter. Alias events of kind read, bounds and pickedup, along with terminal action
 * selections, then complete objectives and advance stages. The Brody terminal needs two actions:
 * the first marks the drive as mounted, and the second completes objectives 80 and 81 and sets the
 * Complete stage. The brodyTerminalActions counter is the only state kept between calls.
 */
using System;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MoM03 : MoMQuestBase
    {
        private int brodyTerminalActions;

        /// <summary>
        /// The starting stage is found by its stage text rather than by a fixed number.
        /// </summary>
        protected override ushort InitialPlayableStage => Story.StageMentioning("Listen to the Seeker");

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoM03;
            base.Init(eventData);
        }

        internal override void OnStoryStage(ushort stage)
        {
            base.OnStoryStage(stage);
            // Acts only when the reported stage is the current one of an active story, so a stage
            // reported after the quest has moved on hands out nothing.
            if (!Story.Active || Story.CurrentStage != stage)
                return;

            if (stage == InitialPlayableStage)
                GiveAliasItem("MoM03SeekerHolotape");
            else if (stage == Story.StageMentioning("Listen to the Pleasant Valley Mission Brief"))
                GiveAliasItem("MoM03MissionHolotape");
            else if (stage == Story.StageMentioning("Infiltrate Pleasant Valley"))
                PreparePleasantValley();
            else if (stage == Story.StageMentioning("Search Brody's Room"))
            {
                // These aliases are filled again here. The counter reset makes the next Brody
                // terminal action count as the first.
                Fill("BrodysTerminal", "BrodysRoomInteriorTrigger", "BrodysRoomDoor");
                brodyTerminalActions = 0;
            }
        }

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            if (kind == "read" && AliasIs(aliasId, "MoM03SeekerHolotape"))
                return CompleteAndSet(20, Story.StageMentioning("Accept a Mistress-Rank Mission"));
            if (kind == "read" && AliasIs(aliasId, "MoM03MissionHolotape"))
                return CompleteAndSet(40, Story.StageMentioning("Infiltrate Pleasant Valley"));
            if (kind == "bounds" && AliasIs(aliasId, "BrodysRoomDoorTrigger"))
                return CompleteAndSet(50, Story.StageMentioning("Find out What the Raiders Knew"));
            // This catches any alias named ClueNote followed by anything, which covers the five
            // notes spawned by PreparePleasantValley.
            if (kind == "read" && AliasName(aliasId).StartsWith("ClueNote", StringComparison.OrdinalIgnoreCase))
                return CompleteAndSet(55, Story.StageMentioning("Find Brody's Room"));
            // Picking up the key both records a marker stage and advances the quest to the room
            // search.
            if (kind == "pickedup" && AliasIs(aliasId, "BrodysKeyBackpack"))
            {
                MarkStage("Picked up Brody's Room Key");
                return CompleteAndSet(72, Story.StageMentioning("Search Brody's Room"));
            }
            // This and the password pickup only record a marker stage. They return true without
            // moving the quest on.
            if (kind == "read" && AliasIs(aliasId, "RaiderSysadminNoteDuffleBag"))
            {
                MarkStage("Sysadmin's Office");
                return true;
            }
            if (kind == "pickedup" && AliasIs(aliasId, "BrodysPassword"))
            {
                MarkStage("Got Brody's Password");
                return true;
            }

            return false;
        }

        internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
        {
            // Selections that are not actions are left for other handlers.
            if (!IsAction(selection))
                return false;

            var stage = Story.CurrentStage;
            if (stage == Story.StageMentioning("Accept a Mistress-Rank Mission") && IsCryptos(selection))
                return CompleteAndSet(30, Story.StageMentioning("Listen to the Pleasant Valley Mission Brief"));
            // Either of the two terminals counts while the quest is between Find Brody's Room and
            // Search Brody's Room, with the upper bound excluded.
            if (stage >= Story.StageMentioning("Find Brody's Room") &&
                stage < Story.StageMentioning("Search Brody's Room") &&
                IsTerminal(selection, "PleasantValleyNetadmin", "RaiderFoyer"))
            {
                MarkStage("Learned the location of Brody's Room Key");
                return true;
            }
            if (stage == Story.StageMentioning("Search Brody's Room") && IsTerminal(selection, "BrodysTerminal"))
            {
                // The first action marks the drive as mounted. The second, and any later one while
                // still in this stage, marks the readme as viewed and finishes the quest.
                brodyTerminalActions++;
                if (brodyTerminalActions == 1)
                {
                    MarkStage("Mounted Holotape Drive");
                    return true;
                }

                MarkStage("Viewed Readme File");
                Story.CompleteObjectives([80, 81]);
                Story.SetStage(Story.StageMentioning("Complete"));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills every Pleasant Valley alias before placing items, so the containers exist when the
        /// items are put into them. Each clue note is then spawned at the marker with the same
        /// index, and a pair missing either alias is skipped.
        /// </summary>
        private void PreparePleasantValley()
        {
            Fill(
                "PleasantValleyCenterMarker", "PleasantValleyMapMarker", "BrodysRoomDoorTrigger",
                "BrodysBackpack", "RaiderSysadminTerminal", "RaiderFoyerTerminal", "BrodysTerminal",
                "BrodysRoomInteriorTrigger", "BrodysRoomDoor", "BrodysDuffleBag");
            PutAliasItemInContainer("BrodysKeyBackpack", "BrodysBackpack");
            PutAliasItemInContainer("RaiderSysadminNoteDuffleBag", "BrodysDuffleBag");
            PutAliasItemInContainer("BrodysPassword", "BrodysDuffleBag");
            var clueNotes = new[] { "ClueNote01", "ClueNote02", "ClueNote03", "ClueNote04", "ClueNote05" };
            var clueMarkers = new[] { "ClueMarker01", "ClueMarker02", "ClueMarker03", "ClueMarker04", "ClueMarker05" };
            for (var i = 0; i < clueNotes.Length; i++)
            {
                var noteAlias = Story.AliasNamed(clueNotes[i]);
                var markerAlias = Story.AliasNamed(clueMarkers[i]);
                if (noteAlias != uint.MaxValue && markerAlias != uint.MaxValue)
                    Story.SpawnAliasWorldItemAt(noteAlias, markerAlias);
            }
        }
    }
}
