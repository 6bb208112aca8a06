/*
 * Handles a player's request to enter workshop mode. When no workshop object is given, it only
 * queues a mode receipt back to the session. Otherwise it rewrites the workshop's snapshot
 * component as claimed by the session's active actor, queues the receipt, records the session as
 * owner and counts the claim as a challenge stat. Both receipts carry the same fixed set of
 * permission flags, workshop state 6 and an empty item list, so any change to the granted
 * permissions must be made in both places. The budget is passed through unchanged to both the
 * component and the receipt.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        public void SetWorkshopMode(uint workshopID, TesObject workshop, AccountSession session, bool requestStart, uint budget, uint level, uint health)
        {
            // With a null workshop the method returns right after queueing the receipt, so there
            // is no component change, no ownership update and no challenge stat.
            if (workshop == null)
            {
                // The receipt is queued through the world's queue service for this session only.
                world.QueueService.Queue(session,
                    MessageTransformer.New<WorkshopNetworkWorkshopModeReceiptMessage>(item =>
                    {
                        item.Budget = budget;
                        item.WorkshopID = workshopID;
                        item.WorkshopItemCount = 0;
                        // Status echoes requestStart here, whereas the claim path below always
                        // sends true whatever that argument is.
                        item.Status = requestStart;
                        item.WorkshopState = 6;
                        item.WorkshopItems = new();

                        item.Permissions = WorkshopPermissions.Scrap
                                         | WorkshopPermissions.Workshop
                                         | WorkshopPermissions.Destroy
                                         | WorkshopPermissions.Build
                                         | WorkshopPermissions.Repair
                                         | WorkshopPermissions.Vendor
                                         | WorkshopPermissions.VisitLowContainer
                                         | WorkshopPermissions.MoveActor
                                         | WorkshopPermissions.VisitSafe
                                         | WorkshopPermissions.VisitMed
                                         | WorkshopPermissions.DisarmWiredEnemy
                                         | WorkshopPermissions.DisarmWiredAlly
                                         | WorkshopPermissions.DisarmNonHostiles
                                         | WorkshopPermissions.DisarmHostiles
                                         | WorkshopPermissions.CreateWiring
                                         | WorkshopPermissions.DestroyWiring
                                         | WorkshopPermissions.Position
                                         | WorkshopPermissions.PositionPlayer
                                         | WorkshopPermissions.UsePowerLinks
                                         | WorkshopPermissions.PickUpItems
                                         | WorkshopPermissions.SelectWorldObjects;
                    }));

                return;
            }

            // The component update is made with isPrivate set to false. Claimant takes the active
            // actor's entity id, while Contestant, Owner, StateTimeout and QPContextId are zeroed
            // and the wall is switched off. This overwrites any earlier contest state held on the
            // object.
            workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>((item) =>
            {
                item.StateTransition = 200;
                item.WorkshopState = WorkshopState.WORKSHOP_SETTLED_BY_PLAYER;
                item.WorkshopFlagStatus = WorkshopState.WORKSHOP_AVAILABLE;
                item.Contestant = 0;
                item.Claimant = session.ActiveActor.EntityId;
                item.WallActive = false;
                item.StateTimeout = 0;
                item.Budget = budget;
                item.Level = level;
                item.Health = health;
                item.Owner = 0;
                item.QPContextId = 0;
                // Both QP context indices are set to uint.MaxValue rather than to zero like the
                // neighbouring cleared fields.
                item.QPContextDefenderIdx = uint.MaxValue;
                item.QPContextAttackerIdx = uint.MaxValue;
                item.CampCenterOverride = Vector3.Zero;
            }, isPrivate: false);

            world.QueueService.Queue(session,
                MessageTransformer.New<WorkshopNetworkWorkshopModeReceiptMessage>(item =>
                {
                    item.Budget = budget;
                    item.WorkshopID = workshopID;
                    item.WorkshopItemCount = 0;
                    // Unlike the null-workshop receipt, Status here is fixed to true, because this
                    // path has just written the claim into the component.
                    item.Status = true;
                    item.WorkshopState = 6;
                    item.WorkshopItems = new();

                    item.Permissions = WorkshopPermissions.Scrap
                                     | WorkshopPermissions.Workshop
                                     | WorkshopPermissions.Destroy
                                     | WorkshopPermissions.Build
                                     | WorkshopPermissions.Repair
                                     | WorkshopPermissions.Vendor
                                     | WorkshopPermissions.VisitLowContainer
                                     | WorkshopPermissions.MoveActor
                                     | WorkshopPermissions.VisitSafe
                                     | WorkshopPermissions.VisitMed
                                     | WorkshopPermissions.DisarmWiredEnemy
                                     | WorkshopPermissions.DisarmWiredAlly
                                     | WorkshopPermissions.DisarmNonHostiles
                                     | WorkshopPermissions.DisarmHostiles
                                     | WorkshopPermissions.CreateWiring
                                     | WorkshopPermissions.DestroyWiring
                                     | WorkshopPermissions.Position
                                     | WorkshopPermissions.PositionPlayer
                                     | WorkshopPermissions.UsePowerLinks
                                     | WorkshopPermissions.PickUpItems
                                     | WorkshopPermissions.SelectWorldObjects;
                }));

            // Ownership is set only after the component update and the queued receipt, using the
            // same workshopID and session.
            SetWorkshopOwner(workshopID, session);

            // The null-conditional call skips stat recording when the world has no challenge
            // manager. Otherwise it adds 1 to the claim count, targeted at the workshop's
            // reference form id.
            world.ChallengeManager?.RecordStat(session.ActiveActor, "Workshops Claimed", 1,
                ChallengeTarget.Form(workshop.ReferenceFormID));
        }
    }
}
