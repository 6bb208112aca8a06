using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers.Cells;
using Server76.Logic.Data.Snapshots.Messages;


namespace Server76.Logic.World.Managers;

public class FastTravelManager
{
    private readonly WorldStateService world;

    private const float FastTravelDelaySeconds = 3f;
    private const float DefaultContestedFastTravelDelay = 15f;
    private const uint CharGenLocationsFormList = 3564480u;
    private const uint FastTravelCostCurveDfob = 3662336u;
    private const uint FastTravelCostMultCurveDfob = 5585902u;
    private const uint TravelAgentPerkFormID = 3924748u;
    private const int EntryPointModFastTravelCost = 183;
    private const double FastTravelInterruptPollSeconds = 0.5;

    private static uint Appalachia => WorldStateService.Appalachia;
    private uint Timestamp => world.Timestamp;
    private ESMDataService DataService => world.DataService;
    private NetworkQueueManager QueueService => world.QueueService;
    private InventorySystem Inventories => world.Inventories;
    private ObjectManager ObjectManager => world.ObjectManager;
    private ActorManager ActorManager => world.ActorManager;
    private CellManager CellManager => world.CellManager;
    private TimerManager TimerService => world.TimerService;
    private QuestManager QuestManager => world.QuestManager;
    private ChallengeManager ChallengeManager => world.ChallengeManager;
    private PerkHandler PerkHandler => world.PerkHandler;
    private StoryManager StoryManager => world.StoryManager;
    private ESMService ESM => world.ESM;
    private WorldTypes WorldType => world.WorldType;
    private BabylonManager BabylonManager => world.BabylonManager;
    private TeamManager TeamManager => world.TeamManager;
    private WorkshopNetworkManager WorkshopNetManager => world.WorkshopNetManager;
    private EventQuestManager EventQuestManager => world.EventQuestManager;

    // Fast travel is free when the player is taken to a public event (enterEvent > 0)
    // and when traveling to one specific map marker. Everything else is paid from the
    // player's caps.
    internal static bool IsFreeDestination(uint mapMarkerId, uint eventInstanceId)
    {
        return eventInstanceId != 0 || mapMarkerId == 725073u;
    }

    // While a hostile actor is within detection range, fast travel waits for the
    // contested delay (fFastTravelDelaySeconds, falling back to a default when the game
    // setting is unavailable), never less than the normal delay. Getting hit inside that
    // window still cancels the travel.
    private float ResolveFastTravelDelay(Actor actor)
    {
        if (!IsHostileActorNearby(actor)) {
            return FastTravelDelaySeconds;
        }

        var configured = DataService.GetGameSettingFloat("fFastTravelDelaySeconds", DefaultContestedFastTravelDelay);
        if (configured <= 0f) {
            configured = DefaultContestedFastTravelDelay;
        }

        var delay = MathF.Max(FastTravelDelaySeconds, configured);
        Logging.Write(LogLevel.Info, "Entity {0} fast travel contested by a nearby hostile: {1}s window", actor.EntityId, delay);
        return delay;
    }

    private bool IsHostileActorNearby(Actor player)
    {
        if (player == null) {
            return false;
        }

        // The detection range applies per location type: the exterior setting in Appalachia,
        // the interior one elsewhere. A non-positive range detects nobody.
        var range = player.LocationId == Appalachia
            ? DataService.GetGameSettingFloat("fHostileActorExteriorDistance", 0f)
            : DataService.GetGameSettingFloat("fHostileActorInteriorDistance", 0f);
        if (range <= 0f) {
            return false;
        }

        var rangeSq = range * range;
        var actors = ActorManager.GetActors(actor =>
            actor.IsAI &&
            !actor.IsDead &&
            actor.LocationId == player.LocationId &&
            Vector3.DistanceSquared(actor.Position, player.Position) <= rangeSq &&
            actor.IsAggressiveTo(player));
        return actors.Count > 0;
    }

