/*
 * Binds quest form 0x004EB0F3 to EN07PosterTutorialQuestBase without adding behaviour.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN07_Death_SilosQuest : EN07PosterTutorialQuestBase
    {
        protected override uint FormId => 0x004EB0F3;
    }
}
