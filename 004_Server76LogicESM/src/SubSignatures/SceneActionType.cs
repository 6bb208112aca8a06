/*
 * ANAM scene action types 0 to 6, followed by aliases, plus an empty flags enum for actions.
 */
namespace Server76.Logic.ESM.SubSignatures
{
    /// <summary>ANAM type of a scene action. The later names are other spellings callers use.</summary>
    public enum SceneActionType : ushort
    {
        Dialogue = 0,
        Package = 1,
        Timer = 2,
        PlayerDialogue = 3,
        StartScene = 4,
        NpcResponseDialogue = 5,
        Radio = 6,

        /// <summary>
        /// Each alias repeats an earlier value. A switch can't have cases for both names of one
        /// value, and ToString may return either name.
        /// </summary>
        Dialog = Dialogue,
        PlayerResponseDialog = PlayerDialogue, Dialogue_Player_PauseTillPlayerSeenActor = PlayerDialogue,
        Scene_Dialogue_StartScene_Radio = StartScene,
        NpcResponseDialog = NpcResponseDialogue, Dialogue_NPCResponse = NpcResponseDialogue,
        RadioActions = Radio, DialogueRadio = Radio, Dialogue_Radio = Radio,
    }

    [Flags]
    public enum SceneActionFlags : uint
    {
    }
}
