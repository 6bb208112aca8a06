using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Managers;

// resource producers: a raw-materials workbench collects its resource (an LVLI) into its own container. the
// base record carries the resource and its rate in its properties, and a carry weight; the roll time follows the resource's
// multiplier and the rate, and rolling stops once the container passes its carry weight or a unit cap. production is driven from ticks.
public class WorkshopResourceProducerManager
{
    /// <summary>
    /// Stats for one base form. Accrued is the only field that changes while running, so each live
    /// workbench gets its own clone of the cached base.
    /// </summary>
    private sealed class Producer
    {
        public uint ProduceList;
        public float SecondsPerRoll;
        public float CarryWeight;
        public bool NeedsPower;
        public float Accrued;

        /// <summary>
        /// A shallow copy is enough here because every field is a value type.
        /// </summary>
        public Producer Clone() { return (Producer) MemberwiseClone(); }
    }

    private readonly WorldStateService world;

    // the keyword for a collector workbench, the keyword for a powerable one, and the two av codes it publishes through PRPS
    private const uint WorkshopCollectorObjectKeyword = 0x0052EE0B;
    private const uint WorkshopCanBePoweredKeyword = 0x0003037E;
    private const uint CarryWeightAv = 732;
    private const uint PowerRequiredAv = 816;

    /// <summary>
    /// Null results are cached as well, so a base that is not a producer is read from the ESM only
    /// once.
    /// </summary>
    private readonly Dictionary<uint, Producer> baseStats = [];
    private readonly Dictionary<uint, Producer> running = [];
    private const float ScanIntervalSeconds = 2f;
    /// <summary>
    /// Cap used when there is no carry weight or the contents weigh nothing.
    /// </summary>
    private const int MaxUnweightedUnits = 20;

    private Dictionary<uint, (uint ProduceList, uint Value)> resourceByAv; // productionSkillAv -> RESO's LVLI and GLOB
    private float sinceScan;

    public WorkshopResourceProducerManager(WorldStateService world) { this.world = world; }

    public void Tick(float deltaTime)
    {
        sinceScan += deltaTime;
        // Work runs at most every two seconds, and elapsed carries the whole gap. Three ticks of
        // 0.7s give elapsed 2.1.
        if (sinceScan < ScanIntervalSeconds) return;
        float elapsed = sinceScan;
        sinceScan = 0f;

        var workshops = world.WorkshopNetManager?.Workshops;
        if (workshops == null || world.Inventories == null) return;

        HashSet<uint> seen = [];
        foreach (var workshop in workshops.Values)
        {
            WorkshopObject[] objects;
            // The copy can throw if the list changes mid-copy; that workshop is skipped this pass
            // and read again on the next scan.
            try { objects = workshop?.objects?.ToArray(); } catch (ArgumentException) { continue; }
            if (objects == null) continue;

            foreach (var entry in objects)
            {
                var producer = entry?.objectData;
                if (producer == null || producer.Deleted) continue;

                var state = StatsFor(producer.ReferenceFormID);
                if (state == null) continue; // most workbenches are not one of these

                // Only producers found in this pass are marked, and any running entry left
                // unmarked is dropped at the end. Removing or deleting a workbench loses its
                // accrued time.
                seen.Add(producer.EntityId);
                if (!running.TryGetValue(producer.EntityId, out var live)) running[producer.EntityId] = live = state.Clone();

                // One failing producer is logged and does not stop the others.
                try { Produce(producer, live, elapsed); }
                catch (Exception ex) { Logging.Write(LogLevel.Warning, "Workshop producer {0} failed: {1}", producer.EntityId.ToHex(), ex.Message); }
            }
        }

        // The keys are copied first because removing from a dictionary while enumerating it
        // throws.
        foreach (var id in running.Keys.Where(id => !seen.Contains(id)).ToList()) running.Remove(id);
    }

    private void Produce(TesObject producer, Producer state, float elapsed)
    {
        if (state.NeedsPower)
        {
            var core = producer.GetComponent<TESObjectREFRCoreSnapshotComponent>();
            // Returns without touching Accrued, so unpowered time neither counts nor resets
            // progress.
            if (core?.Powered != true) return; // a workbench makes nothing without power
        }

        // a workbench without a container gets one here
        if (!world.Inventories.ContainerExists(producer.EntityId)) world.Inventories.CreateContainer(producer.EntityId, false);

        var container = world.Inventories.GetInventory(producer.EntityId);
        if (IsFull(container, state))
        {
            // Progress is reset while full, so emptying the container starts a full roll interval
            // instead of an instant roll.
            state.Accrued = 0f;
            return;
        }

        state.Accrued += elapsed;
        if (state.Accrued < state.SecondsPerRoll) return;
        // Subtracting keeps the overshoot, but only one roll happens per scan. With 1.5s per roll
        // and 4s elapsed, one item is made and 2.5s carry over.
        state.Accrued -= state.SecondsPerRoll;

        // roll from the LVLI, or add the form itself when it is not one
        if (world.DataService.Get<LVLI>(state.ProduceList) is { } leveled)
            world.Inventories.ProcessLeveledItemList(leveled, producer.EntityId, 0);
        else
            world.Inventories.AddItem(producer.EntityId, state.ProduceList, 1, -2, true, ItemTransferReason.SCRIPTED);

        // A roll that fills the container also clears progress, matching the full case above.
        if (IsFull(container, state)) state.Accrued = 0f;
        Logging.Write(LogLevel.Info, "Workshop producer {0} rolled {1}", producer.EntityId.ToHex(), state.ProduceList.ToHex());
    }

