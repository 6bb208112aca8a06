/*
 * Toggles a two-state object by replacing the synced state list of its
 * ScriptObjectSnapshotComponent with a single value: 4 when opening from state 1, and 1 otherwise.
 * Every Run overload calls Toggle, which clears the activation flag, tracks the object, enables
 * the component if needed and stores the new list. No client message is queued here.
 */
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Default2statesyncactivator : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            Toggle(tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Toggle(tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Toggle(tesObject);
        }

        private void Toggle(TesObject tesObject)
        {
            if (tesObject == null || !tesObject.IsActivated)
            {
                return;
            }
            // The trigger is cleared before tracking, so a failed lookup still uses up the
            // activation.
            tesObject.IsActivated = false;
            TesObject target = worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default, default, 0, tesObject.FormType);
            if (target == null)
            {
                return;
            }
            if (!target.HasComponent<ScriptObjectSnapshotComponent>())
            {
                target.EnableComponent<ScriptObjectSnapshotComponent>();
            }
            // When there is no component or list, the authored isOpen value decides, with false
            // passed as the fallback.
            bool authoredClosed = !GetBooleanProperty("isOpen", false);
            bool currentlyClosed = target.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates?.Contains(1u) ?? authoredClosed;
            bool opening = currentlyClosed;
            // Example: [1] becomes [4]; [4], [] or [0] become [1]; with no list, isOpen true gives
            // [1] and false gives [4].
            List<uint> states = new List<uint> { opening ? 4u : 1u };
            // A new list replaces the old one, and the count field is kept equal to its length.
            target.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = (ushort)states.Count;
            });
        }

        public override void Dispose()
        {
        }

        public Default2statesyncactivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