    // Character-creation spaces must never be traveled from: any location listed in the
    // char-gen form list, or still parented under one of them, counts as part of the flow.
    private bool IsPlayerInCharGen(Actor player)
    {
        if (player == null) {
            return false;
        }

        var charGenLocations = DataService.Get<FLST>(CharGenLocationsFormList)?.Formids;
        if (charGenLocations == null || charGenLocations.Count == 0) {
            return false;
        }

        var locationId = ResolvePlayerLocation(player);
        var visited = new HashSet<uint>();

        for (var depth = 0; depth < 16 && locationId != 0 && visited.Add(locationId); depth++) {
            if (charGenLocations.Contains(locationId)) {
                return true;
            }

            locationId = DataService.Get<LCTN>(locationId)?.Parentlocation ?? 0;
        }

        return false;
    }
    
    private uint ResolvePlayerLocation(Actor player)
    {
        return ResolvePlayerCell(player)?.Location ?? 0;
    }

    // A player standing in the open resolves through the ESM by grid. Interior cells
    // resolve by their form id; instanced cells fall back to their parent.
    private CELL ResolvePlayerCell(Actor player)
    {
        var locationId = player.LocationId;

        if (locationId == 0 || locationId == Appalachia) {
            return ESM.GetExteriorCellAtGrid(player.CurrentCell.X, player.CurrentCell.Y);
        }

        // Instanced cells have their own dynamic form ids, so resolve them by their parent cell instead.
        if (locationId >= 4227858432u && locationId <= 4236247039u) {
            locationId = CellManager.instancedCells.TryGetValue(locationId & 4294950912u, out var instance) ? instance.ParentCell : locationId;
        }

        return DataService.Get<CELL>(locationId);
    }

    private bool IsInNoTravelCell(Actor player)
    {
        var cell = player == null ? null : ResolvePlayerCell(player);
        return cell != null && ((uint)cell.Flags & 4u) != 0;
    }

    // Fast travel refuses destinations inside a Blast Zone. Checked before the travel is
    // queued so the player is never teleported there.
    private bool IsDestinationInBlastZone(Vector3 position, uint locationId)
    {
        return locationId == Appalachia && world.NukeZones != null && world.NukeZones.IsPointInAnyNukeZone(new Vector2(position.X, position.Y));
    }

    public FastTravelManager(WorldStateService worldStateService)
    {
        world = worldStateService;
    }
    
    private int ComputeFastTravelCost(AccountSession session, Vector3 destination)
    {
        var actor = session.ActiveActor;
        var distanceMeters = Vector3.Distance(actor.Position, destination);
        var level = Actor.NormalizePlayerLevel(session.PlayerSession?.Level ?? 1);

        var cost = EvaluateFastTravelCurve(FastTravelCostCurveDfob, distanceMeters, distanceMeters / 10000f);
        var mult = EvaluateFastTravelCurve(FastTravelCostMultCurveDfob, level, 1f);
        mult = ApplyFastTravelCostPerks(actor, mult);

        var product = cost * mult;
        if (product <= 0f) {
            return 0;
        }

        var rounded = (int)MathF.Floor(product + 0.5f);
        return rounded < 1 ? 1 : rounded;
    }

    // The DFOB wraps a curve table, so resolve it through the world's curve cache and
    // interpolate at the supplied input, clamped to the curve's range. Falls back to the
    // supplied value when a DFOB or curve table is unavailable.
    private float EvaluateFastTravelCurve(uint dfobFormId, float input, float fallback)
    {
        var dfob = DataService.Get<DFOB>(dfobFormId);
        var curveTable = dfob != null ? world.FetchCurveTable(dfob.Object) : null;
        var curve = curveTable?.curve;

        if (curve != null && curve.Count > 0) {
            var minX = curve[0].X;
            var maxX = curve[^1].X;
            var level = input < minX ? minX : input > maxX ? maxX : input;
            return (float)curveTable.GetInterpolatedPointForLevel(level);
        }

        return fallback;
    }