    // a cap is weight when an item has some to count, otherwise a plain unit count
    private bool IsFull(ContainerInventoryState container, Producer state)
    {
        float weight = 0f;
        long units = 0;
        foreach (var item in container.GetAllItems())
        {
            weight += world.DataService.GetItemWeight(item.ItemFormID) * item.Count;
            units += item.Count;
        }

        // The 0.001 tolerance absorbs float sums: with a cap of 10, a weight of 9.9995 counts as
        // full.
        if (state.CarryWeight > 0 && weight > 0) return weight >= state.CarryWeight - 0.001f;
        return units >= MaxUnweightedUnits;
    }

    private Producer StatsFor(uint baseForm)
    {
        // Form zero is never a producer.
        if (baseForm == 0) return null;
        if (baseStats.TryGetValue(baseForm, out var cached)) return cached;

        Producer result = null;
        var raw = world.ESM?.GetRawForm(baseForm);

        // A missing form or KWDA gives an empty set, so raw is never dereferenced when null.
        var keywords = ReadUInts(raw?.Field("KWDA"));
        if (keywords.Contains(WorkshopCollectorObjectKeyword))
        {
            EnsureResourceMap();

            var properties = ReadProperties(raw.Field("PRPS"));
            foreach (var property in properties)
            {
                var av = property.av;
                var seconds = property.value;
                // The first property whose av maps to a resource wins; the loop breaks after it.
                if (!resourceByAv.TryGetValue(av, out var resource) || resource.ProduceList == 0) continue;

                // the resource's global scales an hour per roll, and the workbench's rate divides it
                float multiplier = resource.Value == 0 ? 0f : world.DataService.Get<GLOB>(resource.Value)?.Fltv ?? 0f;
                if (multiplier <= 0f) multiplier = 0.05f; // a missing or zero multiplier falls back to a small one
                float rate = seconds > 0 ? seconds : 1f;

                result = new Producer
                {
                    ProduceList = resource.ProduceList,
                    SecondsPerRoll = multiplier * 3600f / rate,
                    CarryWeight = properties.Where(p => p.av == CarryWeightAv).Sum(p => p.value),
                    NeedsPower = keywords.Contains(WorkshopCanBePoweredKeyword) && properties.Any(p => p.av == PowerRequiredAv && p.value > 0f),
                };
                Logging.Write(LogLevel.Info, "Workshop producer base {0}: {1} every {2:0.#}s, holds {3} lbs, power {4}", baseForm.ToHex(), resource.ProduceList.ToHex(), result.SecondsPerRoll, result.CarryWeight, result.NeedsPower);
                break;
            }
        }

        baseStats[baseForm] = result;
        return result;
    }

    private void EnsureResourceMap()
    {
        // Built once, on the first collector found, and never rebuilt.
        if (resourceByAv != null) return;

        resourceByAv = [];
        foreach (var id in world.ESM.GetRawFormIdsByType("RESO"))
        {
            var resource = world.ESM.GetRawForm(id);
            uint av = FirstUInt(resource?.Field("NAM1"));
            uint produceList = FirstUInt(resource?.Field("NAM2"));
            uint value = FirstUInt(resource?.Field("NAM4"));
            // TryAdd keeps the first RESO for an av; entries with a zero av or zero list are
            // skipped.
            if (av != 0 && produceList != 0) resourceByAv.TryAdd(av, (produceList, value));
        }

        Logging.Write(LogLevel.Info, "Workshop producer: {0} resource types from RESO", resourceByAv.Count);
    }

    /// <summary>
    /// Null or fewer than four bytes read as zero.
    /// </summary>
    private static uint FirstUInt(byte[] data) => data is { Length: >= 4 } ? BitConverter.ToUInt32(data, 0) : 0u;

    private static HashSet<uint> ReadUInts(byte[] data)
    {
        var set = new HashSet<uint>();
        for (int i = 0; data != null && i + 4 <= data.Length; i += 4) set.Add(BitConverter.ToUInt32(data, i));
        return set;
    }

    private static List<(uint av, float value)> ReadProperties(byte[] data)
    {
        var properties = new List<(uint, float)>();
        // Each PRPS entry is 12 bytes: av in the first four and value in the next four. The last
        // four bytes and any trailing partial entry are not read.
        for (int i = 0; data != null && i + 12 <= data.Length; i += 12) properties.Add((BitConverter.ToUInt32(data, i), BitConverter.ToSingle(data, i + 4)));
        return properties;
    }
}
