/*
 * Starts and runs a public event for one quest record. Init reads the QUST record and picks up
 * radii and a root alias from its distance-check script. It then seeds the opening objectives and
 * start stage, picks a root reference through a fixed chain of fallbacks, spawns that root,
 * registers the event and starts a shared StoryTeller session. Later joins reuse that session, or
 * create it if Init stopped early, then push the HUD and opening objectives and mark the player's
 * core snapshot as inside the root's bounds. Subclass hooks run in order: ConfigurePublicEvent,
 * OnPublicEventStarted, then OnStoryTellerJoined once per new participant.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// Shared public-event runtime for quests whose gameplay lives outside EventQuestBase.
///
/// The adapter owns the scaffolding common to DefaultContainers-style quests:
/// root marker selection, instance allocation, event HUD/timer, StoryTeller
/// membership and late joins. Subclasses own only their quest-specific
/// world state and participant mechanics.
/// </summary>
public abstract class GenericPublicEventQuest : EventQuestBase
{
    /// <summary>
    /// 18,000,000 ms is five hours; the same value is passed as the StoryTeller duration, the HUD
    /// timer and the objective batch duration.
    /// </summary>
    private const uint EventDurationMs = 18000000u;

    /// <summary>
    /// Set by Init, or lazily by the first join when Init returned before starting the event.
    /// </summary>
    private StoryTellerPublicEvent? story;
    /// <summary>
    /// Lowest objective index in the QUST record; 0 means there is none, and OpeningObjectives then
    /// yields an empty set.
    /// </summary>
    private short firstObjective;
    /// <summary>
    /// Placed reference resolved from the script's Alias_DistanceCheck property; 0 when absent. It
    /// is consulted only after TriggerRefId when choosing the root.
    /// </summary>
    private uint distanceCheckRoot;
    /// <summary>
    /// Defaults to true and is overridden by the script's RemoveActivePlayers. When false, the
    /// marker's exit radius is written as 0 and ExitRadius becomes -1.
    /// </summary>
    private bool removePlayersAtDistance = true;

    protected abstract Quests GenericQuestIndex { get; }
    protected abstract uint GenericQuestFormId { get; }
    protected StoryTellerPublicEvent? SharedStory => story;
    protected virtual bool ExternallyDriven => false;
    /// <summary>
    /// Used three times: in Init to seed currentObjective, on each join to send objectives, and in
    /// the start log line.
    /// </summary>
    protected virtual IReadOnlyCollection<short> OpeningObjectives =>
        firstObjective != 0 ? new[] { firstObjective } : Array.Empty<short>();

    /// <summary>
    /// Runs after the shared default QUST baseline and before the public event is started.
    /// </summary>
    protected virtual void ConfigurePublicEvent()
    {
    }

    /// <summary>
    /// Runs after the event is visible and StoryTeller has been initialized.
    /// </summary>
    protected virtual void OnPublicEventStarted()
    {
    }

    /// <summary>
    /// Runs after a connected player has joined this quest's StoryTeller.
    /// </summary>
    protected virtual void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
    }

    public override void Init()
    {
        // Subclass identity is copied into the base fields first; every later step of Init reads
        // questIndex and questFormID.
        questIndex = GenericQuestIndex;
        questFormID = GenericQuestFormId;
        base.Init();

        // If ESM is null or the lookup returns nothing, the existing getQuest is kept.
        getQuest = worldState.ESM?.GetRawTyped<QUST>(questFormID, "QUST") ?? getQuest;
        // Objectives with indexes 30, 10 and 20 give 10; a null quest or no objectives gives 0.
        firstObjective = (short)(getQuest?.Objectives?.OrderBy(o => o.Index).FirstOrDefault()?.Index ?? 0);
        // Must run before root resolution and before the 5000 defaults below, since it sets
        // distanceCheckRoot and both radii.
        ApplyAddPlayersDistanceCheck(getQuest);
        // Runs after the first objective is known and before objectives are seeded, so an
        // overridden OpeningObjectives can depend on this configuration.
        ConfigurePublicEvent();

        foreach (var objective in OpeningObjectives)
        {
            // Zero objectives and ones already present are skipped, so re-seeding never duplicates
            // entries.
            if (objective != 0 && !currentObjective.Contains(objective))
                currentObjective.Add(objective);
        }
        if (!currentStage.Contains(startStage))
            currentStage.Add(startStage);

        qpRoot = ResolvePublicEventRoot(getQuest);
        ApplyEventRootRadiusOverride(qpRoot);
        // A nonpositive radius becomes 5000, so a quest with no distance-check script gets 5000
        // for both entry and exit.
        EntryRadius = EntryRadius <= 0f ? 5000f : EntryRadius;
        ExitRadius = ExitRadius <= 0f ? 5000f : ExitRadius;
        var rootEntity = SpawnRootMarker(qpRoot);
        // With no spawned root the event is never registered: IsRunning stays unset and story
        // stays null until a join creates it.
        if (rootEntity is null)
        {
            Logging.Write(LogLevel.tempdev, $"{GetType().Name}: unable to start generic public event; no positioned root marker was resolved.");
            return;
        }

        // The entry radius is cast to uint, which drops any fraction (2500.7 becomes 2500).
        worldState.EventQuestManager.PublicEvent(
            questFormID,
            questIndex,
            rootEntity.EntityId,
            true,
            startStage,
            [startStage],
            false,
            false,
            new List<NetworkQuestComponent.Widget>(),
            (uint)EntryRadius,
            true);

        // An exit radius of 0 disables exits when players are not removed at distance.
        if (worldState.QuestManager.PublicEventQuestsRootMarkers.TryGetValue(questIndex, out var markerData))
        {
            // The root marker entry, when present, gets the final radii after registration.
            markerData.rootMarkerEnterRadius = (uint)EntryRadius;
            markerData.rootMarkerExitRadius = removePlayersAtDistance ? (uint)ExitRadius : 0U;
            if (!removePlayersAtDistance)
                ExitRadius = -1f;
        }

        // The instance id comes from the event just registered and is reused for StoryTeller and
        // player snapshots.
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        // TryAdd leaves any existing entry for this quest index in place.
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
        story = worldState.StoryTellers.StartPublicEvent(questIndex, questFormID, instanceid, startStage, EventDurationMs, ExternallyDriven);
        IsRunning = true;
        // The tick with 0 runs only after IsRunning is set, before the subclass start hook.
        base.Tick(0);
        OnPublicEventStarted();
        Logging.Write(LogLevel.tempdev,
            $"{GetType().Name}: generic public event started root 0x{qpRoot:X8}, instance 0x{instanceid:X8}, stage {startStage}, objective(s) {string.Join(",", OpeningObjectives)}.");
    }

    public override void ActorJoinQuest(Server76.Logic.NetworkHandling.AccountSession? session)
    {
        if (session?.ActiveActor == null)
            return;

        // Membership is read before the base call, so a repeat join still goes through the base
        // but skips the StoryTeller setup, HUD and objective sends below.
        var hadJoined = joinedPlayers.Contains(session.ActiveActor.EntityId);
        base.ActorJoinQuest(session);
        if (hadJoined)
            return;

        // Reuses this event's StoryTeller, else an existing one for the quest index, else starts
        // one. The instance id falls back to the field when the manager has no entry.
        story ??= worldState.StoryTellers.GetPublicEvent(questIndex)
            ?? worldState.StoryTellers.StartPublicEvent(questIndex, questFormID, worldState.EventQuestManager[questIndex]?.QuestInstanceId ?? instanceid, startStage, EventDurationMs, ExternallyDriven);

        var storyteller = story.Join(session);
        // A failed StoryTeller join skips the hook and the snapshot update.
        if (storyteller is null)
            return;

        ushort stage = story.CurrentStage;
        // The HUD shows the story's current stage, not startStage, so late joiners see the stage
        // actually reached.
        storyteller.RefreshHud(stage, EventDurationMs);
        foreach (var objective in OpeningObjectives)
        {
            // Each nonzero opening objective goes out as its own batch, with the objective listed
            // twice alongside the fixed codes and states shown.
            if (objective != 0)
                storyteller.SetObjectiveBatch(
                    new List<short> { 4, 1 },
                    new List<short> { objective, objective },
                    states: new List<short> { 1, 1 },
                    0,
                    true,
                    EventDurationMs);
        }
        OnStoryTellerJoined(storyteller);

        // Marks the joiner as inside this event's root bounds, using the root, instance and entry
        // radius chosen in Init.
        session.ActiveActor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(core =>
        {
            core.ClosestQPRootID = qpRoot;
            core.ClosestQPRootQuestID = questFormID;
            core.ClosestQPRootQuestInstanceID = instanceid;
            core.ClosestQPServerTimeMS = worldState.Timestamp;
            core.ClosestQPRootActivityRadius = (uint)EntryRadius;
            core.IsInClosestQPBounds = true;
            core.IsQPOutOfBounds = false;
        });
    }

    public override void ActorExitQuest(Server76.Logic.NetworkHandling.AccountSession? session)
    {
        // The StoryTeller is left before the base exit runs; a null session or story is tolerated
        // here.
        story?.Leave(session?.ActiveActor);
        base.ActorExitQuest(session);
    }

    public override void HandleActivation(
        TesObject tesObject,
        Server76.Logic.World.Classes.Actor? interactingActor = null)
    {
        if (tesObject == null)
            return;

        // StoryTeller is notified before the base activation handling.
        story?.NotifyActivated(tesObject.EntityId, interactingActor);
        base.HandleActivation(tesObject, interactingActor);
    }

    /// <summary>
    /// Fallback order is the explicit trigger ref, the distance-check root, named alias hints,
    /// objective target aliases, location markers and finally any alias. Each candidate must pass
    /// EnsurePlacedReference, and 0 means nothing resolved.
    /// </summary>
    protected virtual uint ResolvePublicEventRoot(QUST? quest)
    {
        if (quest is null)
            return 0;

        var explicitRoot = EnsurePlacedReference(TriggerRefId);
        if (explicitRoot != 0)
            return explicitRoot;

        if (distanceCheckRoot != 0)
            return distanceCheckRoot;

        // Alias name to form map; unnamed aliases and those that resolve to 0 are absent.
        var refAliases = ResolveRefAliases(quest);

        foreach (var hint in new[] { "AddPlayersMarker", "EventCenter", "ActivityCenter", "CenterMarker", "Root", "Start", "QuestGiver" })
        {
            // The first key containing the hint in dictionary order is the only one tried.
            // "EventCenterMarker" matches the "EventCenter" hint before "CenterMarker" is reached.
            var alias = refAliases.FirstOrDefault(kv => kv.Key.Contains(hint, StringComparison.OrdinalIgnoreCase));
            // A matching hint ends the search only when EnsurePlacedReference yields a placed
            // reference; otherwise later hints and fallbacks are tried.
            if (alias.Value != 0 && EnsurePlacedReference(alias.Value) is var hintRoot and not 0)
                return hintRoot;
        }

        // Objective target aliases, lowest objective first.
        foreach (var aliasId in quest.Objectives
            .OrderBy(o => o.Index)
            .SelectMany(o => o.Targets)
            .Where(t => t.Alias >= 0)
            .Select(t => (uint)t.Alias))
        {
            // Target alias ids map to names, then to forms; aliases missing from the resolved map
            // are skipped.
            var refAlias = quest.RefAliases.FirstOrDefault(a => a.Id == aliasId);
            if (refAlias is not null && refAliases.TryGetValue(refAlias.Name, out var aliasForm))
            {
                aliasForm = EnsurePlacedReference(aliasForm);
                if (aliasForm != 0)
                    return aliasForm;
            }
        }

        foreach (var candidate in CandidateLocations(quest))
        {
            // Each location contributes its world marker, or failing that its first child marker
            // of any type.
            var lctnRoot = ResolveLocationMapMarker(candidate);
            lctnRoot = EnsurePlacedReference(lctnRoot);
            if (lctnRoot != 0)
                return lctnRoot;
        }

        // Last resort: the first alias in dictionary order that yields a placed reference.
        foreach (var aliasForm in refAliases.Values)
        {
            var form = EnsurePlacedReference(aliasForm);
            if (form != 0)
                return form;
        }

        return 0;
    }

    /// <summary>
    /// Loads DefaultQuestAddPlayersDistanceCheck and resolves its distance-check alias. The
    /// add distance also serves as Exit unless a remove distance is set.
    /// </summary>
    private void ApplyAddPlayersDistanceCheck(QUST? quest)
    {
        // The script name match ignores case; with no matching script or no properties, radii and
        // removal stay at their defaults.
        var script = quest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(value =>
            string.Equals(value.Scriptname, "DefaultQuestAddPlayersDistanceCheck", StringComparison.OrdinalIgnoreCase));
        if (script?.Properties is null)
            return;

        var enter = FloatProperty(script, "DistanceToAddPlayers");
        var exit = FloatProperty(script, "DistanceToRemovePlayers");
        // With add 3000 and remove 0, both radii become 3000. With add 0 and remove 4000, only
        // exit changes.
        if (enter > 0)
            EntryRadius = enter;
        if (exit > 0)
            ExitRadius = exit;
        else if (enter > 0)
            ExitRadius = enter;
        removePlayersAtDistance = BoolProperty(script, "RemoveActivePlayers", true);

        // -1 means the property is absent or has no object data.
        var aliasId = AliasProperty(script, "Alias_DistanceCheck");
        if (aliasId < 0)
            return;

        // The null-forgiving operator holds because a found script implies a non-null quest.
        var alias = quest!.RefAliases?.FirstOrDefault(value => value.Id == (uint)aliasId);
        if (alias is null)
            return;

        distanceCheckRoot = ResolveAliasReference(alias, quest);
        if (distanceCheckRoot != 0)
        {
            Logging.Write(LogLevel.tempdev,
                $"{GetType().Name}: DefaultQuestAddPlayersDistanceCheck resolved alias {aliasId} ({alias.Name}) to root 0x{distanceCheckRoot:X8}; radii {EntryRadius:0}/{ExitRadius:0}.");
        }
    }

    /// <summary>
    /// Resolves an alias to a placed reference, either directly or through the
    /// reference of its location alias.
    /// </summary>
    private uint ResolveAliasReference(RefAlias alias, QUST quest)
    {
        // A non-null ForcedReference wins even when it is 0, in which case the location path below
        // is tried.
        var form = alias.ForcedReference ?? alias.UniqueActor ?? 0U;
        if (form == 0 && alias.AliasReference is int locationAlias and >= 0 && alias.AliasLocationRefType is uint refType and not 0)
        {
            var location = quest.LocAliases?.FirstOrDefault(value => value.Id == (uint)locationAlias)?.SpecificLocation ?? 0;
            form = location == 0 ? 0 : ResolveLocationRef(location, refType);
        }
        return EnsurePlacedReference(form);
    }

    /// <summary>
    /// Matches both property type and name, ignoring case. A missing float reads as 0, which
    /// callers treat as unset.
    /// </summary>
    private static float FloatProperty(ScriptStruct script, string name)
        => script.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Float && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.FloatData ?? 0f;

    private static bool BoolProperty(ScriptStruct script, string name, bool fallback)
        => script.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Bool && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.BooleanData ?? fallback;

    private static int AliasProperty(ScriptStruct script, string name)
        => script.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Object && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.Alias ?? -1;

    /// <summary>
    /// Lazily yields the start location, then the map location, then distinct alias locations; a
    /// form can repeat across these groups.
    /// </summary>
    private IEnumerable<uint> CandidateLocations(QUST quest)
    {
        if (quest.QSLC_StartLocation is { } startLocation and not 0)
            yield return startLocation;
        if (quest.LNAM_Location is { } mapLocation and not 0)
            yield return mapLocation;

        foreach (var loc in quest.LocAliases.Select(a => a.SpecificLocation ?? 0 ).Where(v => v != 0).Distinct())
            yield return loc;
    }

    private Dictionary<string, uint> ResolveRefAliases(QUST quest)
    {
        var result = new Dictionary<string, uint>();
        // ToDictionary throws if two location aliases share an id.
        var locationAliases = quest.LocAliases
            .Where(a => (a.SpecificLocation ?? 0) != 0)
            .ToDictionary(a => a.Id, a => a.SpecificLocation!.Value);

        foreach (var alias in quest.RefAliases)
        {
            if (string.IsNullOrWhiteSpace(alias.Name))
                continue;

            // Prefer an explicit reference, then the reference of the alias's location.
            var form = alias.ForcedReference is uint forced and not 0 ? forced : alias.UniqueActor ?? 0U;
            if (form == 0 && alias.AliasReference is int locationAlias and >= 0
                && alias.AliasLocationRefType is uint refType and not 0
                && locationAliases.TryGetValue((uint)locationAlias, out var location))
            {
                form = ResolveLocationRef(location, refType);
            }

            if (form != 0)
                result[alias.Name] = form;
        }
        return result;
    }

    private uint ResolveLocationRef(uint locationForm, uint refType)
    {
        // The raw ESM record is preferred; the data service is tried only when ESM is null or has
        // no such LCTN.
        var location = worldState.ESM?.GetRawTyped<LCTN>(locationForm, "LCTN")
            ?? worldState.DataService?.Get<LCTN>(locationForm);
        if (location is null)
            return 0;

        foreach (var table in new[] { location.Locationcellstaticreferences, location.Actorcellstaticreferences, location.Referencecellstaticreferences })
        {
            if (table is null)
                continue;
            // Only a child reference of the requested reference type qualifies.
            foreach (var childRef in table)
            {
                // Tables are scanned in the listed order, and the first matching child with a
                // nonzero marker wins.
                if (childRef.Locationreferencetype == refType && childRef.Marker != 0)
                    return childRef.Marker;
            }
        }
        // Fall back to the location's world marker.
        return location.Worldlocationmarkerref;
    }

    private uint ResolveLocationMapMarker(uint locationForm)
    {
        var location = worldState.ESM?.GetRawTyped<LCTN>(locationForm, "LCTN")
            ?? worldState.DataService?.Get<LCTN>(locationForm);
        if (location is null)
            return 0;
        // Unlike ResolveLocationRef, the world marker comes first and child markers of any type
        // count.
        if (location.Worldlocationmarkerref != 0)
            return location.Worldlocationmarkerref;
        foreach (var table in new[] { location.Locationcellstaticreferences, location.Actorcellstaticreferences, location.Referencecellstaticreferences })
        {
            if (table is null)
                continue;
            foreach (var childRef in table)
            {
                if (childRef.Marker != 0)
                    return childRef.Marker;
            }
        }
        return 0;
    }

    protected uint EnsurePlacedReference(uint form)
    {
        if (form == 0)
            return 0;
        // A form already known as a placed reference is returned unchanged. Otherwise it is
        // treated as a base object.
        if (worldState.DataService.Get<REFR>(form) is not null || worldState.ESM?.GetRawForm(form) is TESObjectREFR)
            return form;

        // Otherwise use a placed ref of the same base object, if one exists.
        return worldState.ESM?.GetRawReferencesByBase(form)?.FirstOrDefault()?.FormId ?? 0;
    }

    /// <summary>
    /// Prefers the data-service reference, then spawns from the raw ESM reference using its base
    /// object, scale, rotation and position. It returns null when neither exists or the form is 0.
    /// </summary>
    protected TesObject? SpawnRootMarker(uint markerForm)
    {
        if (markerForm == 0)
            return null;

        var refr = worldState.DataService.Get<REFR>(markerForm);
        if (refr is not null)
            return worldState.ObjectManager.SpawnPlacedRef(refr, WorldStateService.Appalachia);

        if (worldState.ESM?.GetRawForm(markerForm) is TESObjectREFR raw)
        {
            return worldState.ObjectManager.CreateAndSpawnObject(
                markerForm,
                0,
                raw.BaseObjectFormId,
                scale: raw.Scale,
                raw.RotationDegrees,
                raw.Position,
                WorldStateService.Appalachia,
                1,
                0);
        }
        return null;
    }
}
