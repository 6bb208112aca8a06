/*
 * Binds quest form 0x00018A6E to ENQuestPlanBase, keeping every inherited hook unchanged.
 */
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN_EventMaster : ENQuestPlanBase
    {
        protected override uint FormId => 0x00018A6E;
    }
}
