/*
 * Scene flag enums: SceneFlags names bit 0 twice, and the two actor flag enums have no members.
 */
namespace Server76.Logic.ESM.Signatures
{
    [Flags]
    public enum SceneFlags : uint
    {
        BeginOnQuestStart = 0x1,
        /// <summary>
        /// Both names share 0x1, so a test for either one checks the same bit.
        /// </summary>
        Begin_On_Quest_Start = BeginOnQuestStart,
    }

    [Flags]
    public enum SceneActorFlags : uint
    {
    }

    [Flags]
    public enum SceneActorBehaviourFlags : uint
    {
    }
}
