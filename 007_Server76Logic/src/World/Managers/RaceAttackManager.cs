/*
 * Builds and caches a RaceAttackSet per race form ID, holding the race's root behavior graph and
 * its parsed attack entries. Build reads the race's raw ESM record and takes the graph from the
 * first .hkx MODL path. It then parses entries from the record fields. Each named entry is filled
 * with its AACT from RaceAnimationManager and its behavior event ID for the chosen graph.
 */
using System.Collections.Concurrent;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.World.Managers;

/// <summary>Resolves a race's attack entries out of the ESM, memoized per form.</summary>
public class RaceAttackManager {
    // "MODL" read as a little-endian field signature.
    private static readonly uint MODL = 0x4C444F4D;

    private readonly WorldStateService world;
    private readonly ConcurrentDictionary<uint, RaceAttackSet> cache = new();

    public RaceAttackManager(WorldStateService world) => this.world = world;

    public RaceAttackSet GetSet(RACE race, string fallbackGraph = null) {
        if (race == null) {
            return null;
        }

        // The fallback graph only matters for the first call per form ID; later calls get the
        // cached set whatever they pass. Under contention GetOrAdd may run Build more than once
        // but keeps one result.
        return cache.GetOrAdd(race.FormID, _ => Build(race, fallbackGraph));
    }

    private RaceAttackSet Build(RACE race, string fallbackGraph) {
        var set = new RaceAttackSet {
            RaceFormId = race.FormID,
            BehaviorGraph = fallbackGraph
        };

        // Without a raw record, the set keeps the fallback graph and has no parsed entries.
        var record = world.ESM?.GetRawNode(race.FormID);
        if (record == null) {
            return set;
        }

        foreach (var field in record.Fields()) {
            if (field.Type != MODL) {
                continue;
            }

            var modelPath = ReadString(field.Data);
            if (modelPath == null || !modelPath.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            var graph = world.ESM.GetRawRootBehaviorGraph(modelPath);
            if (graph == null) {
                // The first .hkx model decides. If its project graph cannot be resolved, the loop
                // stops and the fallback graph stays.
                break;
            }

            // The project file is authoritative; the IDLE heuristic is the bootstrap and fallback.
            if (fallbackGraph != null &&
                !graph.Replace('/', '\\').Equals(fallbackGraph.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)) {
                Logging.Write(LogLevel.Debug, "race {0} root graph from project '{1}' (IDLE heuristic had '{2}')",
                    race.EditorId, graph, fallbackGraph);
            }

            set.BehaviorGraph = graph;
            break;
        }

        set.Entries = RaceAttackSet.ParseEntries(record.Fields());

        // The action list is only built when the race has attack events. Event IDs are looked up
        // against whichever graph was settled on, which may be the fallback or null.
        var actionList = race.Attacks?.Attackevent?.Count > 0 ? world.RaceAnimations.GetActionList(race) : null;
        foreach (var entry in set.Entries) {
            if (string.IsNullOrEmpty(entry.EventName)) {
                continue;
            }

            if (actionList != null && actionList.TryGetValue(entry.EventName, out var aact)) {
                entry.Aact = aact;
            }

            entry.AnimEventId = world.GetBehaviorEventId(set.BehaviorGraph, entry.EventName);
        }

        return set;
    }

    private static string ReadString(byte[] data) {
        if (data == null || data.Length == 0) {
            return null;
        }

        // Decodes UTF-8 up to the first NUL byte, or the whole array when there is none.
        var end = Array.IndexOf(data, (byte)0);
        return System.Text.Encoding.UTF8.GetString(data, 0, end < 0 ? data.Length : end);
    }
}
