/*
 * Decides whether a player may claim or contest a workshop and runs the contest itself. Contested
 * workshops also expose a cached camp build radius, cached repair-kit lookups, item scrapping with
 * a chance to learn a recipe, and per-workbench recipe-condition replies. Claim state lives in
 * each workshop object's WorkshopNetworkSnapshotComponent (state, claimant, contestant, progress),
 * while ownership records live in Workshops. A contest starts only on a FORTIFIED workshop held by
 * someone else. A timer callback then re-checks the contest on every run and advances progress
 * until EndContest awards the workshop or one of its branches deletes the timer.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Linq;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using System.Numerics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Components = Server76.Logic.Data.Snapshots.Components;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        // Build radius of the camp workbench, read from its PRPS.
        public float CampBuildRadius
        {
            get
            {
                // Zero doubles as the "not yet resolved" marker, so a resolved value of 0 would
                // repeat the lookup on every read.
                if (campBuildRadius == 0f)
                {
                    // Any null along the chain (workbench form, its property list, or the matching
                    // actor value) falls back to 1500.
                    campBuildRadius = world.DataService.Get<CONT>(CampWorkbenchFormId)?.Properties?.FirstOrDefault(p => p.Actorvalue == WorkshopBuildRadiusAv)?.Value ?? 1500f;
                    Logging.Write(LogLevel.DEBUG, "Camp build radius resolved to {0} from WorkshopWorkbenchCamp PRPS.", campBuildRadius);
                }
                return campBuildRadius;
            }
        }

        // Returns true when the fortify is refused and already reported to the player.
        private bool TryRefuseWorkshopClaim(AccountSession session, uint workshopId)
        {
            var actor = session.ActiveActor;
            // A workshop without a snapshot component is not refused, so the caller carries on
            // with the fortify.
            if (world.ObjectManager[workshopId]?.GetComponent<WorkshopNetworkSnapshotComponent>() is not { } comp)
                return false;

            // Release dead holds before they block a new fortify
            if (comp.WorkshopState == WorkshopState.FORTIFIED && comp.Claimant != 0 && !IsLivePlayer(comp.Claimant) && !HeldByOfflineOwner(workshopId))
            {
                ReleaseWorkshop(workshopId);
                // The component is fetched again after the release so the checks below see the
                // post-release claimant and state rather than the old hold.
                comp = world.ObjectManager[workshopId].GetComponent<WorkshopNetworkSnapshotComponent>();
            }

            // The current claimant re-fortifying their own workshop is never refused.
            if (comp.Claimant == actor.EntityId)
                return false;

            // A workshop held by its offline owner transfers back to whoever logs in
            if (comp.WorkshopState == WorkshopState.FORTIFIED
                && comp.Claimant == 0
                && HeldByOfflineOwner(workshopId)
                && Workshops[workshopId].ownerCharacterId == session.PlayerSession.Id)
            {
                // The owner is matched by character id, and both the component's claimant and the
                // ownership record are switched to the new session's entity id.
                world.ObjectManager[workshopId].UpdateComponent<WorkshopNetworkSnapshotComponent>(item => item.Claimant = actor.EntityId);
                Workshops[workshopId].ownerEntityID = actor.EntityId;
                return false;
            }

            // Any other fortified hold, including an offline owner's hold seen by a different
            // character, is refused and reported as FORTIFIED.
            if (comp.WorkshopState == WorkshopState.FORTIFIED)
            {
                SendClaimRefusal(session, workshopId, WorkshopState.FORTIFIED);
                return true;
            }

            if (comp.WorkshopState == WorkshopState.CONTESTED || comp.WorkshopState == WorkshopState.BEING_FORTIFIED)
            {
                // An in-progress fortify blocks others only while its contestant is a live player
                // other than this actor; a vanished contestant does not block.
                if (comp.Contestant != actor.EntityId && IsLivePlayer(comp.Contestant))
                {
                    SendClaimRefusal(session, workshopId, WorkshopState.BEING_FORTIFIED);
                    return true;
                }
            }

            var hostiles = HostilesNearWorkshop(workshopId, actor);
            // Availability is refreshed with the hostile result whether or not the claim then goes
            // ahead.
            RefreshClaimAvailability(workshopId, hostiles);
            if (hostiles)
            {
                Logging.Write(LogLevel.DEBUG, "Workshop {0} cannot be claimed by {1}: hostiles nearby", workshopId.ToHex(), actor.EntityId.ToHex());
                SendClaimRefusal(session, workshopId, WorkshopState.UNOWNED);
                return true;
            }

            return false;
        }

        // True when an in-progress fortify is no longer valid
        private bool ShouldAbortCapture(uint workshopId, uint claimerEntityId)
        {
            // Checks run in order: claimer missing or dead, workshop gone, claimer out of range,
            // then hostiles nearby.
            if (!world.ActorManager.TryGetActor(claimerEntityId, out var claimer) || claimer.IsDead)
                return true;

            if (world.ObjectManager[workshopId] == null)
                return true;

            // Distance is measured in the X/Y plane only. For example, a claimer at (300, 400)
            // relative to the claim center is 500 away and aborts when ClaimRadius is below 500.
            if (Vector2.Distance(ClaimCenter(workshopId), new Vector2(claimer.Position.X, claimer.Position.Y)) > ClaimRadius(workshopId))
                return true;

            return HostilesNearWorkshop(workshopId, claimer);
        }

        public void WorkshopNetworkContestWorkshop(AccountSession session, WorkshopNetworkContestWorkshopMessage msg)
        {
            Logging.Write(LogLevel.DEBUG, "WorkshopNetworkContestWorkshopMessage: Workshop id {0}", msg.WorkshopID.ToString());
            var actor = session.ActiveActor;
            var workshop = world.ObjectManager[msg.WorkshopID];

            // Unknown workshops, or ones missing either the component or an ownership record, are
            // ignored without a reply.
            if (workshop?.GetComponent<WorkshopNetworkSnapshotComponent>() is not { } comp
                || !Workshops.TryGetValue(msg.WorkshopID, out var ws))
                return;

            if (!ws.PublicWorkShop)
                return;

            // Only a workshop fortified by someone other than this actor can be contested.
            if (comp.WorkshopState != WorkshopState.FORTIFIED || comp.Claimant == actor.EntityId)
                return;

            // A hold whose claimant is gone and not covered by an offline owner is released
            // instead of being contested.
            if (!IsLivePlayer(comp.Claimant) && !HeldByOfflineOwner(msg.WorkshopID))
            {
                ReleaseWorkshop(msg.WorkshopID);
                return;
            }

            // Failing the capture checks at the start is reported to the player as a FORTIFIED
            // refusal.
            if (actor.IsDead || ShouldAbortCapture(msg.WorkshopID, actor.EntityId))
            {
                SendClaimRefusal(session, msg.WorkshopID, WorkshopState.FORTIFIED);
                return;
            }

            // The timer closure captures these locals and the workshop object rather than the
            // message.
            var workshopId = msg.WorkshopID;
            var contester = actor.EntityId;
            // Progress restarts at 0 and the contestant is recorded; the timer below uses both to
            // recognise its own contest.
            workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
            {
                item.WorkshopState = WorkshopState.BEING_FORTIFIED;
                item.WorkshopFlagStatus = WorkshopState.BEING_FORTIFIED;
                item.StateTransition = 0;
                item.Contestant = contester;
                item.WallActive = true;
            });

            // Each run of the callback re-validates the contest and ends by either stepping
            // progress or deleting the timer.
            world.TimerService.CreateTimer(1, id =>
            {
                // The timer stops once the state leaves BEING_FORTIFIED (for example after
                // EndContest) or another contestant has taken over.
                if(world.ObjectManager[workshopId]?.GetComponent<WorkshopNetworkSnapshotComponent>() is not { } comp
                    || comp.WorkshopState != WorkshopState.BEING_FORTIFIED
                    || comp.Contestant != contester)
                {
                    // Workshop released or contest ended
                    world.TimerService.Delete(id);
                    return;
                }

                // If the defender is gone and the workshop is not held for an offline owner, it is
                // released and the contest disappears with it.
                if (!IsLivePlayer(comp.Claimant) && !HeldByOfflineOwner(workshopId))
                {
                    world.TimerService.Delete(id);
                    ReleaseWorkshop(workshopId);
                    return;
                }

                // The contester losing presence ends the contest in the defender's favour. Range
                // here is measured from the workshop object's position in the X/Y plane.
                if (!world.ActorManager.TryGetActor(contester, out var contestingActor)
                    || contestingActor.IsDead
                    || Vector2.Distance(new Vector2(workshop.Position.X, workshop.Position.Y), new Vector2(contestingActor.Position.X, contestingActor.Position.Y)) > ClaimRadius(workshopId))
                {
                    world.TimerService.Delete(id);
                    EndContest(workshopId, false);
                    return;
                }

                // Progress stops one step short of 200 and the following run awards the contest.
                // With a ContestStep of 10, progress goes 0, 10, …, 190 over 19 runs, and the 20th
                // run sees 190 + 10 = 200 and ends with the contester winning.
                if (comp.StateTransition + ContestStep < 200)
                {
                    workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item => item.StateTransition += ContestStep);
                    return;
                }

                world.TimerService.Delete(id);
                EndContest(workshopId, true);
            }, true, false, false);
        }

        private void EndContest(uint workshopId, bool contesterWins)
        {
            var workshop = world.ObjectManager[workshopId];

            if (workshop?.GetComponent<WorkshopNetworkSnapshotComponent>() is not { } comp)
                return;

            // The winner is read before the update because the update clears Contestant.
            var winner = contesterWins ? comp.Contestant : comp.Claimant;

            workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
            {
                item.WorkshopState = WorkshopState.FORTIFIED;
                item.WorkshopFlagStatus = WorkshopState.OWNED;
                // Progress is set to full and the wall is dropped whichever side wins.
                item.StateTransition = 200;
                item.Claimant = winner;
                item.Contestant = 0;
                item.WallActive = false;
            });

            Logging.Write(LogLevel.DEBUG, "Workshop {0} contest over: {1} holds it", workshopId.ToHex(), winner.ToHex());

            // Only a contester win changes the ownership record and counts toward the challenge
            // stat; a defender win keeps the existing owner.
            if (contesterWins && world.ActorManager.TryGetActor(winner, out var actor) && actor.Session != null)
            {
                SetWorkshopOwner(workshopId, actor.Session);
                world.ChallengeManager?.RecordStat(actor, "Workshops Claimed", 1, ChallengeTarget.Form(workshop.ReferenceFormID));
            }

            // The new owner is sent a workshop-mode receipt with an empty item list and the full
            // permission set. The budget comes from the component fetched at the start of this
            // method.
            if (contesterWins && world.ActorManager.TryGetActor(winner, out var player) && player.Session != null)
            {
                world.QueueService.Queue(player.Session, MessageTransformer.New<WorkshopNetworkWorkshopModeReceiptMessage>(item =>
                {
                    item.Budget = comp.Budget;
                    item.WorkshopID = workshopId;
                    item.WorkshopItemCount = 0;
                    item.Status = true;
                    item.WorkshopState = 6;
                    item.WorkshopItems = new();
                    item.Permissions = Server76.Common.Common.WorkshopPermissions.ITEMS | Server76.Common.Common.WorkshopPermissions.ACTORS
                    | Server76.Common.Common.WorkshopPermissions.BUILD_ITEMS | Server76.Common.Common.WorkshopPermissions.BUILD_ACTORS
                    | Server76.Common.Common.WorkshopPermissions.WALLS_AND_FLOORS | Server76.Common.Common.WorkshopPermissions.WIRE
                    | Server76.Common.Common.WorkshopPermissions.DECOR | Server76.Common.Common.WorkshopPermissions.ADVANCED;
                }));
            }
        }

        public void Tick(float deltaTime)
        {

        }

        /// <summary>
        /// Ownership records keyed by workshop object id, holding both the owner's character id and
        /// current entity id.
        /// </summary>
        public ConcurrentDictionary<uint, Workshop> Workshops = new();
        // Per workshop base: (power connect point object ref id, local pos)
        private readonly ConcurrentDictionary<uint, List<(uint ConnectType, Vector3 LocalPosition)>> wireNodesByBase = new();
        private readonly ConcurrentDictionary<string, uint> vendingKeywords = new();
        private readonly ConcurrentDictionary<uint, List<DisplayNode>> displayNodesByBase = new();
        private readonly object persistLock = new();
        private readonly ConcurrentDictionary<uint, float> defenseDelays = new();

        private readonly object recipeIndexLock = new();

        public WorkshopNetworkManager(WorldStateService world)
        {
            Logging.Write(LogLevel.DEBUG, "WorkshopNetworkManager initializing... ");
            // world is assigned before HookCampLifecycle runs.
            this.world = world;
            HookCampLifecycle();
        }

        // Resolved once and cached for later lookups
        private Dictionary<uint, float> ResolveRepairKitItems()
        {
            // The lock makes concurrent first calls build the table once; null means not yet
            // resolved.
            lock (repairKitLock)
            {
                if (repairKitItems != null)
                    return repairKitItems;

                var kits = new Dictionary<uint, float>();
                var esm = ServiceHost.GetService<ESMService>();
                // Without an ESM service an empty table is cached, so later calls do not retry.
                if (esm == null)
                    return repairKitItems = kits;

                var listId = esm.GetRawFormIdByEditorId(RepairKitListEditorId, "FLST");
                // A missing list yields no kits. Zero ids are skipped, and a repeated id simply
                // overwrites its own entry.
                foreach (var formId in world.DataService.Get<FLST>(listId)?.Formids ?? new List<uint>())
                {
                    if (formId != 0)
                        kits[formId] = ResolveRepairFraction(esm, formId);
                }

                Logging.Write(LogLevel.INFORMATIONAL, "Resolved {0} repair kit item form(s) from FLST {1}", kits.Count, listId.ToHex());
                return repairKitItems = kits;
            }
        }

        // A missing or non-positive UITV counts as a full repair
        private static float ResolveRepairFraction(ESMService esm, uint formId)
        {
            // The first four bytes of the field are read as a float; a field shorter than four
            // bytes, or a value of 0 or below, falls back to DefaultRepairKitFraction.
            var bytes = esm.GetRawForm(formId)?.Field("UITV");
            if (bytes != null && bytes.Length >= 4)
            {
                var value = BitConverter.ToSingle(bytes, 0);
                if (value > 0f)
                    return value;
            }
            return DefaultRepairKitFraction;
        }

        public void ScrapItem(AccountSession session, WorkbenchNetRequestScrapItemMessage msg)
        {
            var snap = session.ActiveActor.GetComponent<ActorCoreSnapshotComponent>();

            var origItem = session.ActiveActor.Inventory.GetItem(msg.ItemId);
            // Missing items and items with a locked equip state are ignored without any reply.
            if (origItem == null || origItem.IsEquipStateLocked)
            {
                return;
            }
            uint formId = origItem.ItemFormID;
            // The quantity is clamped into 1..stack size. For example, a request of 0 becomes 1, a
            // request of 10 on a stack of 3 becomes 3, and a stack count of 0 is treated as 1.
            uint qty = Math.Min(Math.Max(1, msg.Quantity), Math.Max(1, origItem.Count));
            // The scrap notice is queued before the scrap runs, carrying the actor's occupied
            // furniture id as the workshop id.
            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkScrapItemMessage>(item =>
            { 
                item.ItemID = msg.ItemId;
                item.WorkshopID = snap.OccupiedFurnitureId;
            }));

            var gave = ScrapInto(session.ActiveActor.EntityId, session.ActiveActor.EntityId, msg.ItemId, qty);
            // A null result means the scrap produced nothing, so the item is consumed here: the
            // whole entry is deleted when qty covers the stack, otherwise the count is reduced.
            if (gave == null)
            {
                Logging.Write(LogLevel.DEBUG, "Scrapped {0} x{1} (form {2}): yields nothing", msg.ItemId, qty, formId.ToHex());
                var inv = session.ActiveActor.Inventory;
                if (qty >= origItem.Count)
                {
                    inv.DeleteItem(msg.ItemId);
                }
                else
                {
                    origItem.Count -= qty;
                    inv.ItemUpdate(origItem);
                }
            }

            // A scrap with no yield is reported to the challenge manager as an empty component
            // list.
            var scrapped = gave?.Select(y => (y.Component, y.Count)).ToList() ?? new List<(uint, uint)>();

            world.ChallengeManager?.OnItemScrapped(session.ActiveActor, formId, qty, scrapped);

            // Each recipe taught by the scrapped form that the actor does not know yet gets one
            // learn roll. The method returns after the first success, so one scrap teaches at most
            // one recipe.
            var recipes = world.DataService.Query<COBJ>(item => item.Learnrecipefrom == formId)?.ToList();
            if (recipes != null)
            {
                foreach (var recipe in recipes)
                {
                    var recipeIndex = world.DataService.GetCOBJIndex(recipe.FormID);
                    if (session.ActiveActor.known_COBJ_Recipes.Contains(recipeIndex))
                        continue;

                    var learnChance = world.DataService.Get<GLOB>(recipe.Learnchance);
                    float learnThreshold = 100;
                    // Without a learn-chance global the threshold stays at 100.
                    if (learnChance != null)
                        learnThreshold = learnChance.Fltv;

                    if (MersenneRandom.Random(0, 100) <= learnThreshold)
                    {
                        world.QueueService.Queue(session, MessageTransformer.New<SyncLearnedRecipesMsg>(item =>
                    {
                        item.LearnedRecipeID = recipe.FormID;
                        item.ShowNotification = true;
                    }));
                        session.ActiveActor.known_COBJ_Recipes.Add(recipeIndex);
                        world.ChallengeManager?.RecordStat(session.ActiveActor, "Recipes Learned", 1, ChallengeTarget.Form(recipe.FormID));
                        return;
                    }
                }
            }
        }

        public void WorkshopNetworkRequestRecipeConditions(AccountSession session, WorkshopNetworkRequestRecipeConditionsMessage msg)
        {
            var actor = session.ActiveActor;
            // Placed workbenches resolve through the object manager first.
            var refFormId = world.ObjectManager.Contains(msg.WorkbenchID)
                ? world.ObjectManager[msg.WorkbenchID].ReferenceFormID
                : (world.DataService.QueryByFormID(msg.WorkbenchID)?.referenceFormID ?? msg.WorkbenchID);
            // Map the furniture's keywords to the recipes of that workbench.
            var target = world.DataService.Get<FURN>(refFormId)?.Keywordslist?.Keywords ?? new List<uint>();
            var recipeIndices = world.DataService.GetRecipesForWorkbench(target);

            var conditionData = new List<LargeDataRecipeConditions.RecipeConditionsData>();
            foreach (var recipeIndex in recipeIndices)
            {
                var recipe = world.DataService.Get<COBJ>(recipeIndex);
                if (recipe == null)
                continue;
                var compIndex = world.DataService.GetCOBJIndex(recipeIndex);
                // Recipes with Learnmethod 0 taught by an item the actor already carries are
                // learned here, before the conditions are evaluated.
                if (recipe.Learnmethod == 0 && recipe.Learnrecipefrom != 0
                && !actor.known_COBJ_Recipes.Contains(compIndex)
                && world.Inventories.ContainerHasItem(actor.EntityId, recipe.Learnrecipefrom))
                {
                    world.Inventories.LearnRecipesTaughtByItem(actor, recipe.Learnrecipefrom, true);
                }

                // Only recipes that have conditions are sent; unconditioned recipes produce no
                // entry.
                if (recipe.Conditions != null && recipe.Conditions.Count > 0)
                {
                    var canCraft = world.StoryManager.CheckConditions(recipe.Conditions, new() { actor = actor });
                    // Every visibility and truth flag mirrors the condition result, except
                    // IsEnabled and isTrueForLearnedRecipe, which are always true.
                    conditionData.Add(new(){ FormType = 0xA1, FormIndex = compIndex, IsEnabled = true, IsTrue = canCraft, isTrueForAllButHasPerkAndHasRecipeLearned = canCraft,
                    isTrueForLearnedRecipe = true, isTrueForEntitlement = canCraft, shouldBeVisibleInMenu = canCraft }) ;
                }
            }

            Logging.Write(LogLevel.DEBUG, "Sent actor {0} {1} recipe conditions for workbench {2} (base {3})",
                actor.EntityId.ToHex(), conditionData.Count, msg.WorkbenchID.ToString("X"), refFormId.ToString("X"));
            // The reply is one large-data transfer holding a single form-type group that contains
            // every collected entry.
            world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = Server76.Logic.Data.Snapshots.Structs.LargeDataTransferTypes.RECIPE_CONDITIONS;
                item.DataStream = new LargeDataRecipeConditions()
                {
                    WorkshopID = msg.WorkbenchID,
                    numFormTypes = 1,
                    Status = true,
                    RecipeConditionsList = new()
                    {
                        new()
                        {
                            ENUM_FORM_ID = 0xA1, RecipeConditionsDataList = conditionData
                        }
                    }
                };
            }));
        }
    }
}
