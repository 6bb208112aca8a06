/*
 * Cell holds the mutable per-cell world state: flags, the cell's entity lists, respawn groups and
 * created objects. AssignPropertiesToComponents writes each list back into a run of numbered
 * components on ObjectBase through DistributeToComponents, which cuts the list into fixed-size
 * chunks and logs any entries that overflow the run. RespawnActorDefinition bundles one placement
 * with its cell data and instance. InstancedCell extends Cell with owner and instance bookkeeping,
 * and CopyForInstance starts a fresh instance from the identity fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.World.Classes;
using static Server76.Logic.Data.Snapshots.Components.CellNonRefrEntity_ActivatorDataComponent;
using static Server76.Logic.Data.Snapshots.Components.CellNonRefrEntity_CampBulldozeDataComponent;
using static Server76.Logic.Data.Snapshots.Components.CellNonRefrEntity_ContainerDataComponent;
using static Server76.Logic.Data.Snapshots.Components.CellNonRefrEntity_ProduceDataComponent;
using static Server76.Logic.Data.Snapshots.Components.CellNonRefrEntity_StaticDataComponent;

namespace Server76.Logic.World.Managers.Cells
{
    public partial class Cell
    {
        /// <summary>
        /// Volatile, so a write from one thread is seen by reads on other threads without a lock.
        /// </summary>
        public volatile bool
            Unloaded;

        /// <summary>
        /// Most entries a byte-sized count can hold, used as the per-component chunk size for
        /// byte-counted lists.
        /// </summary>
        const int ByteCountCapacity = 255;
        /// <summary>
        /// Most entries a 16-bit count can hold, used as the chunk size for word-counted lists.
        /// </summary>
        const int WordCountCapacity = 65535;

        public bool IsLoaded { get; set; } = false;
        public uint CellId { get; set; }

        public uint locationId { get; set; }

        public CellGrid CellGrid { get; set; }

        public bool IsInterior { get; set; } = false;
        public bool CanDispose { get; set; }
        public TesObject? ObjectBase { get; set; }
        public DateTime LastTouched { get; set; }
        public bool IsInstance { get; set; } = false;
        public List<NonRefrEntity> Activators { get; set; } = new();
        public List<uint> BulldozedObjects { get; set; } = new();
        public List<bool> IdleMarkers { get; set; } = new();
        public List<ContainerDataComponent> Containers { get; set; } = new();
        public List<ProduceData> Produce { get; set; } = new();
        public List<StaticData> Statics { get; set; } = new();
        public List<Actor> Actors { get; set; } = new();
        public ConcurrentDictionary<uint, List<RespawnActorDefinition>> RespawnActorGroups { get; } = new();
        public ConcurrentDictionary<uint, RespawnActorDefinition> WhitespringRespawnActors { get; } = new();
        public List<uint> CreatedObjects { get; set; } = new();
        public List<uint> CreatedTimer { get; set; } = new();
        public List<REFR> ObjectReferences { get; internal set; }

        public void AssignPropertiesToComponents()
        {
            // Without a base object there are no components to write into, so every list is left
            // unsynced.
            if (ObjectBase == null)
                return;

            // Components 164..174 are 11 components, so at most 11 × 255 = 2805 activators are
            // stored; the rest are only logged.
            DistributeToComponents(
                Activators,
                164u,
                174u,
                ByteCountCapacity,
                c => c.CellNonRefrEntities
            );

            // Four components, 403..406, hold at most 4 × 255 = 1020 containers.
            DistributeToComponents(
                Containers,
                403u,
                406u,
                ByteCountCapacity,
                c => c.ContainerDataComponents
            );

            DistributeToComponents(
                Produce,
                223u,
                225u,
                ByteCountCapacity,
                c => c.ProduceDataList
            );

            DistributeToComponents(
                Statics,
                400u,
                402u,
                WordCountCapacity,
                c => c.StaticDataComponents
            );

            // A single component, so idle markers past 65535 do not fit.
            DistributeToComponents(
                IdleMarkers,
                407u,
                407u,
                WordCountCapacity,
                c => c.IdleMarkersDisabled
            );

            DistributeToComponents(
                BulldozedObjects,
                175u,
                176u,
                WordCountCapacity,
                c => c.BulldozedEntities
            );

        }

        /// <summary>
        /// Spreads the entries over the components firstComponentId..lastComponentId, capacity
        /// entries to a component, in order; selector names the component's list. Components past
        /// the last entry are left with an empty list.
        /// </summary>
        private void DistributeToComponents<T>(List<T> entries, uint firstComponentId, uint lastComponentId, int capacity, Func<dynamic, List<T>> selector)
        {
            // Counts entries already placed. With 300 containers and capacity 255, component 403
            // gets 255, 404 gets 45, and 405 and 406 get empty chunks.
            int offset = 0;
            for (uint componentId = firstComponentId; componentId <= lastComponentId; componentId++)
            {
                var chunk = entries.Skip(offset).Take(capacity).ToList();
                offset += chunk.Count;
                // Each component's list is cleared before filling, so this replaces earlier
                // contents instead of appending, and trailing components are emptied. The selector
                // is resolved dynamically, so the component must expose a list of the matching
                // element type.
                ObjectBase.UpdateComponent<Component>(componentId, component =>
                {
                    List<T> list = selector(component);
                    list.Clear();
                    list.AddRange(chunk);
                });
            }

            // Overflowing entries are not stored anywhere; this warning is their only trace.
            if (offset < entries.Count)
                Logging.Write(LogLevel.Warning, "Cell {0}: {1} of {2} entries don't fit components {3}..{4}",
                    CellId.ToHex(), entries.Count - offset, entries.Count, firstComponentId, lastComponentId);
        }
    }
    /// <summary>
    /// Everything except RespawnPending is fixed at construction.
    /// </summary>
    public sealed class RespawnActorDefinition
    {
        public REFR Placement { get; }
        public CELL CellData { get; }
        public uint RealCellId { get; }
        public InstancedCell Instance { get; }
        public bool RespawnPending { get; set; }

        public RespawnActorDefinition(REFR placement, CELL cellData, uint realCellId, InstancedCell instance)
        {
            Placement = placement;
            CellData = cellData;
            RealCellId = realCellId;
            Instance = instance;
        }
    }

    public class InstancedCell : Cell
    {
        public uint ParentCell { get; set; }
        public uint LocationID { get; set; }
        public uint DoorFormID { get; set; }

        public Dictionary<uint, InstancedObjectInfo> ObjectMap { get; } = new();


        public uint Owner { get; set; } = 0;
        public bool Shared { get; set; } = false;

        /// <summary>
        /// Copies only the parent, location and door ids and sets the new owner and sharing flag.
        /// ObjectMap, InstancedIdByOriginal and all of Cell's lists start empty, and CellId and the
        /// loaded state keep their defaults.
        /// </summary>
        public InstancedCell CopyForInstance(uint owner, bool shared = false)
        {
            return new InstancedCell
            {
                ParentCell = ParentCell,
                LocationID = LocationID,
                DoorFormID = DoorFormID,
                Owner = owner,
                Shared = shared,
            };
        }
        /// <summary>
        /// Maps an original form id to the id it was given inside this instance.
        /// </summary>
        public Dictionary<uint, uint> InstancedIdByOriginal { get; } = new();
    }

    public record InstancedObjectInfo(uint RealFormID, uint OriginalFormID, WorldSpaceSignature Signature, bool Persistent);
}
