/*
 * Binds quest form 0x0000D02C to ENCommendationEventBase, so a successful finish can raise its
 * completion tally.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class ENz04_Bots : ENCommendationEventBase
    {
        protected override uint FormId => 0x0000D02C;
    }
}