    // The travel agent perk's effects on the fast-travel cost entry point set, add to or
    // multiply the computed cost multiplier.
    private float ApplyFastTravelCostPerks(Actor actor, float mult)
    {
        if (!actor.ActorPerkIndexes.Contains(DataService.GetPERKIndex(TravelAgentPerkFormID, WorldType))) {
            return mult;
        }

        var perk = DataService.Get<PERK>(TravelAgentPerkFormID);
        if (perk == null) {
            return mult;
        }

        foreach (var effect in perk.Perkeffects) {
            // Only unconditional effects are applied.
            if (effect.HeaderType != 2 ||
                effect.Entrypoint != EntryPointModFastTravelCost ||
                effect.FunctionparametersType != 1 ||
                effect.PerkconditionsConditions.Count > 0) {
                continue;
            }

            switch (effect.EntrypointFunction) {
                case 1:
                    mult = effect.FunctionparametersFloat;
                    break;
                case 2:
                    mult += effect.FunctionparametersFloat;
                    break;
                case 3:
                    mult *= effect.FunctionparametersFloat;
                    break;
            }
        }

        return mult;
    }

    public void FastTravel(AccountSession session, FastTravelRequestFastTravelToMapMarkerMsg msg)
    {
        var actor = session.ActiveActor;
        var mapMarkerId = msg.MapMarkerID;
        var eventInstanceId = msg.EventInstanceID;
        Logging.Write(LogLevel.Info, "Entity {0} is requesting teleport to map marker {1} or event {2}", actor.EntityId, mapMarkerId.ToString(), eventInstanceId.ToString());

        if (IsInNoTravelCell(actor)) {
            Logging.Write(LogLevel.Info, "Entity {0} denied fast travel: current cell is flagged Can't Travel From Here", actor.EntityId);
            QueueService.Queue(actor.Session, MessageTransformer.New<FastTravelDenyFastTravelToMapMarkerMsg>(item =>
            {
                item.DenialReason = FastTravelDenyReasons.CantFastTravelFromLocation;
            }));
            return;
        }

        if (IsPlayerInCharGen(actor)) {
            Logging.Write(LogLevel.Info, "Entity {0} denied fast travel: in character creation", actor.EntityId);
            QueueService.Queue(actor.Session, MessageTransformer.New<FastTravelDenyFastTravelToMapMarkerMsg>(item =>
            {
                item.DenialReason = FastTravelDenyReasons.InCharGen;
            }));
            return;
        }

        // Heavily encumbered characters cannot fast travel.
        if (actor.IsOverEncumbered()) {
            Logging.Write(LogLevel.Info,
                "Entity {0} denied fast travel: overencumbered ({1:0.#} carried / {2:0.#} max; weightreport lists the heaviest items)",
                actor.EntityId, actor.GetCarriedWeight(), actor.GetCarryWeightLimit());
            QueueService.Queue(actor.Session, MessageTransformer.New<FastTravelDenyFastTravelToMapMarkerMsg>(item =>
            {
                item.DenialReason = FastTravelDenyReasons.Overencumbered;
            }));
            return;
        }

        var destination = Vector3.Zero;
        var heading = Vector3.Zero;
        var locationId = 0U;

        if (mapMarkerId > 0 && eventInstanceId == 0) {
            TryResolveMapMarkerDestination(mapMarkerId, out destination, out heading, out locationId);
        }
        // Public events: resolve the event by its instance id; runtime marker ids carry the
        // instance index in their low bits, so match either form.
        else if (eventInstanceId > 0) {
            var instId = eventInstanceId >= 4261412864u ? eventInstanceId & 2097151u : eventInstanceId;
            var rootData = QuestManager.PublicEventQuestsRootMarkers.Values.FirstOrDefault(m => m.QuestInstance == eventInstanceId || m.QuestInstance == instId);

            if (rootData == null) {
                Logging.Write(Common.LogLevel.Warn, "FastTravel: no registered public event for instance 0x{0:X8} (idx 0x{1:X8}); known instances: [{2}].", eventInstanceId, instId, string.Join(",", QuestManager.PublicEventQuestsRootMarkers.Values.Select(m => "0x" + m.QuestInstance.ToString("X"))));
            }

            // An active event quest for this event may take over the fast travel itself.
            if (rootData != null) {
                var ownedEvent = QuestManager.ActiveEventQuests.Values.FirstOrDefault(e => e?.questFormID == rootData.QuestFormID);
                if (ownedEvent?.HandleEventFastTravel(session) == true) {
                    return;
                }
            }

            var eventMarker = rootData != null ? ObjectManager[rootData.rootMarkerID] : null;
            if (eventMarker == null) {
                // Fall back to the map marker the client supplied.
                eventMarker = ObjectManager[mapMarkerId];
            }

            if (eventMarker != null) {
                destination = eventMarker.Position;
                heading = eventMarker.Rotation;
                locationId = Appalachia;
            }
            else {
                Logging.Write(Common.LogLevel.Warn, "FastTravel: could not resolve event marker (map 0x{0:X8}, event instance 0x{1:X8}, root 0x{2:X8}); denying.", mapMarkerId, eventInstanceId, rootData?.rootMarkerID ?? 0);
            }
        }

        if (destination != Vector3.Zero && eventInstanceId == 0 && IsDestinationInBlastZone(destination, locationId)) {
            Logging.Write(LogLevel.Info, "Entity {0} denied fast travel to map marker {1}: destination is inside a Blast Zone", actor.EntityId, mapMarkerId.ToString());
            QueueService.Queue(actor.Session, MessageTransformer.New<FastTravelDenyFastTravelToMapMarkerMsg>(item =>
            {
                item.DenialReason = FastTravelDenyReasons.BlastZone;
            }));
            return;
        }

        if (destination != Vector3.Zero) {
            // Reset first: a zero charge means a free trip (or a denied one), and must
            // not carry a stale charge into a later interrupt refund. CancelFastTravel
            // and the timer callback clear it as well.
            session.FastTravelChargedCaps = 0;

            if (!IsFreeDestination(mapMarkerId, eventInstanceId)) {
                var cost = ComputeFastTravelCost(session, destination);
                if (cost > 0) {
                    var caps = actor.Inventory.Currencies.TryGetValue(15u, out var coins) ? coins : 0U;
                    if (caps < (uint)cost) {
                        Logging.Write(LogLevel.Info, "Entity {0} cannot afford fast travel to map marker {1}: cost {2}, has {3}",
                            actor.EntityId, mapMarkerId.ToString(), cost, caps);
                        QueueService.Queue(actor.Session, MessageTransformer.New<FastTravelDenyFastTravelToMapMarkerMsg>(item =>
                        {
                            item.DenialReason = FastTravelDenyReasons.NeedMoreMoney;
                        }));
                        return;
                    }

                    actor.Inventory.ModifyCaps(session, -cost);
                    session.FastTravelChargedCaps = cost;
                    Logging.Write(LogLevel.Info, "Entity {0} charged {1} caps for fast travel to map marker {2} ({3} caps remaining)",
                        actor.EntityId, cost, mapMarkerId.ToString(), caps - (uint)cost);
                }
            }

            var travelDelay = ResolveFastTravelDelay(actor);
            QueueService.Queue(actor.Session, MessageTransformer.New<FastTravelFastTravelStartedMsg>(item =>
            {
                item.serverTimeMS = Timestamp + (uint)(travelDelay * 1000);
            }));

            session.FastTravelTimerId = TimerService.CreateTimer(travelDelay, _ =>
            {
                Logging.Write(LogLevel.Info, "Client {0} fast travel timer ticked, map {1}, event {2}, position {3}",
                    actor.Session.ClientId, mapMarkerId.ToString(), eventInstanceId.ToString(), destination);

                // Clear the id so a late cancel request cannot delete a finished timer
                // (or a newly started one) and refund a trip that already landed.
                session.FastTravelTimerId = 0;
                session.FastTravelChargedCaps = 0;

                world.TeleportCell(session.ActiveActor, destination, locationId);
            });

            MonitorPendingFastTravel(session, session.FastTravelTimerId, actor.LastHitTime);

            return;
        }

        QueueService.Queue(actor.Session, MessageTransformer.New<FastTravelDenyFastTravelToMapMarkerMsg>(item =>
        {
            item.DenialReason = FastTravelDenyReasons.LocationIsUnavailable;
        }));
    }

