/*
 * Decides which world cells stay loaded and keeps camp bulldoze state in the loaded cells. On each
 * Tick, the server thread finds peers and always-active AI. It asks for the exterior cells around
 * that AI and unloads cells that nobody has been near for the configured idle time. Requests pass
 * through a de-duplicated queue to a background loader thread. That thread loads cells and also
 * runs the deferred reclaim once the grace period has passed since the last unload. A camp
 * bulldoze scans the exterior cells under a camp and counts the cleared statics per owner under
 * bulldozeLock. It then writes each loaded cell's list into that cell's bulldoze component. A peer
 * leaving releases its counts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.NetworkHandling;
using System.Threading;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;

namespace Server76.Logic.World.Managers
{
    public partial class CellManager
    {
        // A static whose base form carries this property with a non-zero value can be cleared by a camp bulldoze.
        private const uint WorkshopBulldozeAv = 4735875u;

        // Radius, in cells, around a player that keeps cells loaded: two normally, one in low-memory mode.
        public const int DefaultStreamRadius = 2;
        public const int LowMemoryStreamRadius = 1;
        /// <summary>
        /// Read on every call, so switching low-memory mode takes effect on the next Tick or loader
        /// pass without a restart.
        /// </summary>
        public static int StreamRadius => Settings.Instance?.LowMemoryMode == true
            ? LowMemoryStreamRadius
            : DefaultStreamRadius;

        // The cells an always-active AI streams around itself, and how far away its loaded cells stay loaded.
        public const int AiStreamRadius = 1;
        /// <summary>
        /// Loaded cells stay alive this far from an always-active AI, one cell beyond what it
        /// streams. For example, an AI at (4,-2) requests x 3..5 and y -3..-1 but keeps anything
        /// within x 2..6 and y -4..0.
        /// </summary>
        public const int AiWakeCells = AiStreamRadius + 1;

        private const uint V96MainCell = 0x0046281Bu;
#pragma warning disable CS0414
        private const uint V96GearRoomBulkhead = 0x0054ABF9u;
#pragma warning restore CS0414
        /// <summary>
        /// Volatile so a read from another thread sees the latest write without a lock.
        /// </summary>
        private volatile bool v96EmsBulkheadOpen = false;
        
        public bool IsV96EmsBulkheadOpen => v96EmsBulkheadOpen;

        private readonly WorldStateService world;
        private readonly ESMDataService dataService;

        /// <summary>
        /// Respawn tuning constants. The pod retry pair bounds a wait to 30 attempts one second
        /// apart, about 30 seconds in all.
        /// </summary>
        private const uint LinkActorRespawnTrigger = 4089202u;
        private const uint LinkActorRespawnExcluded = 4089203u;
        private const uint BlockXPFromInfiniteRespawnEnemiesKeyword = 5353540u;
        private const float RespawnAfterCorpseSeconds = 31f;
        private const float WhitespringPodRetrySeconds = 1f;
        private const int WhitespringPodMaxWaitAttempts = 30;

        // Camp bulldoze: owner -> the (cell grid, refr) statics its camp clears, and how many camps clear each one.
        private readonly ConcurrentDictionary<uint, List<(CellGrid grid, uint refr)>> campBulldozed =
            new ConcurrentDictionary<uint, List<(CellGrid, uint)>>();
        /// <summary>
        /// Key is a (grid, refr) pair and the value is how many owners' camps currently clear it.
        /// The entry is removed when it would drop to zero. A plain Dictionary, so every access
        /// here holds bulldozeLock.
        /// </summary>
        private readonly Dictionary<(CellGrid grid, uint refr), int> bulldozeCounts = new Dictionary<(CellGrid, uint), int>();
        private readonly object bulldozeLock = new object();
        /// <summary>
        /// Per base form cache of IsBulldozableBase results, including false.
        /// </summary>
        private readonly ConcurrentDictionary<uint, bool> bulldozableBases = new ConcurrentDictionary<uint, bool>();

        public ConcurrentDictionary<uint, InstancedCell> instancedCells = new ConcurrentDictionary<uint, InstancedCell>();

        /// <summary>
        /// Wires event handlers, then starts the loader thread, then fills the instanced cell
        /// table. The world's DataService, EventService and ActorManager must already exist.
        /// </summary>
        public CellManager(WorldStateService world)
        {
            this.world = world;
            dataService = world.DataService;

            world.EventService.SubscribeActorDeath(OnWhitespringRespawnActorDeath);
            // When a peer leaves, release its camp bulldoze.
            world.ActorManager.ActorRemoved += DropActorFromCells;
            // The removed peer's entity id is used as the bulldoze owner, so a camp set with any
            // other owner id is not released here.
            world.ActorManager.PeerRemoved += (session, entityId) => ClearCampBulldoze(entityId);

            // The cell stream loader: a background thread that loads cells off the server thread.
            streamLoaderThread = new Thread(StreamLoaderLoop)
            {
                IsBackground = true,
                Name = "CellStreamLoader",
                Priority = ThreadPriority.BelowNormal
            };
            // A background thread does not keep the process alive at exit. Below-normal priority
            // yields to the server thread.
            streamLoaderThread.Start();

            // Each entry pairs a parent cell with a location id and a door form. Several parents
            // appear more than once with different door forms, and many entries use a door form of
            // zero.
            instancedCellMappings = new List<InstancedCell>
            {
                new InstancedCell { ParentCell = 5502601u, LocationID = 4163888u, DoorFormID = 4205467u },
                new InstancedCell { ParentCell = 5502601u, LocationID = 4163888u, DoorFormID = 4205627u },
                new InstancedCell { ParentCell = 4211186u, LocationID = 4218527u, DoorFormID = 5651251u },
                new InstancedCell { ParentCell = 4163599u, LocationID = 4242832u, DoorFormID = 4164955u },
                new InstancedCell { ParentCell = 6078989u, LocationID = 6090833u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 3795089u, LocationID = 5800145u, DoorFormID = 3796100u },
                new InstancedCell { ParentCell = 4243879u, LocationID = 4248807u, DoorFormID = 4368350u },
                new InstancedCell { ParentCell = 4235969u, LocationID = 4248796u, DoorFormID = 4361320u },
                new InstancedCell { ParentCell = 4258459u, LocationID = 4258463u, DoorFormID = 5523496u },
                new InstancedCell { ParentCell = 5508629u, LocationID = 5508634u, DoorFormID = 5509631u },
                new InstancedCell { ParentCell = 15019u, LocationID = 5992698u, DoorFormID = 62780u },
                new InstancedCell { ParentCell = 15019u, LocationID = 5992698u, DoorFormID = 6046327u },
                new InstancedCell { ParentCell = 5661109u, LocationID = 5665698u, DoorFormID = 5683910u },
                new InstancedCell { ParentCell = 4267109u, LocationID = 4268656u, DoorFormID = 4292406u },
                new InstancedCell { ParentCell = 4208409u, LocationID = 4242946u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 4198678u, LocationID = 5505936u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 29678u, LocationID = 5874764u, DoorFormID = 20231u },
                new InstancedCell { ParentCell = 5975028u, LocationID = 5983419u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 16408u, LocationID = 5955709u, DoorFormID = 1167889u },
                new InstancedCell { ParentCell = 4217147u, LocationID = 4242948u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5728237u, LocationID = 5740207u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 6054107u, LocationID = 6059485u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 16407u, LocationID = 16588u, DoorFormID = 16400u },
                new InstancedCell { ParentCell = 16407u, LocationID = 16588u, DoorFormID = 2728766u },
                new InstancedCell { ParentCell = 16407u, LocationID = 16588u, DoorFormID = 5900774u },
                new InstancedCell { ParentCell = 16407u, LocationID = 16588u, DoorFormID = 16600u },
                new InstancedCell { ParentCell = 16407u, LocationID = 16588u, DoorFormID = 16406u },
                new InstancedCell { ParentCell = 6039736u, LocationID = 6045180u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5821506u, LocationID = 5821529u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 6041095u, LocationID = 6048597u, DoorFormID = 6045656u },
                new InstancedCell { ParentCell = 4272165u, LocationID = 4243888u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 4219055u, LocationID = 5736023u, DoorFormID = 5506061u },
                new InstancedCell { ParentCell = 9084u, LocationID = 5800146u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 591964u, LocationID = 6048598u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 4392624u, LocationID = 5735039u, DoorFormID = 2795715u },
                new InstancedCell { ParentCell = 282604u, LocationID = 2849359u, DoorFormID = 3827203u },
                new InstancedCell { ParentCell = 54083u, LocationID = 4388263u, DoorFormID = 2532466u },
                new InstancedCell { ParentCell = 4398573u, LocationID = 5652828u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5581453u, LocationID = 5582988u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5835443u, LocationID = 5835494u, DoorFormID = 6090853u },
                new InstancedCell { ParentCell = 4668643u, LocationID = 4683530u, DoorFormID = 4730194u },
                new InstancedCell { ParentCell = 4668643u, LocationID = 4683530u, DoorFormID = 4730193u },
                new InstancedCell { ParentCell = 4189733u, LocationID = 4235483u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5962513u, LocationID = 5974170u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5503303u, LocationID = 4248806u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5950852u, LocationID = 5954734u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5685042u, LocationID = 5815964u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 4268432u, LocationID = 4292408u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5719591u, LocationID = 5815965u, DoorFormID = 5833732u },
                new InstancedCell { ParentCell = 5929681u, LocationID = 5929682u, DoorFormID = 5929868u },
                new InstancedCell { ParentCell = 5929681u, LocationID = 5929682u, DoorFormID = 5929869u },
                new InstancedCell { ParentCell = 5995911u, LocationID = 5995917u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5925990u, LocationID = 5926610u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 3795090u, LocationID = 3795597u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 108190u, LocationID = 717815u, DoorFormID = 2794054u },
                new InstancedCell { ParentCell = 108190u, LocationID = 717815u, DoorFormID = 2794047u },
                new InstancedCell { ParentCell = 5986760u, LocationID = 5993150u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5930030u, LocationID = 5992699u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 5807774u, LocationID = 5918259u, DoorFormID = 0u },
                new InstancedCell { ParentCell = 4550429u, LocationID = 719781u, DoorFormID = 0u },
                new InstancedCell { ParentCell = V96MainCell, LocationID = 4323334u, DoorFormID = 0u }
            };
        }

        private readonly ConcurrentDictionary<uint, bool> enableStateOverrides = new ConcurrentDictionary<uint, bool>();
        // parent formId -> (child formId, child takes the opposite state): the only statics that need reconciliation.
        private readonly ConcurrentDictionary<uint, List<(uint Child, bool ChildStartsEnabled)>> enableParentChildren =
            new ConcurrentDictionary<uint, List<(uint, bool)>>();
        /// <summary>
        /// A plain, non-concurrent set. enableEdgeLock is the lock object declared beside it.
        /// </summary>
        private readonly HashSet<uint> enableEdgeRegistered = new HashSet<uint>();
        private readonly object enableEdgeLock = new object();

        private readonly ConcurrentDictionary<uint, DateTime> whitespringPodCooldowns = new ConcurrentDictionary<uint, DateTime>();

        // Background cell loader: thread-safe hand-off so loading runs off the server thread. The Tick on the
        // server thread enqueues; the loader thread dequeues and loads the cell into loadedCells.
        private readonly ConcurrentQueue<CellGrid> streamQueue = new ConcurrentQueue<CellGrid>();
        /// <summary>
        /// Grids that are queued or being loaded. It prevents duplicate queue entries, and the
        /// loader removes a grid only after finishing it, even when loading failed.
        /// </summary>
        private readonly ConcurrentDictionary<CellGrid, byte> streamEnqueued = new ConcurrentDictionary<CellGrid, byte>();
        private readonly Thread streamLoaderThread;
        /// <summary>
        /// Cleared by Stop. Volatile so the loader thread sees the change on its next loop check.
        /// </summary>
        private volatile bool streamLoaderRunning = true;

        private readonly List<ComponentType> nonRefrComponents = new List<ComponentType>();
        // Cells of always-active AI that stream their own cells.
        private volatile CellGrid[] ownCellAnchorGrids = Array.Empty<CellGrid>();
        /// <summary>
        /// Starts at MinValue, so any elapsed-time check against it passes the first time.
        /// </summary>
        private DateTime lastNoPeerWarn = DateTime.MinValue;
        
        // Deferred cell reclaim: after cells unload, ReclaimNow runs on the loader thread once
        // ReclaimTeardownGrace has passed without further unloads; every new unload re-arms it.
        private long reclaimDueAtTicks;
        /// <summary>
        /// Key is (cont, form, grid). Exterior cells of the main worldspace are stored as (false,
        /// WorldStateService.Appalachia, grid), which is the key that RequestStream checks.
        /// </summary>
        private readonly ConcurrentDictionary<(bool cont, uint form, CellGrid grid), Cell> loadedCells =
            new ConcurrentDictionary<(bool, uint, CellGrid), Cell>();

        // Cell-surface hazards by world grid.
        private readonly ConcurrentDictionary<(uint, int, int), List<HazardInstance>> hazardsByGrid =
            new ConcurrentDictionary<(uint, int, int), List<HazardInstance>>();

        private readonly List<InstancedCell> instancedCellMappings = new List<InstancedCell>();

        // Hazard refrs already registered, so a re-read cannot register them twice.
        private readonly HashSet<uint> registeredHazardRefs = new HashSet<uint>();
        // Hazards per loaded cell: cell key -> (refr formId, hazard).
        private readonly ConcurrentDictionary<(bool continent, uint form, CellGrid grid), List<(uint placedRefId, HazardInstance inst)>>
            cellHazards = new ConcurrentDictionary<(bool, uint, CellGrid), List<(uint, HazardInstance)>>();

        // Hazard refrs that are currently inactive.
        private readonly HashSet<uint> inactiveHazardRefs = new HashSet<uint>();

        // child formId -> parent formId -> list of partner formIds sharing that same parent.
        private readonly ConcurrentDictionary<uint, Dictionary<uint, List<(uint partner, bool childIsDisabled)>>>
            enableChildrenByParentCell = new ConcurrentDictionary<uint, Dictionary<uint, List<(uint, bool)>>>();

        private readonly ConcurrentDictionary<uint, bool> holdingCells = new ConcurrentDictionary<uint, bool>();
        
        // interior cell id -> (position, exterior cell) of its exterior entrance.
        private readonly ConcurrentDictionary<uint, (Vector3 Position, uint DoorRef)?> exteriorEntranceByInterior = new();

        // Waterline REFR form ids per cell grid.
        private readonly ConcurrentDictionary<CellGrid, uint> waterObjects = new();

        private const uint LinkDmpSandbox = 0x001CA8CFu;
        /// <summary>
        /// Equals 64/3.
        /// </summary>
        private const float HazardUnitsPerFoot = 21.333334f;

        public int LoadedCellCount => loadedCells.Count;
        /// <summary>
        /// Counts only grids still waiting. The grid the loader is loading right now has already
        /// been dequeued.
        /// </summary>
        public int PendingStreamCount => streamQueue.Count;

        /// <summary>
        /// Reads the base form's PRPS field as packed 8-byte entries: a uint property id followed
        /// by a float value. A 24-byte field is checked at offsets 0, 8 and 16, and trailing bytes
        /// shorter than 8 are ignored. A missing ESM, form or field counts as not bulldozable, and
        /// that answer is cached like any other.
        /// </summary>
        private bool IsBulldozableBase(uint baseForm)
        {
            return bulldozableBases.GetOrAdd(baseForm, form =>
            {
                byte[] properties = world.ESM?.GetRawForm(form)?.Field("PRPS");
                for (int offset = 0; properties != null && offset + 8 <= properties.Length; offset += 8)
                {
                    if (BitConverter.ToUInt32(properties, offset) == WorkshopBulldozeAv
                        && BitConverter.ToSingle(properties, offset + 4) != 0f)
                        return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Replaces owner's previous bulldoze instead of adding to it, because the old set is
        /// released before the new one is stored. The scan covers the square of cells under the
        /// circle's bounding box, and only statics inside the circle are kept. If the box corners
        /// fall in cells (0,0) and (1,1), four cells are scanned.
        /// </summary>
        public void SetCampBulldoze(uint owner, Vector3 center, float radius)
        {
            var cleared = new List<(CellGrid grid, uint refr)>();
            // Z passes through unchanged. Only X and Y choose the cell range.
            CellGrid min = CellSpaceHelper.ToCell(new Vector3(center.X - radius, center.Y - radius, center.Z));
            CellGrid max = CellSpaceHelper.ToCell(new Vector3(center.X + radius, center.Y + radius, center.Z));
            var center2D = new Vector2(center.X, center.Y);

            for (int x = min.X; x <= max.X; x++)
            {
                for (int y = min.Y; y <= max.Y; y++)
                {
                    // Grid positions with no exterior cell are skipped.
                    var cell = world.ESM?.GetExteriorCellAtGrid(x, y);
                    if (cell is null)
                        continue;

                    foreach (var child in world.ESM.GetRawCellChildren(cell.FormID))
                    {
                        // Only live placed references can be cleared. Other record types and
                        // deleted children are ignored.
                        if (child.Deleted || child.RecordTag != "REFR")
                            continue;

                        if ((object)world.ESM.GetRawForm(child.FormId) is TESObjectREFR refr
                            && IsBulldozableBase(refr.BaseObjectFormId)
                            && Vector2.Distance(new Vector2(refr.Position.X, refr.Position.Y), center2D) <= radius)
                        {
                            // Records the grid being scanned rather than recomputing it from the
                            // static's position.
                            cleared.Add((new CellGrid(x, y), child.FormId));
                        }
                    }
                }
            }

            // Collects both the old and the new owner's grids. A cell that lost statics is
            // refreshed too, and drops them from its component.
            var touchedGrids = new HashSet<CellGrid>();
            lock (bulldozeLock)
            {
                // Must run before campBulldozed is overwritten, or the old counts would never be
                // decremented.
                ReleaseBulldoze(owner, touchedGrids);
                campBulldozed[owner] = cleared;
                foreach (var entry in cleared)
                {
                    // A static cleared by two camps reaches 2 here and stays cleared until both
                    // owners release it.
                    bulldozeCounts[entry] = bulldozeCounts.GetValueOrDefault(entry) + 1;
                    touchedGrids.Add(entry.grid);
                }
            }

            Logging.Write(LogLevel.Info, "Camp bulldoze for {0}: {1} static(s) cleared across {2} cell(s)",
                TypeHelpers.ToHex(owner), cleared.Count, touchedGrids.Count);

            // Runs outside bulldozeLock, because RefreshBulldozeComponent takes the lock itself.
            // Only loaded cells are updated.
            foreach (CellGrid grid in touchedGrids)
                RefreshBulldozeComponent(grid);
        }

        /// <summary>
        /// Does nothing if owner has no bulldoze recorded.
        /// </summary>
        public void ClearCampBulldoze(uint owner)
        {
            var touchedGrids = new HashSet<CellGrid>();
            lock (bulldozeLock)
            {
                ReleaseBulldoze(owner, touchedGrids);
            }

            foreach (CellGrid grid in touchedGrids)
                RefreshBulldozeComponent(grid);
        }

        /// <summary>
        /// Must be called with bulldozeLock held. Each grid the owner touched goes into touched,
        /// even when another owner still clears the same static.
        /// </summary>
        private void ReleaseBulldoze(uint owner, HashSet<CellGrid> touched)
        {
            if (!campBulldozed.TryRemove(owner, out var cleared))
                return;

            foreach (var entry in cleared)
            {
                touched.Add(entry.grid);
                if (bulldozeCounts.TryGetValue(entry, out int count))
                {
                    // With count 2, one release leaves 1. The next release removes the entry, so
                    // the static is no longer in any list.
                    if (count <= 1)
                        bulldozeCounts.Remove(entry);
                    else
                        bulldozeCounts[entry] = count - 1;
                }
            }
        }

        /// <summary>
        /// Rebuilds the grid's list from the counts instead of applying a difference, so a call is
        /// correct after any mix of sets and releases. A cell that is not loaded, or has no
        /// ObjectBase, is skipped. It is expected to pick up the counts through a later refresh.
        /// </summary>
        public void RefreshBulldozeComponent(CellGrid grid)
        {
            Cell cell = GetCellByGrid(grid);
            if (cell?.ObjectBase == null)
                return;

            List<uint> refs;
            lock (bulldozeLock)
            {
                // The snapshot is copied under the lock, so component updates run without holding
                // it.
                refs = bulldozeCounts.Keys
                    .Where(k => k.grid == grid)
                    .Select(k => k.refr)
                    .Distinct()
                    .ToList();
            }

            cell.BulldozedObjects = refs;
            // Avoids adding an empty component to a cell that never had one. A cell that already
            // has one is still updated, so it is emptied when its last static is released.
            if (refs.Count == 0 && !cell.ObjectBase.HasComponent<CellNonRefrEntity_CampBulldozeDataComponent>())
                return;

            cell.ObjectBase.UpdateComponent<CellNonRefrEntity_CampBulldozeDataComponent>(component =>
            {
                // The list written to the component is capped at 65535 entries, while
                // cell.BulldozedObjects keeps the full list.
                component.BulldozedEntities = refs.Take(65535).ToList();
            }, false, false, null);
        }

        /// <summary>
        /// Loads at most one queued grid per iteration and returns straight to the queue without
        /// sleeping, so a backlog drains quickly. Only when nothing is queued does it check the
        /// reclaim deadline, and it sleeps 10 ms when there is no work.
        /// </summary>
        private void StreamLoaderLoop()
        {
            while (streamLoaderRunning)
            {
                if (world.IsRunning && streamQueue.TryDequeue(out CellGrid grid))
                {
                    try
                    {
                        // A grid is loaded only if something would keep it loaded. That means a
                        // peer within StreamRadius+1 or an own-cell anchor within AiWakeCells, the
                        // same ranges Tick uses. This stops a grid queued by an actor that has
                        // since moved away from loading and then unloading at once.
                        if (!IsPeerNear(false, 0u, grid, StreamRadius + 1) && !IsOwnCellAnchorNear(grid, AiWakeCells))
                            Logging.Write(LogLevel.Debug, "CellStreamLoader: dropping queued grid {0} - no peer near it any more", grid);
                        else
                            LoadCell(false, WorldStateService.Appalachia, grid, false);
                    }
                    catch (Exception ex)
                    {
                        Logging.Write(LogLevel.Error, "CellStreamLoader failed loading grid {0}: {1}", grid, ex);
                    }
                    finally
                    {
                        // Clears the de-duplication flag after success, drop or failure, so the
                        // grid can be requested again.
                        streamEnqueued.TryRemove(grid, out _);
                    }
                    continue;
                }

                long dueTicks = Interlocked.Read(ref reclaimDueAtTicks);
                if (dueTicks != 0L && DateTime.UtcNow.Ticks >= dueTicks)
                {
                    // Clears the deadline only if it has not been re-armed since it was read. If
                    // an unload re-arms it meanwhile, this reclaim still runs, and the newer
                    // deadline triggers another one later.
                    Interlocked.CompareExchange(ref reclaimDueAtTicks, 0L, dueTicks);
                    try
                    {
                        ReclaimNow();
                    }
                    catch (Exception ex)
                    {
                        Logging.Write(LogLevel.Error, "Cell unload reclaim failed: {0}", ex);
                    }
                    continue;
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Safe to call every Tick for the same grid: already-loaded and already-queued grids are
        /// ignored.
        /// </summary>
        public void RequestStream(CellGrid grid)
        {
            if (loadedCells.ContainsKey((false, WorldStateService.Appalachia, grid)))
                return;

            if (streamEnqueued.TryAdd(grid, 0))
                streamQueue.Enqueue(grid);
        }

        /// <summary>
        /// Square (Chebyshev) test. With radius 2, an anchor at (0,0) covers grids from (-2,-2) to
        /// (2,2).
        /// </summary>
        private bool IsOwnCellAnchorNear(CellGrid grid, int cellRadius)
        {
            foreach (CellGrid anchor in ownCellAnchorGrids)
            {
                if (Math.Abs(anchor.X - grid.X) <= cellRadius && Math.Abs(anchor.Y - grid.Y) <= cellRadius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only signals the loader. It exits after its current load or 10 ms sleep, and the thread
        /// is not joined.
        /// </summary>
        public void Stop()
        {
            streamLoaderRunning = false;
        }

        /// <summary>
        /// Must run on the server thread. Every pass refreshes anchors, requests AI cells, ages and
        /// unloads idle cells, reconciles sim cells, and arms a reclaim if anything was unloaded.
        /// </summary>
        public void Tick(float deltaTime)
        {
            IReadOnlyList<Actor> peers = world.ActorManager.GetPeerActors();
            List<Actor> alwaysActiveAi = world.ActorManager.GetActors()
                .Where(a => a != null && !a.Disabled && a.IsAI && a.AI != null && a.AI.AlwaysActive)
                .ToList();
            // AI outside the main worldspace is always kept. Inside it, AI is kept only if it
            // streams its own cells or a peer is within AiWakeCells. Other AI neither streams
            // cells nor keeps them alive.
            alwaysActiveAi = alwaysActiveAi
                .Where(a => a.LocationId != WorldStateService.Appalachia
                            || a.AI.StreamsOwnCells
                            || IsPeerNear(false, 0u, a.CurrentCell, AiWakeCells))
                .ToList();

            // Only own-cell streamers in the main worldspace become anchors. These let the loader
            // accept grids with no peer nearby.
            ownCellAnchorGrids = alwaysActiveAi
                .Where(a => a.AI.StreamsOwnCells && a.LocationId == WorldStateService.Appalachia)
                .Select(a => a.CurrentCell)
                .ToArray();

            foreach (Actor actor in alwaysActiveAi)
            {
                // AI in other locations only keeps its interior alive, through the proximity test
                // below, and streams nothing.
                if (actor.LocationId != WorldStateService.Appalachia)
                    continue;

                for (int x = actor.CurrentCell.X - AiStreamRadius; x <= actor.CurrentCell.X + AiStreamRadius; x++)
                {
                    for (int y = actor.CurrentCell.Y - AiStreamRadius; y <= actor.CurrentCell.Y + AiStreamRadius; y++)
                        RequestStream(new CellGrid(x, y));
                }
            }

            int unloaded = 0;
            // Iterates a copy of the keys, so Unload can remove entries during the loop.
            foreach (var cellKey in loadedCells.Keys.ToList())
            {
                var proximity = new CellKeyProximity { cellKey = cellKey };
                // A peer keeps cells within StreamRadius+1; an always-active AI keeps cells within
                // AiWakeCells. For a peer at (10,5) with radius 2, (13,5) is refreshed while
                // (14,5) starts to age.
                if (proximity.IsNearAny(peers, StreamRadius + 1) || proximity.IsNearAny(alwaysActiveAi, AiWakeCells))
                {
                    loadedCells[cellKey].LastTouched = DateTime.Now;
                }
                else if (loadedCells.TryGetValue(cellKey, out Cell cell)
                         && (DateTime.Now - cell.LastTouched).TotalMinutes >= Settings.Instance.UnloadCellAfterMinutes)
                {
                    Unload(cellKey);
                    unloaded++;
                }
            }

            ReconcileSimCells();
            // One arm per Tick that unloaded cells. Later unloads push the deadline back again.
            if (unloaded > 0)
                ArmReclaim();
        }

        /// <summary>
        /// A loaded cell's key tested against actors: an interior is near an actor inside it, an
        /// exterior cell one within cellRadius cells of it.
        /// </summary>
        private struct CellKeyProximity
        {
            public (bool cont, uint form, CellGrid grid) cellKey;

            /// <summary>
            /// A cell whose key has cont set matches actors whose LocationId equals the key's form.
            /// Otherwise it matches actors in the main worldspace within cellRadius cells on both
            /// axes. Null and disabled actors never match.
            /// </summary>
            public bool IsNearAny(IEnumerable<Actor> actors, int cellRadius)
            {
                // Copied into a local because a lambda inside a struct instance method cannot
                // capture this.
                var key = cellKey;
                return actors.Any(actor =>
                    actor != null && !actor.Disabled && (key.cont
                        ? actor.LocationId == key.form
                        : actor.LocationId == WorldStateService.Appalachia
                          && Math.Abs(actor.CurrentCell.X - key.grid.X) <= cellRadius
                          && Math.Abs(actor.CurrentCell.Y - key.grid.Y) <= cellRadius));
            }
        }

        /// <summary>
        /// Overwrites any earlier deadline with now plus ReclaimTeardownGrace, so a steady run of
        /// unloads keeps delaying the reclaim until unloads stop.
        /// </summary>
        private void ArmReclaim()
        {
            Interlocked.Exchange(ref reclaimDueAtTicks, (DateTime.UtcNow + ReclaimTeardownGrace).Ticks);
        }
    }
}
