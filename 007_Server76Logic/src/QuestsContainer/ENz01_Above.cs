/*
 * Binds quest form 0x00003AF2 to ENCommendationEventBase, so a successful finish can raise its
 * completion tally.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class ENz01_Above : ENCommendationEventBase
    {
        protected override uint FormId => 0x00003AF2;
    }
}