    // Fast travel into an instanced interior: after the travel delay the player is
    // teleported to the cell's entry point and the instance is entered, either through
    // the supplied callback or by creating the instanced cell.
    public void EnterInstancedCellByFastTravel(AccountSession session, uint cellId, Action<AccountSession>? enter = null)
    {
        var actor = session.ActiveActor;

        // The first pathing object in the cell is used as the entry point.
        var portal = DataService.QuerySpecificObjectsByCell(cellId, 50u)
            .FirstOrDefault();
        var entry = portal != null ? new Vector3(portal.positionX, portal.positionY, portal.positionZ) : Vector3.Zero;

        var instanceDelay = ResolveFastTravelDelay(actor);
        QueueService.Queue(actor.Session, MessageTransformer.New<FastTravelFastTravelStartedMsg>(item =>
        {
            item.serverTimeMS = Timestamp + (uint)(instanceDelay * 1000);
        }));

        session.FastTravelTimerId = TimerService.CreateTimer(instanceDelay, _ =>
        {
            Logging.Write(LogLevel.Info, "FastTravel: {0} entering instanced cell {1} at {2}",
                actor.EntityId.ToHex(), cellId.ToHex(), entry);
            world.TeleportCell(actor, entry, cellId);

            if (enter != null) {
                enter(session);
            } else {
                CellManager.CreateInstancedCellInLocation(session, cellId);
            }
        });
    }

