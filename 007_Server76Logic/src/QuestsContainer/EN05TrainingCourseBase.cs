/*
 * Marks an actor as taking a training course by adding a keyword string to its keyword collection
 * while the quest is alive. The keyword is added when the quest starts and removed on Dispose.
 * Stage 105, or stage 100 when the quest has no stage 105, moves the quest on to stage 110.
 */
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// EN05 training courses tag the owning actor with the course's active keyword
    /// while the quest runs and advance to stage 110 once the course is finished.
    /// </summary>
    public abstract class EN05TrainingCourseBase : ENQuestPlanBase
    {
        /// <summary>
        /// Any quest id not listed maps to 0, which ApplyCourseKeyword treats as having no course
        /// keyword.
        /// </summary>
        internal static uint ActiveCourseKeyword(uint quest) => quest switch
        {
            0x0008C881 => 0x0018212A,
            0x0008D23B => 0x001820D3,
            0x0009C824 => 0x0018211C,
            0x00052A62 => 0x0015E034,
            _ => 0,
        };

        /// <summary>
        /// The keyword is added before the base start fills the plan aliases.
        /// </summary>
        internal override void OnStoryStarted()
        {
            SetCourseActive(true);
            base.OnStoryStarted();
        }

        void SetCourseActive(bool active) =>
            ApplyCourseKeyword(Story?.OwnerActor, FormId, active);

        internal static void ApplyCourseKeyword(
            Actor actor,
            uint quest,
            bool active)
        {
            var keyword = ActiveCourseKeyword(quest);
            if (keyword == 0 || actor == null) return;
            // Keywords are stored as "0x" followed by eight uppercase hex digits, so 0x1ABC
            // becomes "0x00001ABC"; removal must build the same string.
            var keywordId = $"0x{keyword:X8}";
            if (active)
                actor.KeywordCollection.Add(keywordId);
            else
                actor.KeywordCollection.Remove(keywordId);
        }

        internal override void OnStoryStage(ushort stage)
        {
            // This lets quests that define no stage 105 finish from stage 100; all other stages
            // are ignored.
            if (stage == 105 || (stage == 100 && !Story.DefinesStage(105)))
                Story.SetStage(110, true);
        }

        public override void Dispose()
        {
            // Story? in SetCourseActive lets Dispose run even when no story is attached.
            SetCourseActive(false);
            base.Dispose();
        }
    }
}
