/*
 * Forwards activations of its object to MSiloStartup.UseResidential together with the acting
 * actor, and skips the call whenever MSiloStartup.For returns null for this world.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MSiloIDCardActivatorScript : ScriptBase
    {
        public MSiloIDCardActivatorScript(VMAD data,
            WorldStateService world) : base(data, world)
        {
        }

        public override void Init()
        {
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Without an actor, an activation through this overload has no effect.
        /// </summary>
        public override void Run(TesObject target)
        {
        }

        public override void Run(AccountSession session,
            TesObject target)
        {
            // A null session passes a null actor on instead of throwing.
            MSiloStartup.For(worldStateService)?.UseResidential(session?.ActiveActor, target);
        }

        public override void Run(Actor player,
            TesObject target)
        {
            MSiloStartup.For(worldStateService)?.UseResidential(player, target);
        }
    }
}
