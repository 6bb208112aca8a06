/*
 * Binds quest form 0x00518921 to ENSceneControllerQuestBase, overriding nothing but the form ID.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN07_Intro_CodeHunt : ENSceneControllerQuestBase
    {
        protected override uint FormId => 0x00518921;
    }
}
