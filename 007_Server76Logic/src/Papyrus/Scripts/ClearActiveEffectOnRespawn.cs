/*
 * Script type with no behavior of its own: it overrides only Dispose, with an empty body, and
 * passes its VMAD data and world state to ScriptBase, so every other entry point is ScriptBase's.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class ClearActiveEffectOnRespawn : ScriptBase
    {
        #region Disposal
        public override void Dispose()
        {

        }
        #endregion

        public ClearActiveEffectOnRespawn(Server76.Logic.ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
