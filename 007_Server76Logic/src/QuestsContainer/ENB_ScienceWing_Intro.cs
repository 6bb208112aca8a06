/*
 * Binds quest form 0x002B7F8C to ENSceneControllerQuestBase, overriding nothing but the form ID.
 */
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class ENB_ScienceWing_Intro : ENSceneControllerQuestBase
    {
        protected override uint FormId => 0x002B7F8C;
    }
}
