/*
 * Turns NPC and leveled-NPC records into spawned, configured actors. Leveled lists become
 * candidate pools: nested lists are rolled once per entry, a level band is chosen, entries are
 * filtered by their conditions, and one member is drawn at random. Pools are memoized per list,
 * location, resolved LCTN and placement role key, except for positions inside a nuke zone.
 * Template chains are followed with repeat guards to find the preset an NPC copies from. BuildNPC
 * creates the actor through the world state and keeps its AI disabled while it applies the
 * template, names, weapons, health, death loot, packages, perks, actor values, keywords and
 * effects, then enables the AI last.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using NPCS = Server76.Logic.Common.FormIDRemapper.FormIndexLists.NPCs;
using RACELIST = Server76.Logic.Common.FormIDRemapper.FormIndexLists.RaceList;
using UseTemplateActors = Server76.Common.Common.UseTemplateActors;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

namespace Server76.Logic.World.Helpers;

public partial class NPC_DataHelper
{
    /// <summary>
    /// Source of every record lookup, spawn level, random-roll input and actor-creation call used
    /// below.
    /// </summary>
    private readonly WorldStateService worldState;

    // Resolved leveled pools, keyed by form, location, resolved LCTN and placement role.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<
        (uint formId, uint cellId, uint locationId, int roleKey), List<NPCBaseDataModel>> leveledPoolCache = new();

    public NPC_DataHelper(WorldStateService worldState)
    {
        this.worldState = worldState;
    }

    /// <summary>Live ESM records first, then the data service.</summary>
    private NPC_? RawNpc(uint id) => worldState.ESM.GetRawNpc(id) ?? worldState.DataService.Get<NPC_>(id);

    /// <summary>
    /// Same lookup order as RawNpc: the raw ESM record wins, the data service is the fallback, and
    /// null means neither has the list.
    /// </summary>
    private LVLN? RawLvln(uint id) => worldState.ESM.GetRawLvln(id) ?? worldState.DataService.Get<LVLN>(id);

    /// <summary>
    /// Unplaced overload: spawn ref 0 and no world position, so it always takes the cached path
    /// below.
    /// </summary>
    public NPCBaseDataModel? ProcessLevelledNPC(LVLN levellednpc, uint locationId) =>
        ProcessLevelledNPC(levellednpc, locationId, null, 0);

    /// <summary>
    /// Resolve a placed LVLN against its spawn reference and cell.
    /// </summary>
    public NPCBaseDataModel? ProcessLevelledNPCForPlacement(LVLN levellednpc, uint spawnRefId, uint cellId, Vector2? worldPosition = null)
    {
        // The cell doubles as the location ID for the cache key, condition data and spawn level.
        // The spawn ref feeds the placement, so refs with different location ref types get
        // separate pools.
        return ProcessLevelledNPC(levellednpc, cellId, worldPosition, spawnRefId);
    }

    /// <summary>
    /// Memoized LVLN resolution shared by placed spawns and spawn-point rolls.
    /// Positions inside a nuke zone are resolved uncached.
    /// </summary>
    public NPCBaseDataModel? ProcessLevelledNPC(LVLN levellednpc, uint locationId, Vector2? worldPosition, uint spawnRefId = 0)
    {
        // A null list returns null before anything is cached.
        if (levellednpc is null)
            return null;

        // The placement is needed on both paths, because entry conditions read its LCTN and spawn
        // ref.
        var placement = ResolvePlacement(spawnRefId, locationId);
        // The nuke-zone test only runs when a position is supplied; without one the call always
        // uses the cache.
        if (worldPosition != null && worldState.NukeZones.IsPointInAnyNukeZone(worldPosition.Value))
        {
            // Nuke-zone queries depend on the exact position; keep them out of the cache.
            var uncached = ResolveLeveledPool(levellednpc, locationId, new HashSet<uint>(), placement, worldPosition);
            return uncached is { Count: > 0 }
                ? uncached[MersenneRandom.Random(0, uncached.Count)]
                : null;
        }

        // The key omits the spawn ref itself, so two refs at the same location with the same
        // resolved LCTN and role key share one pool. The factory is static and gets its inputs
        // through the state tuple, so each call allocates no closure. As with any
        // ConcurrentDictionary.GetOrAdd, the factory can run more than once under contention, but
        // only one result is stored. A null result is cached too, so a list that resolved to
        // nothing stays that way until ClearLeveledPoolCache.
        var pool = leveledPoolCache.GetOrAdd(
                (levellednpc.FormID, locationId, placement.LocationLctnId, placement.RoleKey),
                static (key, state) =>
                    state.item.ResolveLeveledPool(
                        state.list, state.loc, new HashSet<uint>(), state.placement),
                (item: this, list: levellednpc, loc: locationId, placement));
        // Conditions and nested rolls were settled when the pool was built, so only this final
        // pick varies between calls. The pick is uniform over list slots, so an NPC that appears
        // twice is twice as likely.
        return pool is { Count: > 0 }
            ? pool[MersenneRandom.Random(0, pool.Count)]
            : null;
    }

    /// <summary>
    /// Builds the parts of a placement that affect resolution. Without ESM data, both the LCTN and
    /// the role key are 0.
    /// </summary>
    private SpawnPlacement ResolvePlacement(uint spawnRefId, uint locationId)
    {
        var esm = worldState.ESM;
        if (esm is null)
            return new(spawnRefId, 0, 0);

        // The Appalachia world location is passed to the LCTN lookup as 0 instead of its own ID;
        // other locations pass through unchanged.
        var sourceLocationId = locationId == WorldStateService.Appalachia ? 0 : locationId;
        var lctnId = esm.ResolveLocationId(spawnRefId, sourceLocationId);

        // Fold the reference's location ref types into one role key so refs
        // with different roles resolve separately.
        int roleKey = 0;
        // Each ref type is multiplied by a fixed constant and XORed in, because multiplication
        // binds tighter than XOR. XOR ignores order, so the same set in any order gives the same
        // key. Two copies of one type cancel out, and a ref with no types gives 0.
        foreach (uint reference in esm.GetRefLocationRefTypes(spawnRefId))
            roleKey = unchecked(roleKey ^ (int)reference * unchecked((int)0x9E3779B1));

        return new(spawnRefId, lctnId, roleKey);
    }

    /// <summary>
    /// Cached pools keep the condition outcomes, nested rolls and level bands from when they were
    /// built. Clearing them makes the next call for each key evaluate everything again.
    /// </summary>
    public void ClearLeveledPoolCache()
    {
        leveledPoolCache.Clear();
    }

    /// <summary>
    /// Resolve a placed LVLN, restricted to candidates of a specific <c>RACE</c> form ID.
    /// Used by encounter zones that require a particular creature type. Returns null
    /// when no candidate of that race is in the pool; a race ID of 0 means no filter.
    /// </summary>
    public NPCBaseDataModel? ProcessLevelledNPCForRace(LVLN levellednpc, uint locationId, uint raceId)
    {
        if (levellednpc is null)
            return null;

        // Spawn ref 0 and no position: race-filtered picks share cache entries with other
        // spawn-ref-0 lookups of the same list and location, and nuke zones are never consulted
        // here.
        var placement = ResolvePlacement(0, locationId);
        // Same key layout as the placement path, so a pool built here is reused there and the
        // reverse. This factory captures its arguments instead of passing a state tuple.
        var pool = leveledPoolCache.GetOrAdd(
                (levellednpc.FormID, locationId, placement.LocationLctnId, placement.RoleKey),
                _ => ResolveLeveledPool(levellednpc, locationId, new HashSet<uint>(), placement));
        if (pool is null || pool.Count == 0)
            return null;

        // The filter runs on a copy of the cached pool, which is left unchanged. Example: pool [A,
        // A, B] filtered to A's race leaves two slots, and the pick is between those two.
        var ofRace = raceId == 0
            ? pool
            : pool.Where(n => n.RaceID == raceId).ToList();

        return ofRace.Count > 0
            ? ofRace[MersenneRandom.Random(0, ofRace.Count)]
            : null; // race filter matched nothing at this location
    }

    /// <summary>
    /// Uncached roll used for nested lists. It resolves the pool with the caller's visited set and
    /// returns one uniform pick, or null for an empty or cyclic branch.
    /// </summary>
    private NPCBaseDataModel? ProcessLevelledNPC(LVLN levellednpc, uint locationId,
        HashSet<uint> visited, SpawnPlacement placement, Vector2? worldPosition = null)
    {
        var pool = ResolveLeveledPool(levellednpc, locationId, visited, placement, worldPosition);
        return pool is { Count: > 0 }
            ? pool[MersenneRandom.Random(0, pool.Count)]
            : null;
    }

    /// <summary>
    /// Returns every NPC a leveled list can resolve to at this location — nested lists
    /// resolved recursively, with conditions, level thresholds and calculate-from-all-levels
    /// applied.
    /// </summary>
    private List<NPCBaseDataModel>? ResolveLeveledPool(LVLN levellednpc, uint locationId,
        HashSet<uint> visited, SpawnPlacement placement, Vector2? worldPosition = null)
    {
        if (levellednpc is null)
            return null;

        // visited holds the chain of lists above this one, so a repeat means this list is its own
        // ancestor. Returning null drops only the parent's entry that led here.
        if (!visited.Add(levellednpc.FormID))
            return null; // circular reference — bail on this branch only

        if (Logging.IsEnabled(LogLevel.Verbose))
        {
            Logging.Write(LogLevel.Verbose, "LVLN {0} has flags {1}",
                TypeHelpers.ToHex(levellednpc.FormID), (LVLFFLags)levellednpc.Flags);
        }

        // Resolve every entry with its conditions plus the level it contributes. Level bands
        // are picked over all entries first, then filtered by availability.
        var resolved = new List<(NPCBaseDataModel Npc, bool CondTrue, bool Unknown, float MinLevel)>();
        // Entries are handled in record order, and the resolved list keeps that order so indices
        // from the selectors line up with it.
        foreach (var entry in levellednpc.Levelednpclistentries)
        {
            // Reference is NPC_ or nested LVLN; inline LVLNs fall back to the
            // entry basedata reference.
            var referenceId = entry.Reference != 0 ? entry.Reference : entry.Basedata.Reference;
            if (referenceId == 0)
                continue;

            if (Logging.IsEnabled(LogLevel.Verbose))
            {
                Logging.Write(LogLevel.Verbose, "LVLN {0} - Processing {1} in location {2}",
                    TypeHelpers.ToHex(levellednpc.FormID),
                    TypeHelpers.ToHex(referenceId),
                    TypeHelpers.ToHex(locationId));
            }

            // Each entry gets its own copy of visited. Siblings that reach the same nested list
            // are therefore not treated as a cycle; only ancestors count. A nested LVLN entry is
            // rolled here to a single NPC, so the pool holds one pick per entry rather than the
            // nested list's full contents.
            var resolvedEntry = ResolveLeveledEntry(referenceId, locationId, new HashSet<uint>(visited), placement, worldPosition);
            if (resolvedEntry is null)
                continue;

            var customEntryResult = false;
            // Conditions see the location, the resolved LCTN, the spawn ref and the position, so
            // the same list can resolve differently per placement and per nuke-zone point.
            var storyManagerData = new StoryManagerEventData
            {
                locationId = locationId,
                locationLctnId = placement.LocationLctnId,
                subjectRefId = placement.SpawnRefId,
                subjectPosition = worldPosition
            };
            // An entry with no conditions counts as true and never sets the out flag. Otherwise
            // CheckConditions reports through customEntryResult, which later becomes the fallback
            // flag in SelectEligibleIndices.
            var condTrue = entry.Conditions.Count == 0 ||
                           worldState.StoryManager.CheckConditions(entry.Conditions, storyManagerData,
                               out customEntryResult);

            resolved.Add((resolvedEntry, condTrue, customEntryResult, EntryMinLevel(entry)));
        }

        // Returning here also keeps minLevels.Min() in SelectIndicesByLevel from ever seeing an
        // empty list.
        if (resolved.Count == 0)
            return null;

        var targetLevel = worldState.GetSpawnLevelForLocation(locationId);
        // The band is chosen before conditions are applied, so an entry that fails its conditions
        // still occupies its band. Example: entries at level 5 (passing) and 10 (failing) with
        // target 12 and no CalculateFromAllLevels keep only the level-10 entry, and the pool comes
        // out empty.
        var listFlags = (LVLFFLags)levellednpc.Flags;

        // Level bands come from every resolvable entry; eligibility then filters within that band.
        var byLevel = SelectIndicesByLevel(
                resolved.Select(r => r.MinLevel).ToList(), targetLevel,
                listFlags.HasFlag(LVLFFLags.CalculateFromAllLevels))
            .Select(i => resolved[i])
            .ToList();

        // Indices from the eligibility step point into byLevel, not resolved, so the Select below
        // maps through byLevel.
        var eligibleFlags = byLevel.Select(r => r.CondTrue).ToList();

        var pool = SelectEligibleIndices(eligibleFlags, byLevel.Select(r => r.Unknown).ToList())
            .Select(i => byLevel[i].Npc)
            .ToList();

        // An empty list, not null, is returned here; every caller checks Count > 0, so both
        // results mean no pick.
        if (pool.Count == 0 && Logging.IsEnabled(LogLevel.Verbose))
        {
            Logging.Write(LogLevel.Verbose,
                "LVLN {0} resolved to nothing at location {1} (lctn {2}): all {3} entries failed their conditions.",
                TypeHelpers.ToHex(levellednpc.FormID), TypeHelpers.ToHex(locationId),
                TypeHelpers.ToHex(placement.LocationLctnId), byLevel.Count);
        }

        return pool;
    }

    /// <summary>
    /// Eligibility filtering. A member is eligible when its leveled-list conditions
    /// evaluated true; members whose conditions could not be evaluated are used only
    /// when no member evaluated true.
    /// </summary>
    internal static List<int> SelectEligibleIndices(IReadOnlyList<bool> eligible, IReadOnlyList<bool> unknown)
    {
        // Example: eligible [F, T, T] returns [1, 2]. With eligible [F, F, F] and unknown [T, F,
        // T] it returns [0, 2], and with both all false it returns an empty list.
        var picked = new List<int>();
        for (var i = 0; i < eligible.Count; i++)
            if (eligible[i])
                picked.Add(i);

        if (picked.Count > 0)
            return picked;

        // This fallback indexes unknown the same way, so both lists must describe the same entries
        // in the same order.
        for (var i = 0; i < unknown.Count; i++)
            if (unknown[i])
                picked.Add(i);

        return picked;
    }

    /// <summary>
    /// Minimum-level selection: entries whose level fits the target level; when none fit,
    /// every entry tied for the lowest level. Without CalculateFromAllLevels only the highest
    /// fitting level group is kept. Returns indices into <paramref name="minLevels"/>.
    /// </summary>
    internal static List<int> SelectIndicesByLevel(IReadOnlyList<float> minLevels, int targetLevel, bool calcFromAllLevels)
    {
        // Example: minLevels [1, 5, 10, 10] with target 8 fits [0, 1]. Without
        // CalculateFromAllLevels only the highest fit, level 5, remains: [1]. With the flag both
        // stay.
        var picked = new List<int>();
        for (var i = 0; i < minLevels.Count; i++)
            if (minLevels[i] <= targetLevel)
                picked.Add(i);

        // Example: minLevels [3, 5, 3] with target 1 fits nothing, so the floor 3 selects indices
        // [0, 2]. The flag does not matter on this path.
        if (picked.Count == 0)
        {
            // Every entry demands more than the target: use the floor of the list,
            // including every tied lowest entry.
            var floor = minLevels.Min();
            for (var i = 0; i < minLevels.Count; i++)
                if (minLevels[i] == floor)
                    picked.Add(i);
            return picked;
        }

        // Levels are compared with ==, so only exactly equal values form a group; 4.0 and 4.5 are
        // separate bands.
        if (!calcFromAllLevels)
        {
            // Keep only the highest fitting level group.
            var top = picked.Max(i => minLevels[i]);
            picked = picked.Where(i => minLevels[i] == top).ToList();
        }

        return picked;
    }

    /// <summary>
    /// The entry's minimum level: a global link first, then the inline minimum level,
    /// then the basedata level, 0 otherwise.
    /// </summary>
    private float EntryMinLevel(LVLN.LevelednpclistentriesStruct entry)
    {
        // A linked global wins even when it resolves to nothing: a missing GLOB gives 0, which
        // fits any non-negative target.
        if (entry.Minimumlevelglobal != 0)
            return worldState.DataService.Get<GLOB>(entry.Minimumlevelglobal)?.Fltv ?? 0f;

        // Only a positive inline minimum counts; 0 or below falls through to basedata, and a null
        // basedata gives 0.
        if (entry.Minimumlevel > 0f)
            return entry.Minimumlevel;

        return entry.Basedata?.Level ?? 0;
    }

    /// <summary>
    /// Returns a star count from 0 to 3 for the death-drop legendary weapon. An explicit epic rank
    /// takes precedence over any chance roll.
    /// </summary>
    private int RollLegendaryStars(Actor actor, NPC_ getNPC)
    {
        // The actor's own epic rank wins; an epic boss without a rank rolls 1-3 stars.
        var npcRank = actor.GetComponent<ActorCoreSnapshotComponent>()?.EpicRank ?? 0;
        // Ranks above 3 clamp to 3, so rank 5 gives 3 stars. Fractional ranks are truncated by the
        // int cast before clamping.
        if (actor.IsEpicBoss)
            return npcRank > 0 ? Math.Clamp((int)npcRank, 1, 3) : MersenneRandom.Random(1, 4);
        if (npcRank > 0)
            return Math.Clamp((int)npcRank, 1, 3);

        // Otherwise roll the NPC's legendary-chance global as a percentage.
        var chance = getNPC.Legendarychance != 0
            ? worldState.DataService.Get<GLOB>(getNPC.Legendarychance)?.Fltv ?? 0f
            : 0f;
        // The global is a percentage: a value of 10 means a roll in the 0-100 range must fall
        // below 10 to give one star. No global, or a missing one, gives chance 0 and always 0
        // stars.
        if (chance > 0 && MersenneRandom.Random(0f, 100f) < chance)
            return 1;
        return 0;
    }

    /// <summary>
    /// Resolves a single LVLN member <paramref name="referenceId"/> — either another LVLN
    /// or a single NPC_ form — to one concrete pick.
    /// </summary>
    private NPCBaseDataModel? ResolveLeveledEntry(uint referenceId, uint locationId,
        HashSet<uint> visited, SpawnPlacement placement, Vector2? worldPosition = null)
    {
        // A form with no signature record returns null, and the parent list skips that entry.
        var sig = worldState.DataService.GetSignatureByFormID(referenceId);
        if (sig is null) return null;

        switch (sig.Signature)
        {
            case WorldSpaceSignature.NPC_:
                var npc = RawNpc(referenceId);
                if (npc is null) return null;

                // NPC_.DefaultTemplate pointing at a LVLN is rolled rather than
                // loaded as a preset.
                return ResolveLeveledNpc(npc, worldState.DataService.GetNPCBaseData,
                    id => worldState.DataService.GetSignatureByFormID(id)?.Signature == WorldSpaceSignature.LVLN,
                    id =>
                    {
                        // The template list is rolled with the same visited set and placement, so
                        // a cycle through an NPC's template back to an ancestor list is caught
                        // too.
                        var nestedLvln = RawLvln(id);
                        return nestedLvln is null ? null : ProcessLevelledNPC(nestedLvln, locationId, visited, placement, worldPosition);
                    });
            case WorldSpaceSignature.LVLN:
                // Nested list: one pick from that list.
                var nestedLvlnRef = RawLvln(referenceId);
                if (nestedLvlnRef is null) return null;
                return ProcessLevelledNPC(nestedLvlnRef, locationId, visited, placement, worldPosition);
        }

        // Any other signature yields null, so the entry is dropped from the parent pool.
        return null;
    }

    /// <summary>
    /// One leveled-list member as a preset: the NPC itself, unless its default template
    /// is a leveled list, which is rolled instead.
    /// </summary>
    internal static NPCBaseDataModel ResolveLeveledNpc(NPC_ npc,
        Func<uint, NPCBaseDataModel?> loadNpc, Func<uint, bool> isLeveledList, Func<uint, NPCBaseDataModel?> rollList)
    {
        // A template of 0, or one that is not an LVLN, loads the NPC itself; only an LVLN template
        // is rolled. The delegates keep this method free of instance state. Either delegate's null
        // result passes through, and the ! marks only suppress the nullable warning.
        if (npc.Defaulttemplate == 0 || !isLeveledList(npc.Defaulttemplate))
            return loadNpc(npc.FormID)!;
        return rollList(npc.Defaulttemplate)!;
    }

    public uint TemplateHasATemplate(uint TemplateID, uint locationId, uint spawnRefId = 0)
    {
        // Fallback result: the FormID of the last NPC that loaded on the chain, returned whenever
        // the walk stops early.
        uint lastvalidTemplateID = 0;
        bool hasValidTemplateID = false;
        // Loop-guard: a template chain that cycles (A → B → A) would spin this loop
        // forever. Break with the last valid ID as soon as an ID repeats.
        var seenTemplateIDs = new HashSet<uint>();

        while (!hasValidTemplateID)
        {
            // 0 is never recorded, so a starting ID of 0 goes on to the signature lookup. Example
            // A→B→A: A and B are recorded, the second A repeats, and B, the last loaded NPC, is
            // returned.
            if (TemplateID != 0 && !seenTemplateIDs.Add(TemplateID))
            {
                Logging.Write(LogLevel.Important, "NPCDataHelper - Template cycle detected at id {0}; breaking and using base {1}.",
                    TemplateID.ToString("X"), lastvalidTemplateID.ToString("X"));
                TemplateID = lastvalidTemplateID;
                break;
            }

            var rec = worldState.DataService.GetSignatureByFormID(TemplateID);
            if (rec != null)
            {
                switch (rec.Signature)
                {
                    case WorldSpaceSignature.NPC_:
                        var npc = RawNpc(TemplateID);
                        if (npc != null)
                        {
                            // Example A (template B), B (template 0): after A, ID is B and last is
                            // A; after B, ID is 0 and last is B; the zero check below then returns
                            // B, the deepest NPC on the chain.
                            TemplateID = npc.Defaulttemplate;
                            lastvalidTemplateID = npc.FormID;
                        }
                        else
                        {
                            Logging.Write(LogLevel.Important,
                                "NPCDataHelper - Could not load NPC_ template id {0}; breaking.",
                                TemplateID.ToString("X"));
                            TemplateID = lastvalidTemplateID;
                            hasValidTemplateID = true;
                        }
                        break;
                    case WorldSpaceSignature.LVLN:
                        var lvln = RawLvln(TemplateID);
                        // Rolled through the public cached path with spawnRefId, so repeated walks
                        // at the same location and role reuse one pool. No position is passed, so
                        // nuke zones are not consulted.
                        var resolved = lvln != null ? ProcessLevelledNPC(lvln, locationId, null, spawnRefId) : null;
                        if (resolved != null)
                        {
                            // Pick a victim and keep looking at its own template.
                            TemplateID = resolved.DefaultTemplateID;
                            // The rolled NPC becomes the fallback, and its own DefaultTemplateID
                            // continues the walk.
                            lastvalidTemplateID = resolved.FormID;
                        }
                        else
                        {
                            Logging.Write(LogLevel.Important,
                                "NPCDataHelper - LVLN template id {0} resolved to no NPC; breaking.",
                                TemplateID.ToString("X"));
                            TemplateID = lastvalidTemplateID;
                            hasValidTemplateID = true;
                        }
                        break;
                    // Any signature other than NPC_ or LVLN ends the walk on the last loaded NPC.
                    default:
                        Logging.Write(LogLevel.Important,
                            "NPCDataHelper - Unexpected signature {0} for template id {1}; breaking.",
                            rec.Signature, TemplateID.ToString("X"));
                        TemplateID = lastvalidTemplateID;
                        hasValidTemplateID = true;
                        break;
                }
            }
            else
            {
                Logging.Write(LogLevel.Important,
                    "NPCDataHelper - Could not find signature for template id {0}; breaking.",
                    TemplateID.ToString("X"));
                TemplateID = lastvalidTemplateID;
                hasValidTemplateID = true;
            }
            
            // Safety: if the chain reached 0, we're done regardless.
            if (TemplateID == 0)
            {
                hasValidTemplateID = true;
                TemplateID = lastvalidTemplateID;
            }
        }

        // Returns 0 only when no NPC on the chain loaded.
        return TemplateID;
    }

    /// <summary>
    /// Packs the arguments into an NPCDefinition. Fields not set here, such as resourceId,
    /// realCellID, EditorID and parentLocationCell, keep their defaults.
    /// </summary>
    public Actor BuildNPC(uint actorId, uint resourceID, uint spawnMarker, string name, NPCS npc, RACELIST race, NPCS templateNpc, uint location,
        List<oMod> oMods = null, Vector3 position = new(), Vector3 rotation = new(), List<ActorDialog> dialog = null, bool bypassResourceLookup = false, bool skipLoadout = false, bool isUnique = false)
    {
        var definition = new NPCDefinition
        {
            achrID = actorId,
            npcID = resourceID,
            markerID = spawnMarker,
            npc = npc,
            race = race,
            Name = name,
            templateNPC = templateNpc,
            oMods = oMods,
            spawnlocationCell = location,
            dialog = dialog,
            position = position,
            rotation = rotation,
            isUnique = isUnique
        };
        return BuildNPC(definition, bypassResourceLookup, skipLoadout);
    }

    public Actor BuildNPC(NPCDefinition definition, bool bypassResourceLookup = false, bool skipLoadOut = false)
    {
        // Skip building if this actor already exists.
        var existingActor = worldState.ActorManager.GetActor(definition.achrID);
        // An existing actor is returned unchanged, so none of the setup below runs twice for one
        // actor ID.
        if (existingActor != null)
            return existingActor;

        // generateNew stays true only when the lookup is not bypassed, the actor ID is given and
        // no explicit resource ID is set; it is passed to CreateSpawn as lookupResid.
        var generateNew = true;
        var resourceid = 0u;

        if (bypassResourceLookup)
        {
            generateNew = false;

            // When the lookup is bypassed, a missing resource ID is filled from npcID, which then
            // overrides resourceid below.
            if (definition.resourceId == 0)
            {
                definition.resourceId = definition.npcID;
            }
        }

        // Actor ID 0 takes a free ID from the NPC pool, and the resource ID is not looked up.
        if (definition.achrID == 0)
        {
            definition.achrID = worldState.PoolService.GetFreeID(PoolTypes.NPC);
            generateNew = false;
        }

        resourceid = definition.npcID;

        // An explicit resource ID wins over npcID and also turns off the lookup.
        if (definition.resourceId != 0)
        {
            resourceid = definition.resourceId;
            generateNew = false;
        }

        // Data lookups for Appalachia spawns use the real cell.
        var spawnlocationCell = definition.spawnlocationCell;

        // Only template and leveled resolution use realCellID. CreateSpawn below still receives
        // the original spawnlocationCell.
        if (definition.spawnlocationCell == WorldStateService.Appalachia)
        {
            spawnlocationCell = definition.realCellID;
        }

        var position = definition.position;
        // Scaling by π/180 turns a definition rotation in degrees into radians. A spawn marker
        // below replaces both position and rotation with the marker object's values.
        var rotation = definition.rotation * 0.017453292f;

        if (definition.markerID != 0)
        {
            position = worldState.ObjectManager[definition.markerID].Position;
            rotation = worldState.ObjectManager[definition.markerID].Rotation;
        }

        var npcDefinition = worldState.DataService.GetNPCBaseData(definition.npcID);
        NPCObjectModificationModel oModel = default;

        LVLN lvln = default;

        NPCBaseDataModel presetNpcDefinition = default;

        string shortname = "";

        bool usedTemplate;

        if (npcDefinition != null)
        {
            // An LVLN template on the base NPC skips the template walk and is rolled directly in
            // the else branch below.
            lvln = RawLvln(npcDefinition.DefaultTemplateID);
            if (lvln is null)
            {
                presetNpcDefinition = worldState.DataService.GetNPCBaseData(npcDefinition.DefaultTemplateID);

                if (presetNpcDefinition is null)
                {
                    // With no template record the preset is the NPC itself, so usedTemplate later
                    // comes out false.
                    presetNpcDefinition = npcDefinition;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(shortname)) shortname = presetNpcDefinition.ShortName;

                    if (presetNpcDefinition.DefaultTemplateID != 0)
                    {
                        Logging.Write(LogLevel.Verbose,
                            "Found NPC {0} has default template. Looking up {1}", presetNpcDefinition.FormID.ToString(),
                            presetNpcDefinition.DefaultTemplateID.ToString());
                        var lastValidNPC = presetNpcDefinition;
                        // Loop-guard: DefaultTemplateID chains can cycle (A → B → A). Track visited
                        // IDs and break on any repeat so the walk can't spin forever.
                        var walkedIds = new HashSet<uint>();
                        while (presetNpcDefinition != null && presetNpcDefinition.DefaultTemplateID != 0)
                        {
                            if (!walkedIds.Add(presetNpcDefinition.FormID))
                            {
                                Logging.Write(LogLevel.Important,
                                    "NPCDataHelper - BuildNPC template walk cycle at {0}; breaking.",
                                    presetNpcDefinition.FormID.ToString("X"));
                                break;
                            }
                            lastValidNPC = presetNpcDefinition;
                            // The first object-mod data found on the chain is kept; later records
                            // do not override it.
                            var nestedOModelData = worldState.DataService.GetNPCOModDataFilterByCombo(lastValidNPC.FormID, 0);

                            if (nestedOModelData != null && oModel == null)
                            {
                                oModel = nestedOModelData;
                            }

                            var sig = worldState.DataService.GetSignatureByFormID(presetNpcDefinition.DefaultTemplateID);

                            // With no signature nothing changes, so the next pass repeats the same
                            // FormID, fails the walkedIds check and breaks.
                            if (sig is null) continue;

                            switch (sig.Signature)
                            {
                                case WorldSpaceSignature.NPC_:
                                    // Loads the template, then jumps to the end of that template's
                                    // own chain through TemplateHasATemplate. The loop keeps going
                                    // only while the result still has a template.
                                    presetNpcDefinition = worldState.DataService.GetNPCBaseData(presetNpcDefinition.DefaultTemplateID);
                                    presetNpcDefinition = worldState.DataService.GetNPCBaseData(
                                        TemplateHasATemplate(presetNpcDefinition.FormID, spawnlocationCell, definition.achrID));
                                    continue;
                                case WorldSpaceSignature.LVLN:
                                    lvln = RawLvln(presetNpcDefinition.DefaultTemplateID);
                                    // Rolled with the actor ID as the spawn ref, through the
                                    // cached path. A list that resolves to nothing aborts the
                                    // whole build with null.
                                    presetNpcDefinition = ProcessLevelledNPC(lvln, spawnlocationCell, null, definition.achrID);

                                    if (presetNpcDefinition is null) return null;

                                    presetNpcDefinition = worldState.DataService.GetNPCBaseData(
                                        TemplateHasATemplate(presetNpcDefinition.FormID, spawnlocationCell, definition.achrID));
                                    break;
                            }
                        }
                    }
                }
            }
            else
            {
                // The base NPC's own LVLN template is rolled with the same actor-ID spawn ref. The
                // null check that follows refuses the build when this roll comes back empty.
                presetNpcDefinition = ProcessLevelledNPC(lvln, spawnlocationCell, null, definition.achrID);
            }
            
            // Cycle-break / unresolvable template: refuse to build rather than spawn a
            // no-name / level-0 actor.
            if (presetNpcDefinition is null) return null;

            if (presetNpcDefinition is not null)
            {
                // Enum.Parse throws when no NPCS member has this name, so every resolved preset
                // FormID needs a matching member.
                var npc = Enum.Parse<NPCS>("NPC_" + TypeHelpers.ToHex(presetNpcDefinition.FormID));
                definition.templateNPC = npc;

                // The template's race replaces the definition race only when the base NPC inherits
                // Race or Traits; the template NPC is set either way.
                if (npcDefinition.templateFlags.HasFlag(UseTemplateActors.Race) ||
                    npcDefinition.templateFlags.HasFlag(UseTemplateActors.Traits))
                {
                    var templateRace = Enum.Parse<RACELIST>(
                        "RACE_" + TypeHelpers.ToHex(presetNpcDefinition.RaceID));
                    definition.race = templateRace;
                }
            }

        }

        // True only when a distinct template resolved and the base NPC inherits Race or Traits
        // from it; this flag decides which record supplies weapons, stats and loot below.
        usedTemplate = presetNpcDefinition != null && npcDefinition != null &&
                       (presetNpcDefinition.FormID != npcDefinition.FormID) &&
                       (npcDefinition.templateFlags.HasFlag(UseTemplateActors.Race) ||
                        npcDefinition.templateFlags.HasFlag(UseTemplateActors.Traits));

        if (string.IsNullOrWhiteSpace(definition.Name))
        {
            // Trailer actors carry their display name as the last EditorID segment.
            if (definition.EditorID != null &&
                definition.EditorID.StartsWith("76Trailer"))
            {
                // Example: an EditorID of the form X_Y_Z yields the name Z.
                var bag = definition.EditorID.Split("_");
                definition.Name = bag[^1];
            }
            else if (presetNpcDefinition is null)
            {
                // Without a preset, the raw ESM name of the base NPC is used, then the EditorID.
                // Either may be null, which leaves the name empty.
                definition.Name = worldState.ESM.GetRawName(npcDefinition?.FormID ?? 0)
                                  ?? definition.EditorID;
            }
            else
            {
                // The template's name first, then the NPC's own.
                definition.Name =
                    worldState.ESM.GetRawName(presetNpcDefinition.FormID) ??
                    (string.IsNullOrWhiteSpace(presetNpcDefinition.FullName) ? null : presetNpcDefinition.FullName) ??
                    (string.IsNullOrWhiteSpace(presetNpcDefinition.ShortName) ? null : presetNpcDefinition.ShortName) ??
                    worldState.ESM.GetRawName(npcDefinition.FormID) ??
                    (string.IsNullOrWhiteSpace(npcDefinition.ShortName) ? null : npcDefinition.ShortName) ??
                    npcDefinition.EditorId;
            }
        }

        // Uses the resource ID and lookup flag worked out above. Level bounds and the remaining
        // flags are fixed for every actor built here.
        var actor = worldState.CreateSpawn(entityId: definition.achrID, resourceid,
            lookupResid: generateNew,
            position: position,
            name: definition.Name,
            npc: definition.npc,
            null,
            raceindex: definition.race,
            hostilestate: false,
            baseCreature: definition.templateNPC,
            definition.spawnlocationCell,
            rotation,
            0,
            skipLoadout: skipLoadOut,
            isProtected: false,
            playerProtected: false,
            essential: false,
            boss: false,
            animation: 0,
            uikeyword0: definition.uiFlags,
            0,
            0,
            0,
            baseHealth: definition.health,
            reconTargetEnabled: false,
            inCombat: false,
            keepPaused: true,
            definition.Scale,
            levelMin: 5,
            levelMax: 50);

        // Alias packages are stored before setup so they can be queued ahead of the NPC's own
        // packages below.
        if (definition.AliasPackages is { Count: > 0 })
        {
            actor.QuestAliasPackages = definition.AliasPackages;
        }

        // Preserve the owning quest and stage carried by the definition.
        if (definition.OwningQuestFormId != 0)
        {
            actor.OwningQuestFormId = definition.OwningQuestFormId;
            actor.OwningQuestStage = definition.OwningQuestStage;
        }

        // The AI stays disabled through all of the setup below. SetReady and SetEnabled near the
        // end restore it.
        if (actor.AI != null)
        {
            actor.AI.SetDisabled();
            
            var acbs_flags = npcDefinition?.ACBS_Flags ?? 0;
            // An NPC with any of these three ACBS flags is kept from roaming.
            var isvendor = acbs_flags.HasFlag(NPC_ACBS_Flags.Validateitempriceamounts) || acbs_flags.HasFlag(NPC_ACBS_Flags.Basehassewablemesh) || acbs_flags.HasFlag(NPC_ACBS_Flags.Babylonmessagespeakerflag);
            actor.AI.SetCanRoam(!isvendor);
        }

        if (definition.parentLocationCell != 0)
        {
            actor.ParentLocationId = definition.parentLocationCell;
        }

        var race = worldState.DataService.Get<RACE>(actor.RaceFormId);

        // A non-zero unarmed weapon on the race wins. Otherwise the melee weapon comes from the
        // template when usedTemplate is set, else from the base NPC, and 0 means none is added.
        uint UnarmedWeapon = race?.Unarmedweapon is { } raceUnarmed && raceUnarmed != 0
            ? raceUnarmed
            : (usedTemplate ? presetNpcDefinition : npcDefinition)?.MeleeWeaponID ?? 0;

        if (UnarmedWeapon != 0)
        {
            // Checked before adding, so the added weapon's equip argument is true only when the
            // actor had no equipped weapon yet.
            var equipped = actor.Inventory.GetEquippedWeapon().Item2 != null;

            actor.Inventory.SetMeleeId(
                actor.Inventory.AddItem(UnarmedWeapon, false, -2, true, false,
                    ItemTransferReason.ActorSpawnLoadout,
                    worldState.Inventories.BuildDefaultItemInstance(UnarmedWeapon), 1, !equipped));
        }

        Logging.Write(LogLevel.Verbose,
            $"Created NPC {TypeHelpers.ToHex(actor.EntityId)} ({actor.Name}), ResId: {TypeHelpers.ToHex(actor.ResourceId)} at Position {position}, Rotation {rotation}, Location {TypeHelpers.ToHex(actor.LocationId)}");
        
        if (actor != null)
        {
            // Falls back to object-mod data for the NPC, then for the template NPC, when the
            // template walk found none.
            oModel ??= worldState.DataService.GetNPCOModDataFilterByCombo(definition.npc.GetFormID(), 0);
            oModel ??= worldState.DataService.GetNPCOModDataFilterByCombo(definition.templateNPC.GetFormID(), 0);

            if (oModel != null)
            {
                // Built mods replace any oMods passed in the definition.
                definition.oMods = worldState.OMODConstructor.BuildNpcMods(oModel);
            }

            // Extra data is created before instance naming, which may then override the display
            // name.
            CreateExtraDataCore(actor, definition.oMods, definition);
            ApplyInstanceNaming(actor, definition, oModel);
            if (definition.dialog is not null)
            {
                CreateDialogTrigger(actor, definition.dialog);
            }

            actor.ThrottleComponents(false);
        }

        actor.FlagComponent<RemoteServerActorMotionComponent>(0);

        // With a template, that template's record drives stats, loot, perks and properties;
        // otherwise the actor's base type does.
        var getNPC = usedTemplate ? RawNpc(presetNpcDefinition.FormID) : RawNpc(actor.baseNPCType.GetFormID());

        // A scorched spawn reads death items from its scorched sibling NPC_, and its
        // spells too unless that sibling takes its spell list from a template.
        var scorchedVariant = actor.ScorchedVariantFormId != 0 ? RawNpc(actor.ScorchedVariantFormId) : null;

        // The scorched sibling, when present, supplies death items. It also supplies spells unless
        // it takes its spell list from a template.
        var deathItemNPC = scorchedVariant ?? getNPC;
        var spellsNPC = scorchedVariant is not null &&
                        !((UseTemplateActors)(scorchedVariant.Configuration?.Usetemplateactors ?? 0)).HasFlag(UseTemplateActors.SpellList)
            ? scorchedVariant
            : getNPC;
        // The base NPC's own record, falling back to getNPC, used for any data the template flags
        // say the base does not inherit.
        var behaviorFormNPC = usedTemplate ? RawNpc(npcDefinition.FormID) ?? getNPC : getNPC;
        // Keywords and AI packages come from the base NPC when it does not inherit Keywords or
        // AIData; otherwise they come from getNPC.
        var keywordsNPC = usedTemplate && !npcDefinition.templateFlags.HasFlag(UseTemplateActors.Keywords) ? behaviorFormNPC : getNPC;
        var aiNPC = usedTemplate && !npcDefinition.templateFlags.HasFlag(UseTemplateActors.AIData) ? behaviorFormNPC : getNPC;

        // Without a record, none of the stat, loot, package, keyword or effect setup runs, and
        // health comes from the definition in the else branch.
        if (getNPC != null)
        {
            // A leveled-creature stats override takes precedence, then the base NPC's record, then
            // getNPC.
            var statwait = actor.GetComponent<ActorCoreSnapshotComponent>()?.ExtraData_LeveledCreatures?.StatsCreature ?? default;
            var trueNPC = (statwait != 0 ? RawNpc(statwait.GetFormID())
                : npcDefinition is null ? null : RawNpc(npcDefinition.FormID)) ?? getNPC;

            if (trueNPC.Configuration is { } config)
            {
                // Combat level is resolved from the location's spawn level and the stats owner's
                // level configuration, before health so the curve can use it.
                actor.CombatLevel = Actor.ResolveNpcLevel(
                    worldState.GetSpawnLevelForLocation(actor.LocationId),
                    config.Ifflag7pclevelmultissetmultiplybny1000,
                    ((NPC_ACBS_Flags)(int)config.Flags).HasFlag(NPC_ACBS_Flags.Calculateforeachitemintheextrams),
                    config.Calcminlevel, config.Calcmaxlevel);
            }

            // Health from the resolved stats owner, replaced by its health curve
            // at the combat level when one is set.
            float resolvedHealth = trueNPC.Dnam?.Basehealth ?? 0;
            // The curve value replaces the base health only when it is finite and positive;
            // otherwise the base health stays.
            if (trueNPC.Healthcurvetable is var hcurve && hcurve != 0)
            {
                var ctbl = worldState.FetchCurveTable(hcurve);
                if (ctbl is not null)
                {
                    var leveled = (float)ctbl.GetInterpolatedPointForLevel(actor.CombatLevel);
                    if (float.IsFinite(leveled) && leveled > 0f)
                        resolvedHealth = leveled;
                }
            }
            // Example: base health 100, epic rank 2 and difficulty multiplier 1 give 100 × (1 +
            // 0.5 × 2) × 1 = 200. Zero or negative health leaves the spawn health unchanged.
            if (resolvedHealth > 0)
            {
                var healthRank = actor.GetComponent<ActorCoreSnapshotComponent>()?.EpicRank ?? 0;
                actor.SetMaxHealth(
                    resolvedHealth * (1f + 0.5f * healthRank) *
                    worldState.Difficulty.AiHealthMult,
                    "InitHealth from resolved stats owner");
            }

            // The handler captures deathItemNPC and getNPC from this build; its parameter is the
            // actor that died.
            actor.OnDeath += actor =>
            {
                // Babylon-driven actors handle their own loot.
                if (actor.AI?.Babylon is not null)
                    return;
                var getEquippedWeapon = actor.Inventory.GetEquippedWeapon();
                uint itemFormId = getEquippedWeapon.Item1?.ItemFormID ?? 0;
                var weaponExtraData = getEquippedWeapon.Item1?.ExtraDataList;
                // Death loot and legendary drops use at least level 1, even for an actor whose
                // combat level is 0.
                var victimLevel = Math.Max(1, actor.CombatLevel);
                if (deathItemNPC.Deathitem != 0)
                {
                    var sig = worldState.DataService.GetSignatureByFormID(deathItemNPC.Deathitem);
                    if (sig is not null)
                    {
                        // A leveled item list is rolled at the victim's level; any other form is
                        // added as one item.
                        if (sig.Signature == WorldSpaceSignature.LVLI)
                        {
                            var leveledList = worldState.DataService.Get<LVLI>(deathItemNPC.Deathitem);
                            // death loot uses the victim's level
                            worldState.Inventories.ProcessLeveledItemList(leveledList, actor.EntityId, victimLevel, false, 1f, actor);
                        }
                        else
                        {
                            actor.Inventory.AddItem(deathItemNPC.Deathitem, false, -2, true, false,
                                ItemTransferReason.ActorSpawnLoadout, null, 1, false);
                        }
                    }
                }

                // Stars come from the template or base record, not the scorched sibling. The
                // legendary drop is built around the equipped weapon's form and extra data, or
                // form 0 when nothing is equipped.
                int stars = RollLegendaryStars(actor, getNPC);
                if (stars > 0)
                    worldState.Inventories.DropLegendaryWeapon(actor.EntityId, itemFormId, weaponExtraData, stars,
                        victimLevel);
            };
            

            // Alias packages first, then the NPC's own packages.
            if (actor.AI != null)
            {
                // Alias packages come first, then the AI record's packages. The combined list is
                // stored on the actor and each package goes to the handler in that order.
                var packages = new List<uint>();

                if (actor.QuestAliasPackages != null)
                {
                    packages.AddRange(actor.QuestAliasPackages);
                }

                packages.AddRange(aiNPC.Packages);

                if (packages.Count != 0)
                {
                    actor.SpawnPackages = packages;
                    foreach (var package in packages)
                        actor.AI.PackageHandler(actor, package);
                }
            }

            // Every perk is applied first, then ApplyPerks runs once to commit them.
            if (getNPC.Perks.Count != 0)
            {
                foreach (var perk in getNPC.Perks)
                {
                    worldState.PerkHandler.ApplyPerk(actor, perk.Key);
                }

                actor.ApplyPerks();
            }

            // The current actor value is read only to learn its storage type. Short and byte
            // values are truncated by the casts, a boolean is true for any value above 0, and
            // other types are skipped.
            if (getNPC.Properties.Count != 0)
            {
                foreach (var property in getNPC.Properties)
                {
                    var value = actor.GetActorValue(property.Actorvalue);
                    switch (value.ComponentValueType)
                    {
                        case ActorValueComponentValueType.Float:
                            actor.SetActorValue(property.Actorvalue, property.Value, false);
                            break;
                        case ActorValueComponentValueType.Short:
                            actor.SetActorValue(property.Actorvalue, 0f, false, 0, 0, 0, (short)property.Value);
                            break;
                        case ActorValueComponentValueType.Boolean:
                            actor.SetActorValue(property.Actorvalue, 0, property.Value > 0, 0, 0, 0, 0);
                            break;
                        case ActorValueComponentValueType.Byte:
                            actor.SetActorValue(property.Actorvalue, (byte)property.Value, false, 0, 0, 0, 0);
                            break;
                    }
                }
            }

            // UI keywords start from the keyword source chosen above, and race keywords are then
            // added to them.
            var uiKeywords = ActorUiKeywords.Build(keywordsNPC.Keywordslist?.Keywords);

            // Race keywords add to the NPC's own UI keywords.
            ActorUiKeywords.Apply(uiKeywords, worldState.DataService.GetRawKeywords(actor.RaceFormId));

            actor.UpdateComponent<ActorCoreSnapshotComponent>(item => item.UiKeyWordFlags = uiKeywords);
            
            // Racial defaults are applied after packages, perks and actor values.
            actor.AI?.ApplyRacialDefaultValues();

            // NPC actor effects.
            foreach (var spel in spellsNPC.Actoreffect ?? [])
            {
                worldState.PerkHandler.ApplyMagicEffectsFromSPEL(actor, spel, null, 1);
            }

            // Generic race effects (from RACE.sfax)
            if (race != null)
            {
                // Race effects are applied after the NPC's own effects.
                if (race.Actoreffect.Count != 0)
                {
                    foreach (var spid in race.Actoreffect)
                    {
                        worldState.PerkHandler.ApplyMagicEffectsFromSPEL(actor, spid, null, 1);
                    }
                }

                // Unique actors do not get a random racial weapon.
                actor.AI?.ApplyRacialValues(race, equipRandomWeapon: !definition.isUnique, getNPC);
            }

            // Marks the AI ready once every setup step has run; it is enabled after the final
            // naming and quest steps.
            actor.AI?.SetReady();

            // Make sure the actor carries a text display extra data entry.
            var getExtraDataCore = actor.GetComponent<ExtraDataCoreSnapshotComponent>();

            // When the component is missing it is enabled and fetched again; if it is still null,
            // the text display step is skipped.
            if (getExtraDataCore is null)
            {
                actor.EnableComponent<ExtraDataCoreSnapshotComponent>();
                getExtraDataCore = actor.GetComponent<ExtraDataCoreSnapshotComponent>();
            }

            if (getExtraDataCore is not null)
            {
                var getExtraDataList = getExtraDataCore.DataObjectList;

                if (getExtraDataList is not null)
                {
                    // Added only when absent. The update then hands every entry in the list to
                    // AddExtraDatas, not just the new one.
                    if (!getExtraDataList.ContainsKey(ExtraData.TextDisplayData))
                    {
                        getExtraDataList.Add(ExtraData.TextDisplayData,
                            new ExtraDataTextDisplayData
                            {
                                MessageFormIndex1 = 0,
                                EntityID = actor.EntityId,
                                StreamingDataSequenceNumber = 0,
                                QuestFormIndex = 0,
                                MessageFormIndex2 = 0,
                                QuestInstanceId = 0,
                                ResetOverrideName = false,
                                ServerHandle = uint.MaxValue,
                                ItemName = "",
                                CustomID = 0,
                                ExtraDataType = ExtraData.TextDisplayData
                            });

                        // need to save this as an extra data to this actor
                        actor.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
                        {
                            item.AddExtraDatas(getExtraDataList.Values.ToList());
                        });
                    }
                }
            }

        }
        else
        {
            // Without a stats record, the definition's health is used as is.
            actor.SetHealth(definition.health, "InitHealth");
        }
       

        actor.CanActivate = true;

        // A positive epic rank renames the actor after any instance naming, since this runs later.
        int epicRank = actor.GetComponent<ActorCoreSnapshotComponent>()?.EpicRank ?? 0;

        if (epicRank > 0)
        {
            Papyrus.Scripts.EpicCreaturesScript.ApplyName(actor, worldState, epicRank);
        }

        QuestsContainer.TW009.ConfigureHostActor(actor, definition.npcID);

        // The final step, so the AI starts only with the actor fully configured.
        actor.AI?.SetEnabled();

        return actor;
    }

    /// <summary>
    /// Applies two fixed effects, each cast by the actor on itself, and marks its weapon as drawn.
    /// </summary>
    public void ApplyHandyEffects(Actor actor)
    {
        worldState.EffectsManager.ActiveEffect(0x2B4DB, 0x2B4DC, actor.EntityId, actor.EntityId, 0, uint.MaxValue, CastingSource.Other);
        worldState.EffectsManager.ActiveEffect(0x2866B, 0x22B6F0, actor.EntityId, actor.EntityId, 0, uint.MaxValue, CastingSource.Other);
        
        actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
            item.BehaviorComponent.WeaponDrawn = true); // sets unholsteredIdleState
    }
    
    /// <summary>
    /// Applies an instance name to the actor when its NPC, or else its template NPC,
    /// carries an instance naming rule. The rule is evaluated against the rule host's
    /// keywords, the race keywords and the keywords added by the NPC's object mods.
    /// The resulting name replaces the definition name and the actor's display name.
    /// </summary>
    private void ApplyInstanceNaming(Actor actor, NPCDefinition definition, NPCObjectModificationModel? omods)
    {
        // An empty or whitespace name means there is no name to transform, so nothing changes.
        if (actor == null || string.IsNullOrWhiteSpace(definition?.Name))
            return;

        // The rule host is the NPC when it has a naming rule, else the template NPC; with neither,
        // the actor keeps its name.
        var ruleHostId = definition.npc.GetFormID();
        // Use the NPC's own naming rule, else its template's.
        if (worldState.DataService.GetInstanceNamingRule(ruleHostId) == 0)
        {
            ruleHostId = definition.templateNPC.GetFormID();
            if (worldState.DataService.GetInstanceNamingRule(ruleHostId) == 0)
                return;
        }

        // Keyword set: rule host keywords, race keywords and OMOD keyword properties.
        var refKws = new HashSet<uint>(worldState.DataService.GetRawKeywords(ruleHostId));
        // Race keywords and object-mod keyword properties join the host's keywords; the set drops
        // duplicates.
        foreach (var k in worldState.DataService.GetRawKeywords(actor.RaceFormId))
            refKws.Add(k);
        foreach (var mod in omods?.ObjectModifications ?? [])
        {
            var omod = worldState.DataService.Get<OMOD>(mod.OModID);
            foreach (var p in omod?.Data?.Properties ?? [])
            {
                if (p.ActorProperty == OMOD.ActorProperties.Keywords && p.Value1FormID != 0)
                    refKws.Add(p.Value1FormID);
            }
        }

        // An empty result or an unchanged name leaves both the definition and the actor untouched.
        var candidate = worldState.DataService.BuildInstanceName(ruleHostId, definition.Name, refKws);
        if (string.IsNullOrEmpty(candidate) || candidate == definition.Name)
            return;

        Logging.Write(LogLevel.Verbose, "Instance naming: actor {0} '{1}' -> '{2}'",
            TypeHelpers.ToHex(actor.EntityId), definition.Name, candidate);

        // Both are updated, so later steps that read definition.Name see the instance name.
        definition.Name = candidate;
        actor.SetDisplayNameOverride(candidate);
    }


    /// <summary>
    /// Empty or null dialog lists create no timer.
    /// </summary>
    public void CreateDialogTrigger(Actor npcActor, List<ActorDialog> dialog)
    {
        if (dialog is null || dialog.Count == 0) return;
        // The callback receives its own timer ID and deletes that timer once the actor is dead.
        // Each run picks one random dialog and plays the same line to every nearby peer.
        worldState.TimerService.CreateTimer(5, id =>
        {
            var selectedDialog = TypeHelpers.Random(dialog);

            foreach (var peer in worldState.ActorManager.GetPeers())
            {
                // Only peers whose active actor is closer than 250 to the NPC hear the line.
                if (Vector3.Distance(npcActor.Position, peer.ActiveActor.Position) < 250f)
                {
                    worldState.DialogueManager.PlayDialog(selectedDialog.DialogID, npcActor.EntityId,
                        peer.ActiveActor);
                }
            }

            // Checked after playing, so the run during which the actor is dead still plays before
            // the timer is deleted.
            if (npcActor.GetActorLifeState() == ActorLifeState.Dead)
            {
                worldState.TimerService.Delete(id);
            }
        });
    }

    /// <summary>
    /// SpawnRefId feeds condition data. LocationLctnId and RoleKey are part of the pool cache key.
    /// </summary>
    private readonly record struct SpawnPlacement(uint SpawnRefId, uint LocationLctnId, int RoleKey);
}
