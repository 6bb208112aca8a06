/*
 * Binds quest form 0x002B7990 to ENSceneControllerQuestBase, overriding nothing but the form ID.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class ENB_Surveillance_Quest_12_Blackwell : ENSceneControllerQuestBase
    {
        protected override uint FormId => 0x002B7990;
    }
}