    public void CancelFastTravel(AccountSession session)
    {
        var actor = session.ActiveActor;

        if (session.FastTravelTimerId > 0) {
            TimerService.Delete(session.FastTravelTimerId);
            session.FastTravelTimerId = 0;

            // Cancelled during the windup: refund the fast-travel charge. Charge and timer
            // both reset so nothing double-refunds.
            if (session.FastTravelChargedCaps > 0) {
                actor.Inventory.ModifyCaps(session, session.FastTravelChargedCaps);
                Logging.Write(LogLevel.Info, "Entity {0} cancelled fast travel; refunded {1} caps", actor.EntityId, session.FastTravelChargedCaps);
                session.FastTravelChargedCaps = 0;
            }
        }

        QueueService.Queue(session, MessageTransformer.New<FastTravelPendingFastTravelCanceledMsg>());
    }

    // The client can interrupt a pending fast travel without sending a cancel message.
    // Poll LastHitTime during the windup.
    private void MonitorPendingFastTravel(AccountSession session, uint completionTimerId, uint hitBaseline)
    {
        if (completionTimerId == 0) {
            return;
        }

        var monitorId = 0U;
        monitorId = TimerService.CreateTimer(FastTravelInterruptPollSeconds, _ =>
        {
            if (session.FastTravelTimerId != completionTimerId) {
                TimerService.Delete(monitorId);
                return;
            }

            var actor = session.ActiveActor;
            var (interrupted, denyReason) = EvaluateFastTravelInterrupt(actor, hitBaseline);
            if (!interrupted) {
                return;
            }

            TimerService.Delete(monitorId);
            Logging.Write(LogLevel.Info, "Entity {0} fast travel interrupted (deny={1})", actor?.EntityId, denyReason);
            InterruptPendingFastTravel(session, denyReason);
        }, true, true);
    }

    private (bool Interrupted, FastTravelDenyReasons? DenyReason) EvaluateFastTravelInterrupt(Actor? actor, uint hitBaseline)
    {
        if (actor == null || actor.IsDead) {
            return (false, null);
        }

        if (actor.LastHitTime != hitBaseline) {
            return (true, FastTravelDenyReasons.PlayerIsHit);
        }

        return (false, null);
    }

    private void InterruptPendingFastTravel(AccountSession session, FastTravelDenyReasons? denyReason)
    {
        var actor = session.ActiveActor;

        if (session.FastTravelTimerId != 0) {
            TimerService.Delete(session.FastTravelTimerId);
            session.FastTravelTimerId = 0;
        }

        // A hit during the windup refunds the fast-travel charge.
        if (session.FastTravelChargedCaps > 0) {
            actor.Inventory.ModifyCaps(session, session.FastTravelChargedCaps);
            Logging.Write(LogLevel.Info, "Entity {0} fast travel interrupted; refunded {1} caps", actor.EntityId, session.FastTravelChargedCaps);
            session.FastTravelChargedCaps = 0;
        }

        if (denyReason != null) {
            QueueService.Queue(session, MessageTransformer.New<FastTravelDenyFastTravelToMapMarkerMsg>(item =>
            {
                item.DenialReason = denyReason.Value;
            }));
        }

        QueueService.Queue(session, MessageTransformer.New<FastTravelPendingFastTravelCanceledMsg>());
    }

