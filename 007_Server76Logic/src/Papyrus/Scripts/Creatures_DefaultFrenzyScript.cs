/*
 * Adds no behavior of its own: every member comes from DefaultFrenzyScript, and the constructor
 * only forwards the record data and the world-state service.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus.Scripts;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Creatures_DefaultFrenzyScript : DefaultFrenzyScript
    {
        public Creatures_DefaultFrenzyScript(VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
