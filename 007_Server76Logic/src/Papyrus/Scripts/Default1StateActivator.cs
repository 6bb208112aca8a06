/*
 * Briefly switches an activated object to synced state 1, then back to 0 after five seconds. All
 * three Run overloads call Pulse, which consumes the IsActivated flag, reuses or registers the
 * object in the ObjectManager, and ensures it has a ScriptObjectSnapshotComponent. It then writes
 * a one-element state list through SetState and schedules a timer that writes the idle state. No
 * instance state is kept: the timer closure captures the tracked object.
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
    public class Default1StateActivator : ScriptBase
    {
        private const uint IdleState = 0;
        private const uint ActiveState = 1;
        private const double DefaultPulseSeconds = 5;

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Pulse(tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Pulse(tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Pulse(tesObject);
        }

        private void Pulse(TesObject target)
        {
            // Only a pending activation is handled. Clearing the flag next makes a repeat call for
            // the same activation a no-op.
            if (target == null || !target.IsActivated)
            {
                return;
            }
            target.IsActivated = false;
            // Prefers the existing tracked instance. Otherwise it registers the object with two
            // default vectors, 0, its form type and 1f as the last argument.
            TesObject tracked = worldStateService.ObjectManager[target.EntityId]
                ?? worldStateService.ObjectManager.TrackObject(target.EntityId, target.ResourceId, target.ReferenceFormID, false, default, default, 0, target.FormType, 1f);
            if (tracked == null)
            {
                return;
            }
            // Enables the component first so the state writes below have something to update.
            if (tracked.GetComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>() == null)
            {
                tracked.EnableComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>();
            }
            // The state change is written before the timer exists, so clients can see state 1 for
            // the full five seconds.
            SetState(tracked, ActiveState);
            // Timers are neither cancelled nor coordinated. Activating at t=0 and t=3 gives an
            // idle reset at t=5 from the first timer and another at t=8.
            worldStateService.TimerService.CreateTimer(DefaultPulseSeconds, _ =>
            {
                SetState(tracked, IdleState);
            });
        }

        private static void SetState(TesObject target, uint state)
        {
            // A new list per call, so the active write and the idle write never share a list. The
            // count mirrors its length, always 1 here.
            List<uint> states = new List<uint> { state };
            target.UpdateComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = (ushort)states.Count;
            });
        }

        public override void Dispose()
        {
        }

        public Default1StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
