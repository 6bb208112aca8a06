/*
 * When an object carrying this script spawns, enables the reference linked under key 0 in its REFR
 * record, either in its instanced cell or in the world.
 */
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EnableLinkedRefOnLoad : ScriptBase
    {
        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (tesObject == null) return;
            // Spawned copies resolve to the form they came from. With no record, no link table or
            // a zero link, nothing happens.
            uint sourceRef = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
            var refr = worldStateService.DataService.Get<REFR>(sourceRef);
            if (refr?.Linkedreferences == null || !refr.Linkedreferences.TryGetValue(0u, out uint linked) || linked == 0) return;
            // Location ids from 0xFC000000 to 0xFC7FFFFF use the instanced-cell call; others use
            // the world call, and both return whether the enable succeeded.
            bool enabled = tesObject.LocationId is >= 0xFC000000u and <= 0xFC7FFFFFu ? worldStateService.CellManager.TrySetInstancedReferenceEnabled(tesObject.LocationId, linked, true) : worldStateService.CellManager.SetWorldReferenceEnabled(linked, true);
            // A log line is written only when the enable call reports success.
            if (enabled) Logging.Write(LogLevel.Info, "EnableLinkedRefOnLoad: {0} enabled linked ref {1}", tesObject.EntityId.ToHex(), linked.ToHex());
        }

        public override void Dispose()
        {
            
        }

        public EnableLinkedRefOnLoad(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
