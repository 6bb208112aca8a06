/*
 * Manages player and public workshops on the server. It turns C.A.M.P. pieces whose form is an NPC
 * into owned, stationary actors. It lets bots place camps, pieces and Babylon kit products. It
 * tears down a leaving player's camps, camp marker and Quick C.A.M.P. It also applies claim rules
 * to public workshops. Most state lives in the shared Workshops map and in each workbench's
 * WorkshopNetworkSnapshotComponent. HookCampLifecycle and HookClaimRules each subscribe to
 * ActorManager.PeerRemoved. Between them, a departing peer both loses their camps and releases or
 * hands back the public workshops they claimed or contested.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services.ServiceClasses.ObjectRefr;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Helpers;
using WorkshopPermissions = Server76.Common.Common.WorkshopPermissions;
using WorkshopState = Server76.Common.Common.WorkshopState;

namespace Server76.Logic.World.Managers;

public partial class WorkshopNetworkManager
{
    // --- C.A.M.P. actor pieces -----------------------------------------------
    // A C.A.M.P. built object whose form is an NPC (turrets, robots and so on)
    // becomes a real NPC actor at the piece, owned by the placing player, and
    // removed again when the piece is taken back.

    // Weapon and ammo given to an actor piece that spawns without an equipped weapon.
    private const uint TurretFallbackWeapon = 0x3C718Bu;
    private const uint TurretFallbackAmmo = 0x01F278u;
    private const uint ActorPieceReceiptId = 0u;
    /// <summary>
    /// Guard so HookCampLifecycle subscribes to PeerRemoved once; repeated hooking would add
    /// duplicate handlers and run the teardown once per handler.
    /// </summary>
    private bool campLifecycleHooked;
    /// <summary>
    /// Radius used by ClaimRadius when a workshop has no stored radius above zero.
    /// </summary>
    private const float DefaultClaimRadius = 3000f;
    private const byte ContestStep = 4;
    /// <summary>
    /// Same once-only guard for HookClaimRules, which also starts the save routine and a timer that
    /// must not be duplicated.
    /// </summary>
    private bool claimRulesHooked;
    /// <summary>
    /// Every object, actor, inventory, timer and message-queue lookup in this class goes through
    /// this service.
    /// </summary>
    public WorldStateService world;
    public const uint CampWorkbenchFormId = 0x12D065u;
    private const uint WorkshopBuildRadiusAv = 0x1789FBu;
    private float campBuildRadius;
    private static Dictionary<uint, float> repairKitItems;
    private const string RepairKitListEditorId = "RepairKitList";
    private const float DefaultRepairKitFraction = 1f;

    private const uint BabylonWorkshopBase = 0x343E0Fu;
    // Kit recipe deliverable -> (card needed from inventory, recipe count).
    private Dictionary<uint, (uint card, uint count)> babylonKitRecipes;

    // --- Generic power graph --------------------------------------------------
    private const uint WireBaseForm = 0x27D68Eu;
    private const uint MaxWireLinkType = 4u;
    private const uint PowerGeneratedAv = 814u;
    private const uint PowerRequiredAv = 816u;
    private const uint MoveCampCostCurveDfob = 0x3D1B90u;
    private const uint MoveCampCostCurrencyDfob = 0x3E6237u;
    private const uint FreeCampPlacementAv = 0x314u;
    private const float DefaultMoveCampCost = 10f;
    private const int EntryPointModCampMoveCost = 23;
    private const uint ScoutsLife09PerkFormID = 0x37AB41u;

    private HashSet<uint> recipeTeachingItems;
    private const uint PlayerVendingMachineKeyword = 0x3EEC7Au;
    private const uint PlayerDisplayCaseKeyword = 0x3F51E3u;
    private const uint WorkshopItemKeywordIndex = 625;
    private const uint WorkshopStackedItemParentKeywordIndex = 2766;
    private const uint DisplayNodeFlag = 4;
    private const uint VendingCapsCurrencyId = 15;
    private const ulong VendingFeePercent = 10;
    private const double DisplayRestoreDelaySeconds = 5;
    private const string PersistentWorkshopsFile = "PersistentWorkshops.json";
    private const double PersistentWorkshopsSaveSeconds = 30;
    private string lastPersistedJson;

    private const float FirstDefenseDelaySeconds = 90f;
    private const float RepeatDefenseDelaySeconds = 1200f;
    private const float RaidWorkshopSlack = 512f;
    private const float RaidDefaultWorkshopRadius = 2048f;

    // Keyed by the COBJ createdObject formid, which the client reports on
    // placement (WorkshopNetworkPlaceItemMessage.PlacedItemFormID).
    private Dictionary<uint, COBJ> recipeByCreatedObject;

    /// <summary>
    /// Whether a form is an NPC actor piece, found by the signature of its form.
    /// </summary>
    public bool IsActorPiece(uint baseFormId)
    {
        // An unknown form yields a null signature and is treated as not being an actor piece.
        var signature = world.DataService.GetSignatureByFormID(baseFormId);
        return signature != null && signature.Signature == Server76.Common.Common.WorldSpaceSignature.NPCforms;
    }

    /// <summary>
    /// Resolves a piece by the entity id it carries on the workshop record: a
    /// static object, or a spawned C.A.M.P. actor that is not bound to a session.
    /// </summary>
    public TesObject GetPiece(uint entityId)
    {
        // Static objects are looked up first, so an id present in ObjectManager wins over any
        // actor with the same id.
        var obj = world.ObjectManager[entityId];
        if (obj != null) return obj;
        var spawned = world.ActorManager.GetActor(entityId);
        // Session-bound actors are excluded, so a workshop record can never resolve to a connected
        // player or bot.
        return spawned is { IsSessionBound: false } ? spawned : null;
    }

    /// <summary>
    /// Spawns an NPC actor for a C.A.M.P. piece, owned by the given player, in
    /// the given cell. A linked-ref extra data ties it to the workshop. Returns
    /// null when the form cannot be built into an actor.
    /// </summary>
    public Actor SpawnActorPiece(uint baseFormId, Vector3 position, Vector3 rotation, uint location,
        Actor owner, uint workshopId)
    {
        // Each early exit below logs a warning and returns null, so callers must cope with no
        // actor being created.
        var npcData = world.DataService.GetNPCBaseData(baseFormId);
        if (npcData == null)
        {
            Logging.Write(LogLevel.Warning, "Workshop: actor piece {0} has no NPC base data; not spawned",
                baseFormId.ToHex());
            return null;
        }

        // The race lookup result is ignored; if no RaceList member matches, race keeps the enum's
        // default value.
        Enum.TryParse("RACE_" + npcData.RaceID.ToHex(), out RaceList race);
        // Unlike the race, the NPC itself must be in the NPCs index or the spawn is abandoned.
        if (!Enum.TryParse("NPC_" + npcData.FormID.ToHex(), out NPCs npc))
        {
            Logging.Write(LogLevel.Warning, "Workshop: actor piece {0} is not in the NPC index; not spawned",
                baseFormId.ToHex());
            return null;
        }

        // When the default template is not indexed, the NPC serves as its own template.
        if (!Enum.TryParse("NPC_" + npcData.DefaultTemplateID.ToHex(), out NPCs templateNpc))
            templateNpc = npc;

        // The name falls back to ShortName when FullName is empty. Rotation is converted from
        // radians to degrees, so a yaw of π/2 becomes 90. Health falls back to 200 when the base
        // data has none above zero.
        var definition = new NPCDefinition
        {
            achrID = 0,
            npcID = npcData.FormID,
            npc = npc,
            templateNPC = templateNpc,
            race = race,
            Name = string.IsNullOrEmpty(npcData.FullName) ? npcData.ShortName : npcData.FullName,
            position = position,
            rotation = rotation * (180f / MathF.PI),
            spawnlocationCell = location,
            realCellID = location,
            dialog = new List<ActorDialog>(),
            health = npcData.BaseHealth > 0 ? npcData.BaseHealth : 200f,
            resourceId = npcData.FormID,
        };

        var actor = world.NPCDataHelper.BuildNPC(definition, false);
        if (actor == null)
        {
            Logging.Write(LogLevel.Warning, "Workshop: actor piece {0} failed to build", baseFormId.ToHex());
            return null;
        }

        // After the build, the reference form is set to the placed piece's base form.
        actor.ReferenceFormID = baseFormId;
        actor.SetOwner(owner);
        // A transient linked ref with the workshop-item keyword points at workshopId; this is what
        // ties the actor to its workshop.
        actor.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => item.AddExtraDatas(new List<ExtraDataBase>
        {
            new ExtraDataLinkedRef
            {
                ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.LinkedRef,
                linkCount = 1,
                bTransientRef = true,
                refDatas = new List<ExtraDataLinkedRef.ExtraLinkedRefKeywordList>
                {
                    new()
                    {
                        KeywordIndex = WorkshopItemKeywordIndex,
                        RefID = workshopId,
                    },
                }
            }
        }));

        // If there is no inventory or no equipped weapon, the piece receives the fallback weapon
        // and 9999 rounds of the fallback ammo.
        if (actor.Inventory?.GetEquippedWeapon().Item2 == null)
        {
            world.Inventories.AddItem(actor.EntityId, TurretFallbackWeapon, 1, 2,
                false, ItemTransferReason.DropItem, true, true, null, true, false, false, false, false, false);
            world.Inventories.AddItem(actor.EntityId, TurretFallbackAmmo, 9999, -2,
                false, ItemTransferReason.DropItem, true, true, null, true, true, false, false, false, false);
        }

        // Keep the piece in place and let its AI run.
        if (actor.AI != null)
        {
            // Fixed position with roaming disabled keeps the piece where it was placed while its
            // AI still runs.
            actor.AI.SetFixedPosition(true);
            actor.AI.SetCanRoam(false);
            actor.AI.SetEnabled();
        }

        // The owner may be null; the log then shows "nobody".
        Logging.Write(LogLevel.Information,
            "Workshop: spawned actor piece {0} ({1}) as {2} for {3} in workshop {4}",
            baseFormId.ToHex(), actor.Name, actor.EntityId.ToHex(), owner?.EntityId.ToHex() ?? "nobody",
            workshopId.ToHex());
        return actor;
    }

    /// <summary>
    /// Session-bound actors are left alone, so this cannot remove a player. A dead piece is only
    /// flagged Disabled, while a living one is despawned.
    /// </summary>
    private void RemoveActorPiece(Actor actor)
    {
        if (actor == null || actor.IsSessionBound)
            return;
        // A corpse is only flagged as disabled; a living piece is despawned.
        if (actor.IsDead)
            actor.Disabled = true;
        else
            world.DespawnActor(actor);
    }

    /// <summary>True when the bot has a session and a camp at the position would not overlap.</summary>
    public bool CanPlaceBotCampAt(Actor bot, Vector3 position)
    {
        // Makes the same checks PlaceBotCamp makes before spawning, so callers can test a spot
        // without placing anything.
        return bot?.Session != null && !CampPlacementOverlaps(bot, position);
    }

    public bool PlaceBotCamp(Actor bot, Vector3 position, float yaw)
    {
        var session = bot?.Session;
        if (session == null || CampPlacementOverlaps(bot, position))
            return false;

        // SpawnCamp's outcome is read afterwards: placement counts as successful only if the bot
        // now has a non-zero CampId that is registered in Workshops.
        SpawnCamp(session, yaw, 0u, position);
        var placed = bot.CampId != 0 && Workshops.ContainsKey(bot.CampId);
        Logging.Write(LogLevel.Information, "NW bot {0}: C.A.M.P. {1} at {2}", bot.Name,
            placed ? "placed" : "failed", position);
        return placed;
    }

    /// <summary>Places one piece at the bot's camp.</summary>
    public TesObject PlaceBotPiece(Actor bot, uint baseFormId, Vector3 position, float yaw)
    {
        var session = bot?.Session;
        // The bot needs a session and a registered camp; otherwise null is returned and nothing is
        // placed.
        if (session == null || bot.CampId == 0 || !Workshops.ContainsKey(bot.CampId))
            return null;

        // Anchor the placement to the camp for the duration of the call.
        var previousWorkshop = bot.inWorkShopID;
        // inWorkShopID is pointed at the camp only for this call, and the finally block restores
        // it even if PlaceItem throws.
        bot.inWorkShopID = bot.CampId;
        try
        {
            return PlaceItem(session, BotPlaceMessage(bot, bot.CampId, baseFormId, position, yaw), true);
        }
        finally
        {
            bot.inWorkShopID = previousWorkshop;
        }
    }

    /// <summary>
    /// Kit products a bot can place, one entry per full card count it carries.
    /// </summary>
    public List<uint> BotKitProducts(Actor bot)
    {
        // Each recipe adds its product once per full set of cards. For example, a count of 3 with
        // 7 cards held gives two entries (at 3 and 6; 9 exceeds 7).
        var products = new List<uint>();
        if (bot?.Inventory == null)
            return products;
        foreach (var (product, (card, count)) in BabylonKitRecipes())
        {
            var total = bot.Inventory.GetItemCount(card);
            for (var cards = count; cards <= total; cards += count)
                products.Add(product);
        }

        return products;
    }

    /// <summary>
    /// Places one kit product at the selected Babylon workshop. Returns false
    /// when the workshop cannot build or no card was spent.
    /// </summary>
    public bool PlaceBotKit(Actor bot, uint productForm, Vector3 position, float yaw)
    {
        // The target workshop is the Babylon match's selected map, or 0 when any link in that
        // chain is null.
        var workshopId = world.BabylonManager?.Match?.State?.SelectedMap ?? 0u;
        if (bot?.Session == null || !IsBabylonWorkshop(workshopId) ||
            !BabylonKitRecipes().TryGetValue(productForm, out var recipe))
            return false;
        // Checks that the bot holds at least the recipe's card count before trying to place
        // anything.
        var before = bot.Inventory?.GetItemCount(recipe.ComponentForm) ?? 0u;
        if (before < recipe.Count)
            return false;
        // As in PlaceBotPiece, the workshop id is swapped in only for the call and restored in
        // finally.
        var previousWorkshop = bot.inWorkShopID;
        bot.inWorkShopID = workshopId;
        try { PlaceItem(bot.Session, BotPlaceMessage(bot, workshopId, productForm, position, yaw), true); }
        finally { bot.inWorkShopID = previousWorkshop; }

        // PlaceItem's result is not used; success means the card count dropped. For example, 5
        // cards before and 4 after returns true.
        return (bot.Inventory?.GetItemCount(recipe.ComponentForm) ?? 0u) < before;
    }

    /// <summary>
    /// Builds the same message a client sends on placement: one item at scale 1, no parent
    /// reference, in the bot's world space, with yaw as the Z rotation.
    /// </summary>
    private static WorkshopNetworkPlaceItemMessage BotPlaceMessage(Actor bot, uint workshopId, uint baseFormId,
        Vector3 position, float yaw)
    {
        return new WorkshopNetworkPlaceItemMessage
        {
            WorkshopID = workshopId,
            PlacedItemFormID = baseFormId,
            ParentReferenceFormID = 0,
            ItemCount = 1,
            Scale = 1f,
            LocationData = new WorkshopObjectLocationData
            {
                WorldSpaceFormID = bot.LocationId,
                Position = position,
                ZRotation = yaw,
            },
        };
    }

    /// <summary>
    /// The handler hands TearDownCampsOf the session's active actor, or null if the session is
    /// null, together with the departing entity id.
    /// </summary>
    private void HookCampLifecycle()
    {
        if (campLifecycleHooked) return;
        campLifecycleHooked = true;

        world.ActorManager.PeerRemoved += (session, entityId) => TearDownCampsOf(session?.ActiveActor, entityId);
    }

    /// <summary>
    /// Takes down every C.A.M.P. of a leaving owner, drops their camp marker and
    /// removes their Quick C.A.M.P.
    /// </summary>
    internal void TearDownCampsOf(Actor owner, uint ownerEntityId)
    {
        // Collects every player camp recorded with this owner id. A set is used so the owner's
        // CampId, added below, is not torn down twice.
        var camps = new HashSet<uint>(Workshops
            .Where(kv => kv.Value is { PlayerCAMP: true } && kv.Value.ownerEntityID == ownerEntityId)
            .Select(kv => kv.Key));
        // A CampId of 0 or uint.MaxValue is not treated as a camp id; any other id is added only
        // if it is still registered.
        if (owner is { CampId: not 0 and not uint.MaxValue } && Workshops.ContainsKey(owner.CampId))
            camps.Add(owner.CampId);

        foreach (var campId in camps)
            TearDownCamp(owner, campId);

        // Untracking returns the owner's last marker; a removal broadcast copies its fields, sets
        // ShouldRemoveMarker and sends empty vending category counts.
        if (world.ObjectManager.UntrackCampMarker(ownerEntityId, out var markers) &&
            markers?.CampMarker is { } marker)
        {
            world.QueueAll(MessageTransformer.New<CampMarkerChangeMsg>(item =>
            {
                item.MarkerRefID = marker.MarkerRefID;
                item.MarkerOwnerRefID = marker.MarkerOwnerRefID;
                item.MarkerPosition = marker.MarkerPosition;
                item.IsTeammateCamp = marker.IsTeammateCamp;
                item.IsVending = marker.IsVending;
                item.MarkerType = marker.MarkerType;
                item.ShouldRemoveMarker = true;
                item.ItemCategoryCounts = new MapVendingCategories();
            }));
        }

        // The Quick C.A.M.P. objects are stored on the actor, so without an actor they cannot be
        // found.
        if (owner != null)
            TearDownQuickCamp(owner, ownerEntityId);
    }

    /// <summary>Removes every camp object of the owner and drops its markers.</summary>
    private void TearDownCamp(Actor owner, uint campId)
    {
        // Removing the camp from Workshops first makes a repeated call for the same id return at
        // once.
        if (!Workshops.TryRemove(campId, out var camp))
            return;
        if (camp == null)
            return;

        // Every vendor item of the owner is withdrawn from display, across all of the owner's
        // vendors.
        if (owner?.vendors != null)
        {
            foreach (var vendor in owner.vendors.Values)
            foreach (var item in vendor.vendorItems.Values)
                RemoveDisplayedItem(item);
        }

        // The wire list is copied before deleting, then cleared so the camp record holds no stale
        // wire entries.
        foreach (var wire in camp.wires.ToList())
            world.ObjectManager[wire.WireEntityId]?.Delete(null, true);
        camp.wires.Clear();

        foreach (var placed in camp.objects.ToList())
        {
            // The cached objectData is preferred, falling back to a lookup by id. The workbench
            // itself is skipped here and deleted last along with the markers.
            var obj = placed.objectData ?? world.ObjectManager[placed.objectID];
            if (obj == null || obj.EntityId == campId)
                continue;
            // Actor pieces go through RemoveActorPiece so they are despawned or disabled rather
            // than deleted like static objects.
            if (obj is Actor piece)
                RemoveActorPiece(piece);
            else
                obj.Delete(null, true);
        }

        camp.objects.Clear();

        // The map marker, heading marker and workbench are deleted last; an id of zero means no
        // object and is skipped.
        foreach (var id in new[] { camp.mapmarkerID, camp.headingMarkerId, campId })
            if (id != 0)
                world.ObjectManager[id]?.Delete(null, true);

        Logging.Write(LogLevel.Information, "Camp {0} of {1} taken down with its owner", campId.ToHex(),
            camp.ownerEntityID.ToHex());
    }

    /// <summary>
    /// Deletes the owner's Quick C.A.M.P. objects and tells everyone to remove it.
    /// </summary>
    private void TearDownQuickCamp(Actor owner, uint ownerEntityId)
    {
        // Nothing is deleted or broadcast when the owner has no Quick C.A.M.P.
        if (owner.QuickCampObjects == null || owner.QuickCampObjects.Count == 0)
            return;

        foreach (var id in owner.QuickCampObjects)
            world.ObjectManager[id]?.Delete(null, true);
        owner.QuickCampObjects.Clear();

        // The position is read before queueing, so the removal message carries the camp's position
        // at teardown time.
        var position = owner.QuickCampPosition;
        world.QueueAll(MessageTransformer.New<UpdateQuickCampLocationMsg>(item =>
        {
            item.QuickCampOwnerRefID = ownerEntityId;
            item.QuickCampPosition = position;
            item.bRemoveQuickCamp = true;
        }));
    }
    #region Claim rules

    /// <summary>
    /// Once only: frees the departing peer's public claims, starts persistent workshop saves and
    /// starts a timer with a 2.0 interval that runs UpdateWorkshopQuests.
    /// </summary>
    private void HookClaimRules()
    {
        if (claimRulesHooked) return;
        claimRulesHooked = true;

        world.ActorManager.PeerRemoved += (session, entityId) => ReleaseWorkshopsOf(entityId);
        StartPersistentWorkshopSaves();
        world.TimerService.CreateTimer(2.0, _ => UpdateWorkshopQuests(), true, false, true, 0);
    }

    public float ClaimRadius(uint workshopId)
    {
        // For example, a stored radius of 1500 returns 1500, while 0 or an unknown workshop
        // returns 3000.
        return Workshops.TryGetValue(workshopId, out var rules) && rules.workshopRadius > 0
            ? rules.workshopRadius
            : DefaultClaimRadius;
    }

    private Vector2 ClaimCenter(uint workshopId)
    {
        // Uses the stored object center when it is set (non-zero), otherwise the workbench
        // position. Z is dropped, so claim distances are measured horizontally.
        var center = Workshops.TryGetValue(workshopId, out var rules) && rules.workshopObjectCenter != Vector3.Zero
            ? rules.workshopObjectCenter
            : world.ObjectManager[workshopId].Position;
        return new Vector2(center.X, center.Y);
    }

    /// <summary>
    /// Writes to the component only when the state would change, and resets the flag status at the
    /// same time.
    /// </summary>
    private void RefreshClaimAvailability(uint workshopId, bool hostiles)
    {
        var workshop = world.ObjectManager[workshopId];
        var network = workshop?.GetComponent<WorkshopNetworkSnapshotComponent>();
        if (network == null)
            return;

        // An unowned workshop with enemies around is in no state until the area is cleared.
        var desired = ClaimAvailabilityState(network.WorkshopState, hostiles);
        if (network.WorkshopState != desired)
            workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
            {
                item.WorkshopState = desired;
                item.WorkshopFlagStatus = WorkshopState.NoState;
            });
    }

    /// <summary>
    /// Only the NoState and FreeToClaim states depend on hostiles; any other state, such as an
    /// owned one, is returned unchanged. For example, FreeToClaim with hostiles present becomes
    /// NoState.
    /// </summary>
    internal static WorkshopState ClaimAvailabilityState(WorkshopState state, bool hostiles)
    {
        return state switch
        {
            WorkshopState.NoState or WorkshopState.FreeToClaim => hostiles ? WorkshopState.NoState : WorkshopState.FreeToClaim,
            _ => state,
        };
    }

    /// <summary>
    /// Counts living AI actors other than the claimer that are aggressive to the claimer, within
    /// the claim radius horizontally, and in the workshop's location (a location id of 0 on either
    /// side matches any). For example, with radius 3000, an actor 2500 units away counts whatever
    /// its height.
    /// </summary>
    public bool HostilesNearWorkshop(uint workshopId, Actor claimer)
    {
        var workshop = world.ObjectManager[workshopId];
        if (workshop == null || claimer == null)
            return false;

        var radius = ClaimRadius(workshopId);
        var center = ClaimCenter(workshopId);
        return world.ActorManager.GetActors(actor => actor.IsAI
                                                     && !actor.IsDead
                                                     && actor.EntityId != claimer.EntityId
                                                     && (workshop.LocationId == 0 || actor.LocationId == 0 || actor.LocationId == workshop.LocationId)
                                                     && Vector2.Distance(center,
                                                         new Vector2(actor.Position.X, actor.Position.Y)) <= radius
                                                     && actor.IsAggressiveTo(claimer))
                               .Count > 0;
    }

    /// <summary>
    /// True only for a non-zero id that resolves to an actor with a session who is not dead.
    /// </summary>
    private bool IsLivePlayer(uint entityId)
    {
        return entityId != 0 && world.ActorManager.TryGetActor(entityId, out var actor) &&
            actor.Session != null && !actor.IsDead;
    }

    /// <summary>
    /// The refusal has Status false, an empty budget and item list, and NoAccess permissions. It
    /// reports the given state so the client can show why the claim failed.
    /// </summary>
    private void SendClaimRefusal(AccountSession session, uint workshopId, WorkshopState state)
    {
        world.QueueService.Queue(session,
            MessageTransformer.New<WorkshopNetworkWorkshopModeReceiptMessage>(item =>
            {
                item.Budget = 0;
                item.WorkshopID = workshopId;
                item.WorkshopItemCount = 0;
                item.Status = false;
                item.WorkshopState = (uint)state;
                item.WorkshopItems = new List<WorkshopNetworkWorkshopModeReceiptMessage.WorkshopItem>();
                item.Permissions = WorkshopPermissions.NoAccess;
            }));
    }

    /// <summary>
    /// Clears any pending defense delay, then resets the workbench to FreeToClaim with no owner,
    /// claimant or contestant and the wall off. Workshop builds are cleared after the state change.
    /// </summary>
    public void ReleaseWorkshop(uint workshopId)
    {
        defenseDelays.TryRemove(workshopId, out _);
        var workshop = world.ObjectManager[workshopId];
        if (workshop?.GetComponent<WorkshopNetworkSnapshotComponent>() == null)
            return;

        workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
        {
            item.WorkshopState = WorkshopState.FreeToClaim;
            item.WorkshopFlagStatus = WorkshopState.NoState;
            item.StateTransition = 0x32;
            item.StateTimeout = 0;
            item.Owner = 0;
            item.Claimant = 0;
            item.Contestant = 0;
            item.WallActive = false;
        });
        ClearWorkshopBuild(workshopId);
        Logging.Write(LogLevel.Information, "Workshop {0} released", workshopId.ToHex());
    }

    /// <summary>Releases an unheld workshop, or hands a leaving contester's workshop back to its claimant.</summary>
    private void ReleaseWorkshopOrRestoreClaimant(uint workshopId, uint leaver)
    {
        var network = world.ObjectManager[workshopId]?.GetComponent<WorkshopNetworkSnapshotComponent>();
        if (network == null)
            return;
        // When the leaver is only the contestant and someone else holds the claim, the contest
        // ends in the claimant's favour and the workshop is not released.
        if (network.Claimant != leaver && network.Claimant != 0 && network.Contestant == leaver)
        {
            EndContest(workshopId, false);
            return;
        }

        ReleaseWorkshop(workshopId);
    }
    #endregion

    private void ReleaseWorkshopsOf(uint entityId)
    {
        // Only public workshops where the entity is the claimant or the contestant are handled; &&
        // binds tighter than ||, so a null component also skips.
        foreach (var kv in Workshops)
        {
            if (!kv.Value.PublicWorkShop)
                continue;
            var network = world.ObjectManager[kv.Key]?.GetComponent<WorkshopNetworkSnapshotComponent>();
            if (network == null || network.Claimant != entityId && network.Contestant != entityId)
                continue;

            // A claimant whose workshop is held keeps ownership while offline: claimant and
            // contestant are cleared, the state becomes OwnedOwnerOffline, and the change is saved
            // at once.
            if (network.Claimant == entityId && HeldByOfflineOwner(kv.Key))
            {
                // A held workshop keeps its owner while they are offline.
                world.ObjectManager[kv.Key].UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
                {
                    item.Claimant = 0;
                    item.Contestant = 0;
                    item.WorkshopState = WorkshopState.OwnedOwnerOffline;
                    item.WorkshopFlagStatus = WorkshopState.NoState;
                    item.WallActive = false;
                });
                SavePersistentWorkshops();
                continue;
            }
            // Every other case either releases the workshop or, if the leaver was only contesting,
            // hands it back to its claimant.
            ReleaseWorkshopOrRestoreClaimant(kv.Key, entityId);
        }
    }
}