    // Fast travel markers placed in Appalachia's exterior cells whose destination resolves
    // to Appalachia, ordered by their raw reference id.
    internal IEnumerable<(Vector3 position, Vector3 heading)> GetSaveSpawnMarkers()
    {
        var markerTypes = ESM.GetRawReferenceIdsByBaseObject(16u);
        foreach (var rawId in markerTypes.OrderBy(id => id)) {
            var node = ESM.GetRawNode(rawId);
            var cell = node != null ? DataService.Get<CELL>(node.ParentObjectFormId) : null;
            if (cell?.ParentFormID != Appalachia) {
                continue;
            }

            if (TryResolveMapMarkerDestination(rawId, out var pos, out var rot, out var locationId) && locationId == Appalachia) {
                yield return (pos, rot);
            }
        }
    }

    public void TransportingClientStateMsg(AccountSession session, TransportingClientStateMsg msg)
    {
        // Records the client's transport state, e.g. ClientState_cellLoad while the
        // player is fast traveling.
        Logging.Write(LogLevel.Info, "Client Transport State: {0}", msg.ClientState);
        session.ActiveActor.TransportState = msg.ClientState;

        switch (msg.ClientState) {
            case ClientStates.None: // ClientState_none
                break;
            case ClientStates.TransitionTo0x1:
                break;
            case ClientStates.CellLoad: // ClientState_cellLoad
                break;
            case ClientStates.Edm: // ClientState_edm
                break;
            case ClientStates.Exploring: // ClientState_exploring
                break;
            case ClientStates.Max: // clientState_max
                break;
        }
    }

    public void Transporting_RequestResurrectFromServerMsgResponse(AccountSession session, TransportingRequestResurrectFromServerMsg msg)
    {
        var actor = session.ActiveActor;
        if (actor == null || (!actor.IsDead && !actor.IsBleedingOut)) {
            return;
        }

        Logging.Write(LogLevel.Debug, $"Resurrect request actor {actor.EntityId.ToHex()} location {actor.LocationId.ToHex()} type {msg.RespawnLocationType} state {msg.RequestResurrectState} marker {msg.FastTravelMarkerEID.ToHex()}");
        if (actor.IsInCharGen) {
            QueueService.Queue(session, MessageTransformer.New<TransportingDenyResurrectRequestMsg>(item =>
            {
                item.SpawnErrorType = SpawnError.CantSelectLocation;
                item.DenialReason = FastTravelDenyReasons.InCharGen;
            }));
            return;
        }

        if (RespawnInInterior(session)) {
            return;
        }

        var pos = Vector3.Zero;
        var rot = Vector3.Zero;
        var locationId = 0U;

        if (msg.FastTravelMarkerEID > 0 && !TryResolveMapMarkerDestination(msg.FastTravelMarkerEID, out pos, out rot, out locationId)) {
            // Fallback: the marker's own location data.
            (pos, rot, locationId) = DataService.GetLocation(msg.FastTravelMarkerEID);
        }

        if (pos == Vector3.Zero || locationId == 0) {
            QueueService.Queue(session, MessageTransformer.New<TransportingDenyResurrectRequestMsg>(item =>
            {
                item.SpawnErrorType = SpawnError.CantSelectLocation;
                item.DenialReason = FastTravelDenyReasons.LocationIsUnavailable;
            }));
            return;
        }

        CompleteRespawn(session, pos, rot, locationId);
    }

