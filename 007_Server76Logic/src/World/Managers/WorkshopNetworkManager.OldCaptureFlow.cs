/*
 * Runs a player's request to claim a workshop, from the first checks to a repeating timer that
 * either completes or abandons the claim. The request is refused with a reason if the target is
 * missing, the session has no active actor, a claim timer is already running, hostiles are near,
 * or the actor already owns the workshop. If it is accepted, the workshop is marked as being
 * captured by this actor, and any other workshop the actor was capturing is released. The snapshot
 * is then reset, the change is broadcast, and a timer is registered. Each tick of that timer
 * advances capture progress, aborts the claim, or finishes it through HandleProcessWorkshopMode.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        public void HandleCaptureWorkshop(AccountSession session, WorkshopNetworkCaptureWorkshopMessage msg)
        {
            // An ID of 0 is refused the same way as an ID the object manager does not hold, so
            // later Get calls only see a known workshop.
            if (msg.WorkshopID == 0 || !world.ObjectManager.Contains(msg.WorkshopID))
            {
                FailClaimAttempt(session, msg.WorkshopID, WorkshopState.Contested, "WorkshopNetworkCaptureWorkshopMessage: no target workshopId");
                return;
            }

            if (session.ActiveActor == null)
            {
                FailClaimAttempt(session, msg.WorkshopID, WorkshopState.Contested, "WorkshopNetworkCaptureWorkshopMessage: no active actor");
                return;
            }

            // Only one claim timer may run per workshop, so a second claimant is refused here
            // instead of registering a competing timer.
            if (HasClaimInProgress(msg.WorkshopID))
            {
                FailClaimAttempt(session, msg.WorkshopID, WorkshopState.Contested, "WorkshopNetworkCaptureWorkshopMessage: claim timer already running");
                return;
            }

            var workshop = world.ObjectManager.Get<Workshop>(msg.WorkshopID);

            if (HostilesNearWorkshop(msg.WorkshopID, session.ActiveActor))
            {
                FailClaimAttempt(session, msg.WorkshopID, WorkshopState.Uncontested, $"WorkshopNetworkManager.HandleCaptureWorkshop(): workshopId={Server76.Common.TypeHelpers.ToHex(msg.WorkshopID)} contested by hostiles (null owner path)");
                return;
            }

            // The snapshot component comes back through the out parameter, and its Budget, Level
            // and Health are read further down.
            var ownerObject = TryGetWorkshopOwner(workshop, out var workshopComponent);
            if (ownerObject != null)
            {
                if (workshopComponent != null && workshopComponent.Owner == session.ActiveActor.EntityId)
                {
                    // This refusal passes 0xFF as the state instead of a WorkshopState member.
                    FailClaimAttempt(session, msg.WorkshopID, 0xFF, "WorkshopNetworkCaptureWorkshopMessage: workshop already owned");
                    return;
                }

                if (GetHostilesInSettlement(ownerObject, msg.WorkshopID))
                {
                    FailClaimAttempt(session, msg.WorkshopID, WorkshopState.Contested, "WorkshopNetworkCaptureWorkshopMessage: hostiles in owned settlement");
                    return;
                }
            }

            // Once this flag is set, later claims handled by this manager instance skip the start
            // log line.
            if (!_claimStartLogged)
            {
                console.Write($"CLAIM_TIMER_START wsId=0x{msg.WorkshopID:X8} owner=0x{session.ActiveActor.EntityId:X8}");
                _claimStartLogged = true;
            }

            // Set workshop active actor
            var entityId = session.ActiveActor.EntityId;
            world.ObjectManager.Update<Workshop>(msg.WorkshopID, workshop =>
            {
                workshop.workshopState = WorkshopState.CapturingWorkshop;
                workshop.activeActorGuid = session.ActiveActor.EntityId;
            });

            // Release other workshops
            foreach (var otherWorkshop in world.WorkshopManager.GetAll())
            {
                // An actor may hold only one capture at a time, so any other workshop this actor
                // was capturing goes back to Uncontested with no active actor.
                if (otherWorkshop.activeActorGuid == entityId && otherWorkshop.workshopState == WorkshopState.CapturingWorkshop && otherWorkshop.EntityId != msg.WorkshopID)
                {
                    world.ObjectManager.Update<Workshop>(otherWorkshop.EntityId,workshop =>
                    {
                        workshop.workshopState = WorkshopState.Uncontested;
                        workshop.activeActorGuid = 0;
                    });
                }
            }

            // Update workshop
            world.ObjectManager.Update<Workshop>(msg.WorkshopID, workshop =>
            {
                workshop.workshopState = WorkshopState.CapturingWorkshop;
                workshop.activeActorGuid = session.ActiveActor.EntityId;
            });

            // These values are taken from the component read before capture began, and every later
            // snapshot write reuses them, so budget, level and health stay at their pre-capture
            // values during the claim.
            var budget = workshopComponent.Budget;
            var workshopID = msg.WorkshopID;
            var level = (uint)workshopComponent.Level;
            var health = workshopComponent.Health;

            var workshopState = WorkshopState.CapturingWorkshop;

            // Set workshop to dirty
            workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(ws =>
            {
                ws.WorkshopState = workshopState;
                ws.WorkshopFlagStatus = WorkshopState.Uncontested;
                ws.Budget = budget;
                ws.Level = level;
                ws.Health = health;
                ws.QPContextDefenderIdx = 0xFFFFFFFF;
                ws.QPContextAttackerIdx = 0xFFFFFFFF;
                ws.WallActive = false;
                ws.CampCenterOverride = Vector3.Zero;
            }, false, false, null);

            // Send update
            workshop = world.ObjectManager.Get<Workshop>(workshopID);

            workshopComponent = workshop.GetComponent<WorkshopNetworkSnapshotComponent>();
            // The global queue tells every client that this workshop is now being captured.
            world.QueueService.EnqueueGlobal(MessageTransformer.New<WorkshopNetworkUpdateChangesMessage>(m => {
                m.WorkshopID = workshopID;
                m.WorkshopState = WorkshopState.CapturingWorkshop;
            }));

            // Start timer
            workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(ws =>
            {
                ws.WorkshopState = workshopState;
                ws.WorkshopFlagStatus = WorkshopState.Uncontested;
                // Capture progress starts at 50. Owner, claimant and contestant are cleared so the
                // timer begins from an unowned state.
                ws.StateTransition = 50;
                ws.StateTimeout = 0;
                ws.Budget = budget;
                ws.Level = level;
                ws.Health = health;
                ws.Owner = 0;
                ws.Claimant = 0;
                ws.Contestant = 0;
                ws.QPContextId = 0;
                ws.QPContextDefenderIdx = 0xFFFFFFFF;
                ws.QPContextAttackerIdx = 0xFFFFFFFF;
                ws.WallActive = false;
                ws.CampCenterOverride = Vector3.Zero;
            }, false, false, null);

            // This value is the key the timer is registered under.
            var state = (WorkshopState)workshopComponent.WorkshopState;

            // Finishing a claim reuses the normal workshop-mode path by building a mode message
            // with the Claimed state, rather than writing the claimed state directly.
            void CompleteClaim()
            {
                WorkshopNetworkProcessWorkshopModeMessage msg = new WorkshopNetworkProcessWorkshopModeMessage();
                msg.Field_24 = false;
                msg.ProvisionBudgetCoreChange = false;
                msg.WorkshopID = workshopID;
                msg.WorkshopState = (byte)WorkshopState.Claimed;

                HandleProcessWorkshopMode(session, msg);
            }

            // Each tick reads the snapshot of the captured workshop object, and the timer only
            // stops when one of the branches below deletes it.
            world.TimerService.Register(state, (uint id) =>
            {
                var getWorkshop = workshop.GetComponent<WorkshopNetworkSnapshotComponent>();
                // If the workshop has already reached Claimed by another path, the timer only
                // removes itself.
                if (getWorkshop.WorkshopState == WorkshopState.Claimed)
                {
                    world.TimerService.Delete(id);
                    return;
                }

                // The claim is abandoned if the actor is gone or ShouldAbortCapture reports true.
                // The timer is deleted first, then the workshop is released.
                if (session.ActiveActor == null || ShouldAbortCapture(workshopID, session.ActiveActor.EntityId))
                {
                    world.TimerService.Delete(id);
                    ReleaseWorkshop(workshopID);
                    if (session.ActiveActor != null)
                    {
                        bool hostiles = HostilesNearWorkshop(workshopID, session.ActiveActor);
                        RefreshClaimAvailability(workshopID, hostiles);
                        // The reason label is "actor_null" when ShouldAbortCapture now returns
                        // false. Otherwise it is "hostile_detected" if hostiles were found, or
                        // "uncontested" if none were.
                        console.Write($"CLAIM_FAIL wsId=0x{workshopID:X8} apiRc=1 " +
                            $"reason={(ShouldAbortCapture(workshopID, session.ActiveActor.EntityId) == false ? "actor_null" : hostiles ? "hostile_detected" : "uncontested")}");
                        // The refusal sends Uncontested when hostiles are near and Neutral when
                        // none are.
                        SendClaimRefusal(session, workshopID,
                            hostiles ? WorkshopState.Uncontested
                                     : WorkshopState.Neutral);
                    }
                    return;
                }

                // Already claimed by this actor
                if (getWorkshop.Claimant == session.ActiveActor.EntityId)
                {
                    // This tick makes no change when the snapshot already names this actor as
                    // claimant, and the timer stays registered.
                    return;
                }

                // Advance capture progress
                if (getWorkshop.StateTransition < 200)
                {
                    workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(comp =>
                    {
                        // Progress rises by 5 per tick from 50. It reaches 200 after 30 ticks, and
                        // the 31st tick takes the completion branch, so the byte never goes past
                        // 200.
                        comp.StateTransition += (byte)5;

                        comp.WorkshopState = workshopState;
                        // While progress advances, the flag status mirrors the capturing state,
                        // unlike the Uncontested flag written when the timer was set up.
                        comp.WorkshopFlagStatus = workshopState;
                        comp.Contestant = session.ActiveActor.EntityId;
                        comp.WallActive = true;

                        comp.StateTimeout = 0;

                        comp.Budget = budget;
                        comp.Level = level;
                        comp.Health = health;
                        comp.Owner = 0;
                        comp.QPContextId = 0;
                        comp.QPContextDefenderIdx = 0xFFFFFFFF;
                        comp.QPContextAttackerIdx = 0xFFFFFFFF;
                        comp.CampCenterOverride = Vector3.Zero;
                    }, false, false, null);
                }
                else
                {
                    // CompleteClaim runs before the timer is deleted, so the mode handler sees the
                    // workshop while this timer is still registered.
                    CompleteClaim();

                    world.TimerService.Delete(id);
                }
            }, initialInterval: 3000, flags: 8);
        }
    }
}
