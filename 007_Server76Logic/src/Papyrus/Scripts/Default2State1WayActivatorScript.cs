/*
 * Moves an object into synced state 1 once and leaves it there. Each Run overload calls Activate,
 * which requires both IsActivated and CanActivate and clears both. It then reuses or registers the
 * object in the ObjectManager, ensures a ScriptObjectSnapshotComponent exists, and replaces the
 * synced states with the single value 1. Nothing ever writes another state, so the object stays in
 * state 1.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Default2State1WayActivatorScript : ScriptBase
    {
        private const uint ActiveState = 1;

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Activate(tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Activate(tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Activate(tesObject);
        }

        private void Activate(TesObject target)
        {
            // Both flags must be set. After the first success CanActivate is false, so every later
            // call returns here unless other code raises it again.
            if (target == null || !target.IsActivated || !target.CanActivate)
            {
                return;
            }
            target.IsActivated = false;
            // Cleared before tracking, so the one chance is used up even if tracking below yields
            // null.
            target.CanActivate = false;
            // Reuses the tracked instance if present. Otherwise it registers the object with
            // default vectors and 1f as the last argument.
            TesObject tracked = worldStateService.ObjectManager[target.EntityId]
                ?? worldStateService.ObjectManager.TrackObject(target.EntityId, target.ResourceId, target.ReferenceFormID, false, default, default, 0, target.FormType, 1f);
            if (tracked == null)
            {
                return;
            }
            // The component must exist before its states can be written.
            if (tracked.GetComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>() == null)
            {
                tracked.EnableComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>();
            }
            // The list replaces any earlier states outright. The count stays equal to its length,
            // 1.
            List<uint> states = new List<uint> { ActiveState };
            tracked.UpdateComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = (ushort)states.Count;
            });
        }

        public override void Dispose()
        {
        }

        public Default2State1WayActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