    // Destination of a map marker in Appalachia: the marker's default linked landing if it
    // has one, otherwise the first referenced placement (or the marker's own), a runtime
    // object, or a camp marker. Returns whether a position was found.
    private bool TryResolveMapMarkerDestination(uint mapMarkerID, out Vector3 position, out Vector3 heading, out uint locationId)
    {
        position = Vector3.Zero;
        heading = Vector3.Zero;
        locationId = Appalachia;

        if (TryResolveDefaultLinkedLanding(mapMarkerID, out position, out heading)) {
            return true;
        }

        var marker = DataService.QueryByFormID(mapMarkerID);
        if (marker != null) {
            var target = (marker.references.Count > 0 ? DataService.QueryByFormID(marker.references[0].Reference) : null) ?? marker;
            position = target.GetPosition();
            heading = target.GetRotation();
        }
        else if (ObjectManager.Contains(mapMarkerID)) {
            position = ObjectManager[mapMarkerID].Position;
            heading = ObjectManager[mapMarkerID].Rotation;
        }
        else if (ObjectManager.TryGetCampMarkerPosition(mapMarkerID, out var campPosition)) {
            position = campPosition;
        }

        return position != Vector3.Zero;
    }
    
    // A map marker's destination may be stored as XLKR keyword-linked refs: the first linked
    // ref with no keyword is the fast-travel destination. Read it straight from the raw
    // record (field tag "XLKR", 8 bytes per entry: keyword formid, linked ref formid).
    private bool TryResolveDefaultLinkedLanding(uint mapMarkerID, out Vector3 position, out Vector3 heading)
    {
        position = Vector3.Zero;
        heading = Vector3.Zero;

        if (ESM?.GetRawForm(mapMarkerID) is not TESObjectREFR marker) {
            return false;
        }

        foreach (var field in marker.Fields()) {
            if (field.Tag != "XLKR") {
                continue;
            }

            for (var offset = 0; offset + 8 <= field.Data.Length; offset += 8) {
                var keyword = BitConverter.ToUInt32(field.Data, offset);
                var linkedRef = BitConverter.ToUInt32(field.Data, offset + 4);
                if (keyword != 0 || linkedRef == 0) {
                    continue;
                }

                if (ESM.GetRawForm(linkedRef) is TESObjectREFR linked) {
                    position = linked.Position;
                    heading = linked.Rotation;
                    return position != Vector3.Zero;
                }
            }
        }

        return false;
    }

    // Player respawns inside the interior they died or went down in.
    // - Executes only when the character is dead or bleeding out and not currently in Babylon.
    // - Never applies in Appalachia or when Permadeath is enabled.
    // - Uses the recorded interior respawn point for the location; falls back to the current
    //   position and orientation when none exists. A daily op respawn point takes precedence.
    public bool RespawnInInterior(AccountSession session)
    {
        var actor = session.ActiveActor;
        if (actor == null || !(actor.IsDead || actor.IsBleedingOut) || actor.IsInBabylon || world.Difficulty.PermaDeath || actor.LocationId == 0 || actor.LocationId == Appalachia) {
            return false;
        }

        var locationId = actor.LocationId;
        if (!actor.InteriorRespawn.TryGet(locationId, out var pos, out var rot)) {
            pos = actor.Position;
            rot = actor.Rotation;
        }

        if (world.QuestManager.TryGetDailyOpRespawn(actor, out var opRespawnPos, out var opRespawnCellId)) {
            pos = opRespawnPos;
            locationId = opRespawnCellId;
        }

        Logging.Write(LogLevel.Debug, $"Interior respawn actor {actor.EntityId.ToHex()} location {locationId.ToHex()} position {pos}");
        CompleteRespawn(session, pos, rot, locationId);
        return true;
    }
    
    private void CompleteRespawn(AccountSession session, Vector3 position, Vector3 heading, uint locationId)
    {
        var actor = session.ActiveActor;
        actor.Respawn();
        actor.InitialPosition = position;
        actor.InitialLocationId = locationId;
        actor.InitialRotation = heading.Z;
        actor.ResetWaitState();

        QueueService.Queue(session, MessageTransformer.New<TransportingApproveResurrectMsg>(item =>
        {
            item.LocationId = locationId;
            item.TargetPlayerId = session.ActiveActor.EntityId;
            item.RespawnData = position;
            item.Heading = heading.Z;
        }));

        actor.SetPosition(position, heading, locationId);
        world.PlayerSession.RefreshPlayerPrivatePositionsForAll();

        Logging.Write(LogLevel.Info, "Entity Resurrect {0} :: Position {1}", actor.EntityId, actor.Position);
    }

}
