/*
 * Binds quest form 0x00341B06 to EN05IntroQuestBase; all intro behaviour stays inherited.
 */
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN05_Intro_Standard : EN05IntroQuestBase
    {
        protected override uint FormId => 0x00341B06;
    }
}
