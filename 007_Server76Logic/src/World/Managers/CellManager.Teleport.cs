/*
 * Handles actor movement between cells for the cell manager: teleports, same-cell moves, cell-grid
 * and location changes, and region discovery, plus a per-hazard record used to pace and scale area
 * effects. Teleports rewrite the actor's initial location and position, queue a transport message
 * to the session, then load the target cell on a background task. Grid changes inside Appalachia
 * stream the surrounding exterior cells and run region discovery. Interior changes load the cell
 * only for session-bound actors or when a peer is near. Loading, flora pushes and discovery are
 * all skipped for actors that are not session-bound, except where noted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// Manages cells and their loaded objects for the game.
    /// </summary>
    public partial class CellManager
    {
        private static readonly object spawnGlobalLock = new object();

        public static bool ForceEnableAllRefs = false;

        /// <summary>
        /// True when any entry in loadedCells is keyed as interior (Item1), has this CellId and
        /// reports IsLoaded; it is a linear scan of the whole dictionary.
        /// </summary>
        public bool IsInteriorCellLoaded(uint cellId)
        {
            return loadedCells.Any(kv =>
                kv.Key.Item1 &&
                kv.Value.CellId == cellId &&
                kv.Value.IsLoaded);
        }
        /// <summary>
        /// Runs onLoaded synchronously when cellId is 0 or the interior is already loaded;
        /// otherwise it runs later on a pool thread, so callers must not assume which thread
        /// invokes it.
        /// </summary>
        public void LoadInteriorThen(uint cellId, Action onLoaded)
        {
            if (cellId == 0 || IsInteriorCellLoaded(cellId))
            {
                onLoaded();
                return;
            }

            // Polls every 50 ms for up to 60 seconds; the finally block runs onLoaded after the
            // wait ends, after a timeout and after a logged exception, so the callback cannot tell
            // that loading succeeded.
            Task.Run(() =>
            {
                try
                {
                    LoadCell(true, cellId, CellGrid.zero, false);

                    var sw = Stopwatch.StartNew();

                    while (!IsInteriorCellLoaded(cellId) &&
                        sw.Elapsed < TimeSpan.FromSeconds(60))
                    {
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Error,
                        "LoadInteriorThen failed for cell {0}: {1}",
                        TypeHelpers.ToHex(cellId),
                        ex);
                }
                finally
                {
                    onLoaded();
                }
            });
        }

        public void CellChange(
            Actor currentActor,
            CellGrid oldC, CellGrid newC)
        {
            // Players are held until their loading screen wait has completed.
            if (!currentActor.IsAI && currentActor.LoadingScreenWaitState !=
                LoadingScreenWaitStates.Completed)
                return;

            // Only a real grid change inside the Appalachia worldspace does work; interior
            // locations and repeated calls for the same grid do nothing.
            if (oldC != newC)
            {
                if (currentActor.LocationId == WorldStateService.Appalachia)
                {
                    // AI actors do not drive streaming; only player movement pulls in neighbouring
                    // cells.
                    if(!currentActor.IsAI)
                        StreamExteriorCellsAround(currentActor, newC);


                    if(currentActor.IsSessionBound)
                        world.FloraManager.PushFloraStateTo(currentActor);


                    if(currentActor.IsSessionBound)
                    Logging.Write(LogLevel.Verbose,
                    "Cell Change for {2} - going from {0} to {1}",
                    oldC, newC, TypeHelpers.ToHex(currentActor.EntityId));

                }
            }
        }


        /// <summary>
        /// Loads the centre cell directly, then requests the surrounding square; with StreamRadius
        /// 1 that is the centre load plus 8 RequestStream calls for the 3x3 block.
        /// </summary>
        public void StreamExteriorCellsAround(Actor actor, CellGrid center)
        {
            int r = StreamRadius;

            LoadCell(false, WorldStateService.Appalachia, center, false);

            for (int gx = center.X - r; gx <= center.X + r; gx++)
            {
                for (int gy = center.Y - r; gy <= center.Y + r; gy++)
                {
                    // The centre is skipped because LoadCell already handled it above.
                    if (gx == center.X && gy == center.Y)
                        continue;

                    RequestStream(new CellGrid(gx, gy));
                }
            }

            RegionDiscovery(actor, center);
        }


        public void LocationChanged(
            Actor currentActor,
            uint oldLocation, uint newLocation)
        {
            // A zero location is treated as unknown and ignored, with nothing logged.
            if (newLocation == 0)
                return;

            if (oldLocation != newLocation)
            {
                if (newLocation != WorldStateService.Appalachia)
                {
                    var cellRecord = dataService.Get<CELL>(newLocation);

                    // A missing CELL record leaves isExterior false, so an unknown FormID falls
                    // through to the interior branch and may be loaded.
                    var isExterior =
                        cellRecord != null &&
                        !cellRecord.Flags.HasFlag(CellFlags.ISINTERIORCELL);

                    // Exterior cells are not interior cells and cannot be used as the
                    // cell-index key for LoadCell(interior:true); treat them as
                    // "inside the worldspace".
                    if (isExterior)
                    {
                        Logging.Write(
                            LogLevel.Verbose,
                            "Ignoring exterior cell FormID {0} as a location for {1}; staying in the worldspace.",
                            TypeHelpers.ToHex(newLocation),
                            TypeHelpers.ToHex(currentActor.EntityId));
                    }
                    else if (currentActor.IsSessionBound || IsPeerNear(true, newLocation, CellGrid.zero, 2))
                    {
                        LoadCell(true, newLocation, CellGrid.zero, false);
                    }


                    // Flora state is pushed for session-bound actors even when the exterior-cell
                    // case above skipped loading.
                    if(currentActor.IsSessionBound)
                        world.FloraManager.PushFloraStateTo(currentActor);
                }
            }

            if(currentActor.IsSessionBound)
            Logging.Write(LogLevel.Verbose, "Location Change - going from {0} to {1}",
                TypeHelpers.ToHex(oldLocation), TypeHelpers.ToHex(newLocation));
        }
        /// <summary>
        /// Uses the weather manager's position index once it is complete; until then it falls back
        /// to the regions listed on the cell at this grid, so more than one region may be
        /// discovered in a single call.
        /// </summary>
        void RegionDiscovery(Actor actor, CellGrid grid)
        {
            if (!actor.IsSessionBound)
                return;

            if (world.WeatherManager.DiscoverableIndexComplete)
            {
                TryDiscoverRegion(actor, world.WeatherManager.DiscoverableRegionAt(actor.Position));
                return;
            }

            var data = GetCellByGrid(grid);

            if (data == null)
                return;
            var cell = dataService.Get<CELL>(data.CellId);
            if (cell == null)
                return;
            foreach (var region in cell.Regions)
            {
                var reg = dataService.Get<REGN>(region);
                // A missing REGN gives a location id of 0, which dataService.Get is expected to
                // resolve to null so the region is skipped.
                var loc = dataService.Get<LCTN>(reg?.Location ?? 0);
                if (loc == null)
                    continue;
                TryDiscoverRegion(actor, loc.Parentlocation);
            }
        }

        /// <summary>
        /// Only regions already present in DiscoveredRegions with value false are flipped; unknown
        /// ids are ignored, and a second call finds true and grants no further XP.
        /// </summary>
        void TryDiscoverRegion(Actor actor, uint parentLocation)
        {
                if (parentLocation != 0 &&
                    actor.DiscoveredRegions.TryGetValue(parentLocation, out var val) && !val)
                {
                    actor.DiscoveredRegions[parentLocation] = true;
                    world.DiscoveredRegion(actor.Session, parentLocation);
                // XP uses actor.DiscoveryExperience and is granted once per newly discovered
                // region, together with the DiscoveredRegion notification.
                world.Progression.ApplyXP(actor.Session, actor.DiscoveryExperience, XPSource.Other);
                }
        }



        /// <summary>
        /// Returns 0 when no cell or record is found; in the fallback path the last region on the
        /// cell that has an LCTN wins, overwriting earlier matches.
        /// </summary>
        public uint InRegion(Actor actor)
        {
            if (world.WeatherManager.DiscoverableIndexComplete)
                return world.WeatherManager.DiscoverableRegionAt(actor.Position);

            uint trueLocation = 0;
            var data = GetCellByGrid(CellSpaceHelper.ToCell(actor.Position));

            if (data == null)
                return trueLocation;
            var cell = dataService.Get<CELL>(data.CellId);
            if (cell == null)
                return trueLocation;
            foreach (var region in cell.Regions)
            {
                var reg = dataService.Get<REGN>(region);
                if (reg == null)
                    continue;
                var loc = dataService.Get<LCTN>(reg.Location);
                if (loc != null)
                    trueLocation = loc.Parentlocation;
            }

            return trueLocation;
        }
        /// <summary>
        /// Exterior teleport: always targets the Appalachia worldspace.
        /// </summary>
        public void Teleport(Actor actor, Vector3 position, bool withinSameCell = false)
        {
            TeleportCell(actor, WorldStateService.Appalachia, position, withinSameCell);
        }

        
        /// <summary>
        /// Sends the actor to the given location at the origin, with no same-cell shortcut.
        /// </summary>
        public void TeleportCell(Actor actor, uint locationId)
        {
            TeleportCell(actor, locationId, Vector3.Zero, false);
        }

        public void TeleportCell(Actor actor, Vector3 position, uint locationId =
            WorldStateService.Appalachia)
        {
            TeleportCell(actor, locationId, position, false);
        }

        /// <summary>
        /// Does nothing, not even logging, when locationId is 0 or actor is null.
        /// </summary>
        public void TeleportCell(Actor actor, uint locationId, Vector3 position, bool withinSameCell = false)
        {
            if (locationId > 0 && actor != null)
            {
                Logging.Write(LogLevel.Verbose,
                        "Teleporting actor {0} to locationId {1} - world position {2}",
                        TypeHelpers.ToHex(actor.EntityId),
                        $"{ locationId}",
                        position);

                // A same-cell move only queues a force-move message with the current heading; it
                // leaves initial location, wait state and cell loading untouched.
                if (withinSameCell)
                {
                    world.QueueService.Queue(actor.Session, MessageTransformer.New<
                        TransportingForceMoveToTransformMsg>(item =>
                    {
                        item.Heading = actor.Rotation.Z;
                        item.Position = position;
                        item.MessageFlag = 0x42;
                    }), null);
                }
                else
                {
                    // Initial location, position and rotation are overwritten before SetPosition
                    // so the wait state reset below restarts from the new target.
                    actor.InitialLocationId = locationId;
                    actor.InitialPosition = position;
                    actor.InitialRotation = 0f;
                    actor.ResetWaitState();

                    // AI actors are repositioned with the final SetPosition argument false and
                    // return here, so no session messages are queued and no cell is loaded for
                    // them.
                    if (actor.IsAI)
                    {
                        actor.SetPosition(position, new Vector3(0, 0, actor.InitialRotation), locationId, false, false, 1f, false, 3351136,
                            MotionSequence.MotionQuerySeqW, false);
                        return;
                    }

                    actor.SetPosition(position, new Vector3(0, 0, actor.InitialRotation), locationId, false, false, 1f, false, 3351136,
                        MotionSequence.MotionQuerySeqW, true);

                    world.PlayerSession.RefreshPlayerPrivatePositionsForAll();

                    // The session queue is cleared before the teleport message is queued, so any
                    // messages still pending for this player are dropped and cannot reach the
                    // client after the teleport.
                    actor.Session.ClearQueue();


                    world.QueueService.Queue(actor.Session, MessageTransformer.New<
                        TransportingForceTeleportToLocationMsg>(item =>
                    {
                        item.Heading = actor.Rotation.Z;
                        item.Location = position;
                        item.LocationId = locationId;
                        item.MessageFlag = 0x42;
                    }), null);

                    // Any location other than Appalachia is loaded as an interior, with loadGrid
                    // only meaningful for the exterior case.
                    bool loadInterior = locationId != WorldStateService.Appalachia;

                    CellGrid loadGrid = CellSpaceHelper.ToCell(position);

                    // Non-session actors trigger a load only when a peer is within 2 of the
                    // target, matching the rule in LocationChanged.
                    if (!actor.IsSessionBound && !IsPeerNear(loadInterior, locationId, loadGrid, 2))
                        return;

                    bool instanceEntry = loadInterior && IsInstanceableCell(locationId);

                    // The load is fire-and-forget: TeleportCell returns before the cell is loaded,
                    // and failures are only logged.
                    Task.Run(async () =>
                    {
                        try
                        {
                            if (instanceEntry)
                            {
                                // For instanceable cells the task waits 250 ms, then skips
                                // LoadCell if instancedCells holds an entry under
                                // InitialLocationId with the low 14 bits cleared whose ParentCell
                                // is this location.
                                await Task.Delay(250);
                                if (instancedCells.TryGetValue(actor.InitialLocationId & 0xffff_c000,
                                    out var fresh) && fresh.ParentCell == locationId)
                                    return;
                            }

                            LoadCell(loadInterior, locationId, loadGrid, false);
                        }
                        catch (Exception ex)
                        {
                            Logging.Write(LogLevel.Error,
                                "Background cell load failed for actor {0}, cell {1}: {2}",
                                TypeHelpers.ToHex(actor.EntityId),
                                $"{locationId}",
                                ex);
                        }
                    });
                }
            }
        }



        /// <summary>
        /// Unlike the same-cell branch of TeleportCell, the heading is always 0 here, and the
        /// optional callback is passed through to QueueService with the message.
        /// </summary>
        public void MoveWithinCell(Actor actor, Vector3 position, Action callback = null)
        {
            if (actor != null)
            {
                Logging.Write(LogLevel.Verbose, "Moving actor {0} to position {1}",
                       TypeHelpers.ToHex(actor.EntityId),
                       position);

                world.QueueService.Queue(actor.Session, MessageTransformer.New<
                TransportingForceMoveToTransformMsg>(item =>
                {
                    item.Heading = 0;
                    item.Position = position;
                    item.MessageFlag = 0x42;
                }), callback);
            }
        }

        /// <summary>
        /// Resolves a cell by name through dataService; an unknown name leaves the actor where it
        /// is, with nothing logged.
        /// </summary>
        public void TeleportCell(
            Actor activeActor,
            string cellName)
        {
            var cellDetails = dataService.GetLocationByName(cellName);

            if (cellDetails != null)
                TeleportCell(activeActor, cellDetails.locationId, Vector3.Zero, false);
        }

        static readonly TimeSpan WhitespringPodUseDelay = TimeSpan.FromSeconds(15);

        // How long a cell keeps its live object tree after its last participant walks away.
        static readonly TimeSpan ReclaimTeardownGrace = TimeSpan.FromSeconds(35);

        // Record types that get their own runtime entity in an instanced cell.
        static readonly HashSet<string> InstancedRefRecordTypes = new HashSet<string>
            { "REFR", "ACHR", "PGRE", "PHZD", "PMIS", "PARW", "PBEA", "PFLA", "PCON", "PBAR" };

        /// <summary>
        /// Per-hazard state for an active area effect: Circle gives the 2D footprint, CenterZ and
        /// OuterRadius bound it vertically, and the taper fields scale strength by distance.
        /// </summary>
        private sealed class HazardInstance
        {
            public Circle Circle;
            public HAZD Hazard;
            public uint Location;
            public float IntervalMs;
            public float InnerRadius;
            public float OuterRadius;
            public float TaperWeight;
            public float TaperCurve;
            public float CenterZ;
            public uint Owner;
            public float IntervalSeconds => IntervalMs / 1000.0f;

            /// <summary>
            /// Next allowed application time per entity id; an entity with no entry defaults to 0,
            /// so its first check always passes.
            /// </summary>
            readonly Dictionary<uint, uint> nextApply = new();

            /// <summary>
            /// Example: with IntervalMs 500, a call at now 1000 returns true and stores 1500; a
            /// call at 1200 returns false, and one at 1500 returns true again.
            /// </summary>
            public bool DueFor(uint entityId, uint now)
            {
                if (now < nextApply.GetValueOrDefault(entityId))
                    return false;

                nextApply[entityId] = now + (uint)IntervalMs;
                return true;
            }

            /// <summary>
            /// A NaN CenterZ turns the height test off, so every z passes.
            /// </summary>
            public bool WithinHeight(float z) =>
                float.IsNaN(CenterZ) || MathF.Abs(z - CenterZ) <= OuterRadius;

            // Power falloff from the inner to the outer radius.
            public float TaperScale(Vector2 pos)
            {
                // Distance is measured in 2D from the circle centre; height is handled separately
                // by WithinHeight.
                var dist = Vector2.Distance(Circle.Center, pos);

                if (dist <= InnerRadius)
                    return 1.0f;

                // Also guards a zero or inverted band, which would otherwise divide by zero below.
                if (dist >= OuterRadius || OuterRadius <= InnerRadius)
                    return 0.0f;

                // Example: inner 2, outer 6, distance 4 gives t 0.5; with curve 2 and weight 1 the
                // result is 0.5 squared, 0.25. A curve or weight of 0 or below is replaced by 1.
                var t = (dist - InnerRadius) / (OuterRadius - InnerRadius);
                var curve = TaperCurve > 0 ? TaperCurve : 1.0f;
                var weight = TaperWeight > 0 ? TaperWeight : 1.0f;
                return Math.Clamp(MathF.Pow(1.0f - t, curve) * weight, 0.0f, 1.0f);
            }
        }
    }
}
