using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Free States quest FS03_MQ_Fruition. Abbie's recordings play at stages 50, 350, 450, 650 and 850.
    /// Once a recording has been watched, the quest moves on to that recording's next stage.
    /// A recording that the player has reached but not finished is played again when the story
    /// starts and on every stage change.
    /// </summary>
    public sealed class FS03_MQ_Fruition : FreeStatesQuestBase
    {
        // The quest's holotape.
        internal const uint MasterHolotape = 0x0019_C26F;

        public override void Init(StoryManagerEventData data)
        {
            QuestIndex = FormIndexLists.Quests.FS03_MQ_Fruition;
            base.Init(data);
        }

        internal override void OnStoryStarted()
        {
            // A player who is already in the bunker part of the quest but has no holotape gets a copy.
            if ((Story.HasStage(110) || (Story.CurrentStage >= 275 && Story.CurrentStage < 900))
                && !Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, MasterHolotape))
            {
                // The copy is given only when the player holds none, so restarting the story never
                // adds a second holotape.
                Story.World.Inventories.AddItem(
                    Story.OwningPlayer,
                    MasterHolotape,
                    1,
                    -2,
                    true,
                    Data.Snapshots.Structs.ItemTransferReason.TRANSFER_REASON_SYNTHESIS,
                    false,
                    false,
                    null,
                    false,
                    true,
                    false,
                    false,
                    false,
                    false);
            }

            RestoreRecordings();
        }

        internal override void OnStoryStage(ushort stage)
        {
            // This runs on every stage change, not only for the new stage, so any reached but
            // unwatched recording plays again.
            RestoreRecordings();
        }

        /// <summary>
        /// The recording that plays at <paramref name="stage"/>, as (base name, stage it advances to
        /// once watched). Any other stage gives <c>(null, 0)</c>.
        /// </summary>
        internal static (string Recording, ushort NextStage) Recording(ushort stage) => stage switch
        {
            50 => ("AbbieIntroScene", 100),
            350 => ("AbbieArmoryScene", 375),
            450 => ("AbbieRaleighTerminalScene", 475),
            650 => ("AbbieSamTerminalScene", 660),
            850 => ("AbbieFinishScene", 900),
            _ => (null, 0),
        };

        /// <summary>
        /// Plays every recording whose stage the player has reached but whose next stage
        /// has not been set yet.
        /// </summary>
        private void RestoreRecordings()
        {
            // All five recording stages are checked on every call, so more than one recording can
            // play at once. This list has to match the cases in Recording, or Recording would
            // return a null name here.
            foreach (var stage in new ushort[] { 50, 350, 450, 650, 850 })
            {
                var (recording, nextStage) = Recording(stage);

                if (!Story.HasStage(stage)) continue;        // not reached yet
                // The next stage being set is what marks a recording as watched. Without this
                // check, a watched recording would play again on every stage change.
                if (Story.HasStage(nextStage)) continue;     // already watched

                // The intro and finish recordings play on the bunker activator alias. The other
                // three play on the player alias.
                var playerAlias =
                    stage is 50 or 850 ? "AbbieBunkerTalkingActivator" : "FS03Player";
                PlayRecording(recording, playerAlias, nextStage);
            }
        }
    }
}
