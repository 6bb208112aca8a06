/*
 * Fills an AI node's idle, burrow, behavior-graph and attack-event settings for a race from IDLE
 * and AACT records queried through the world state's data service. PopulateIdle normalizes the
 * race name and collects the idles whose behavior graph mentions it. When none match, it falls
 * back to rig folders taken from the race's model and ANAM paths. It then picks the idle action,
 * burrow actions and behavior graph from that one list. PopulateActions overwrites the node's
 * attack events with AACT FormIDs from GetActionList, which walks related idle animations
 * recursively and caches the result per race.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.World.Managers;

public class RaceAnimationManager {
    /// <summary>
    /// Per-race map of attack event name to AACT FormID, built by GetActionList. Two callers that
    /// miss the cache at the same time both build a map, and the later write replaces the earlier
    /// one.
    /// </summary>
    private readonly ConcurrentDictionary<RACE, Dictionary<string, uint>> cachedActionList = new();
    private readonly WorldStateService world;
    private const char SepChar = '\\';

    public RaceAnimationManager(WorldStateService worldStateService) {
        world = worldStateService;
    }

    public void PopulateIdle(RACE race, AI.AINode aiNode) {
        // Spaces are stripped before the alias checks, so "Mr. Handy" becomes "Mr.Handy" and maps
        // to "Handy". The normalized name also drives DetermineIdleStop and the log messages.
        var basicName = race.Name.Replace(" ", "");
        if (basicName == "Human") basicName = "Raider";
        if (basicName == "Mr.Handy") basicName = "Handy";
        if (basicName == "Liberator") basicName = "Robot";
        if (basicName == "Wolf") basicName = "Dogmeat";
        // Matching is a case-insensitive substring test on the whole graph path, so any path
        // containing the name anywhere matches.
        var idles = world.DataService.Query<IDLE>(item => item != null && item.Behaviorgraph != null &&
                                                          item.Behaviorgraph.Contains(basicName,
                                                              StringComparison.OrdinalIgnoreCase));
        // Fall back to the race's rig folders when no idle matches the race name.
        if (idles.Count == 0) {
            idles = QueryIdlesForRig(race);
        }

        if (idles.Count != 0) {
            // The exact EditorId comparison below is case-sensitive, unlike the keyword fallback.
            // For example, for "Robot" only an idle named exactly "RobotIdleStopRoot" is chosen
            // here.
            var idleStop = DetermineIdleStop(basicName);
            var idleAction = idles.FirstOrDefault(item =>
                item.EditorId == idleStop);
            if (idleAction != null) {
                aiNode.SetIdleAction(idleAction.FormID);
            }
            else {
                // Takes the first idle, in query order, whose EditorId contains stop, root, wait
                // or idle in any case. Otherwise it uses idles[0], which exists because this
                // branch requires a non-empty list.
                var fallback = idles.FirstOrDefault(item => item.EditorId != null && (item.EditorId.Contains("stop", StringComparison.OrdinalIgnoreCase) ||
                                                                                      item.EditorId.Contains("root", StringComparison.OrdinalIgnoreCase) ||
                                                                                      item.EditorId.Contains("wait", StringComparison.OrdinalIgnoreCase) ||
                                                                                      item.EditorId.Contains("idle", StringComparison.OrdinalIgnoreCase)));
                aiNode.SetIdleAction(fallback?.FormID ?? idles[0].FormID);
            }

            // Burrow detection scans the same list, including idles found through the rig-folder
            // fallback.
            DetectBurrow(basicName, idles, aiNode);

            // Prefers an idle whose graph ends in rootbehavior.hkx, then any idle with a non-empty
            // graph. If neither exists, the node's behavior graph is not set.
            var bhvOverride = idles.FirstOrDefault(i =>
                                  i.Behaviorgraph?.EndsWith("rootbehavior.hkx", StringComparison.OrdinalIgnoreCase) == true) ??
                              idles.FirstOrDefault(i => !string.IsNullOrEmpty(i.Behaviorgraph));
            if (bhvOverride != null) aiNode.SetBehaviorGraph(bhvOverride.Behaviorgraph);
        }
        else {
            Logging.Write(LogLevel.Info, "NO IDLE FOR {0} - no idles matched the name or the rig folders [{1}]",
                basicName, string.Join(",", RigFolders(race)));
            // With no idles, only the idle action is set, to 0. Burrow and behavior-graph settings
            // are not touched.
            aiNode.SetIdleAction(0);
        }
    }

    // Returns the idles whose behavior graph lies under one of the race's rig folders (Actors\<folder>\...),
    // trying the folders in order.
    private List<IDLE> QueryIdlesForRig(RACE race) {
        foreach (var root in RigFolders(race)) {
            // The separators around the folder force a whole-segment match: folder "Dog" matches
            // "Actors\Dog\a.hkx" but not "Actors\Dogmeat\a.hkx". Forward slashes are normalized
            // first, so either separator style matches.
            var token = $"\\{root}\\";
            var idles = world.DataService.Query<IDLE>(item => item != null && item.Behaviorgraph != null
                && item.Behaviorgraph.Replace('/', SepChar).Contains(token, StringComparison.OrdinalIgnoreCase));
            if (idles.Count > 0) {
                Logging.Write(LogLevel.Debug, "Race {0}: {1} idle(s) resolved through rig folder '{2}'",
                    race.EditorId, idles.Count, root);
                return idles;
            }
        }

        return new List<IDLE>();
    }

    private static IEnumerable<string> RigFolders(RACE race) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in RigPaths(race)) {
            var parts = (path ?? string.Empty).Replace('/', SepChar)
                .Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // Yields the segment right after each "Actors" segment, de-duplicated
            // case-insensitively, in RigPaths order. For example, "Actors/Foo/Bar/x.hkx" yields
            // "Foo", and a null path yields nothing.
            for (var i = 0; i + 1 < parts.Length; i++) {
                if (parts[i].Equals("Actors", StringComparison.OrdinalIgnoreCase) && seen.Add(parts[i + 1])) {
                    yield return parts[i + 1];
                }
            }
        }
    }

    // Havok models first, then the ANAM paths, then the remaining models.
    private static IEnumerable<string> RigPaths(RACE race) {
        // A null race or null lists count as empty. Models is enumerated twice, once for .hkx
        // files and once for the rest.
        foreach (var model in race?.Models ?? new List<string>()) {
            if (model != null && model.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase)) {
                yield return model;
            }
        }


        foreach (var anam in race?.ANAMS ?? new List<string>()) {
            yield return anam;
        }


        foreach (var model in race?.Models ?? new List<string>()) {
            if (model != null && !model.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase)) {
                yield return model;
            }
        }
    }

    private static void DetectBurrow(string basicName, List<IDLE> idles, AI.AINode aiNode) {
        var emerge = idles.FirstOrDefault(i => IsToken(i, "unburrow") || IsToken(i, "emerge") || IsToken(i, "surface"));
        // "burrow" also occurs inside "unburrow", hence the exclusion. Without a dive idle the
        // node is left unchanged even if an emerge idle exists. Without an emerge idle, the dive
        // idle is used for both actions.
        var burrowDive = idles.FirstOrDefault(i => (IsToken(i, "burrow") && !IsToken(i, "unburrow")) || IsToken(i, "submerge"));
        if (burrowDive == null) {
            return;
        }

        aiNode.SetCanBurrow(true);
        aiNode.SetBurrowAction(burrowDive.FormID);
        aiNode.SetEmergeAction(emerge?.FormID ?? burrowDive.FormID);
        Logging.Write(LogLevel.Debug, "Burrow-capable race {0}: burrow={1} emerge={2}",
            basicName, burrowDive.FormID.ToHex(), (emerge ?? burrowDive).FormID.ToHex());
    }

    /// <summary>
    /// Exact, case-sensitive match on the normalized name; every other name gets "IdleStop".
    /// </summary>
    private static string DetermineIdleStop(string basicName) {
        var idleStop = "IdleStop";
        if (basicName == "Handy") {
            idleStop = "HandyCreateABot_IdleStop";
        }
        else if (basicName == "Brahmin") {
            idleStop = "BraminIdleFlavorRoot";
        }
        else if (basicName == "Robot") {
            idleStop = "RobotIdleStopRoot";
        }
        else if (basicName == "MoleMiner") {
            idleStop = "MoleMinerMoveStop";
        }
        else if (basicName == "Dogmeat") {
            idleStop = "DogmeatIdleStop";
        }
        else if (basicName == "Stingwing") {
            idleStop = "StingwingDeathWaitRoot";
        }
        else if (basicName == "Bloatfly") {
            idleStop = "flyNonCombat__TurnInPlaceRoot";
        }

        return idleStop;
    }

    public void PopulateActions(RACE race, AI.AINode aINode) {
        var rawActions = GetActionList(race);
        foreach (var setAction in aINode.Combat.AttackEvents) {
            // Only keys already present in the node's AttackEvents are updated; extra race events
            // are ignored.
            if (rawActions.TryGetValue(setAction.Key, out var id)) {
                aINode.Combat.AttackEvents[setAction.Key] = id;
            }
        }

        foreach (var item in aINode.Combat.AttackEvents) {
            // Events still 0 after matching get fixed defaults. The melee test ignores case, but
            // the gun test is case-sensitive, so a key containing "Gun" but not "gun" stays 0. A
            // key containing both melee and gun gets the melee value.
            if (item.Value == 0) {
                if (item.Key.Contains("melee", StringComparison.OrdinalIgnoreCase)) {
                    aINode.Combat.AttackEvents[item.Key] = 0x12fcd;
                }
                else if (item.Key.Contains("gun")) {
                    aINode.Combat.AttackEvents[item.Key] = 0x4a59;
                }
            }
        }
    }

    public Dictionary<string, uint> GetActionList(RACE race) {
        if (cachedActionList.TryGetValue(race, out var cacheHit)) {
            // The cached dictionary instance itself is returned, so a caller's changes are seen by
            // later calls for that race.
            return cacheHit;
        }

        var eventNames = race.Attacks.Attackevent;

        var actions = new List<(string eventName, (uint idleId, uint actionId) action)>();
        foreach (var action in eventNames) {
            // QueryOne picks an idle whose animation event or EditorId equals the attack event
            // name exactly. An event with no such idle, or with no related animations, contributes
            // nothing.
            var idle = world.DataService.QueryOne<IDLE>(item => item.Animationevent == action || item.EditorId == action);
            if (idle?.Relatedidleanimations != null) {
                foreach (var item in idle.Relatedidleanimations) {
                    // Each related entry starts with a fresh visited set, so cycles are cut within
                    // one branch, but the same FormID can be resolved again under another branch.
                    ResolveIdleToAact(actions, action, item, new HashSet<uint>(), idle.FormID);
                }
            }
        }

        // Keeps the first resolved action per event name in discovery order; an event reaching two
        // AACTs maps to the one found first.
        var finalActionList = actions.DistinctBy(item => item.eventName).ToDictionary(item => item.eventName, item => item.action.actionId);
        cachedActionList[race] = finalActionList;
        return finalActionList;
    }

    private void ResolveIdleToAact(List<(string eventName, (uint idleId, uint actionId) action)> actions, string ae,
        uint formID, HashSet<uint> visited, uint origIdle) {
        // Stops at a FormID already seen in this walk, so cyclic related-animation references end.
        if (!visited.Add(formID)) return;

        // An AACT record ends the branch and is recorded with the originating idle. Otherwise the
        // FormID is looked up as an IDLE and its related animations are walked depth-first.
        var aact = world.DataService.QueryOne<AACT>(item => item.FormID == formID);
        if (aact != null) {
            actions.Add((ae, (origIdle, aact.FormID)));
            return;
        }

        var refIDL = world.DataService.QueryOne<IDLE>(item => item.FormID == formID);
        if (refIDL?.Relatedidleanimations == null) return;

        foreach (var related in refIDL.Relatedidleanimations) {
            ResolveIdleToAact(actions, ae, related, visited, origIdle);
        }
    }

    /// <summary>
    /// True when either the EditorId or the animation event contains the token, ignoring case; a
    /// null field counts as no match.
    /// </summary>
    internal static bool IsToken(IDLE i, string token) =>
        (i.EditorId?.Contains(token, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (i.Animationevent?.Contains(token, StringComparison.OrdinalIgnoreCase) ?? false);
}
