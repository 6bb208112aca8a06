/*
 * Handles requests from individual players during a Babylon match, along with the match's periodic
 * upkeep: view data echo, perk card changes and pack openings, map votes, loot spawning, storm
 * damage ticks, clock sync and end-of-match routing. Each request arrives with an AccountSession
 * and usually a message. It changes the shared match State, the actor's components or the actor's
 * Babylon perk card inventory, then queues replies through worldState to that session or to
 * everyone. Spectating works as a chain. RequestSpectatorTarget checks the caller, UpdateSpectator
 * builds an ordered list of living candidates and narrows it with WatchedSide, and the choice is
 * written into the spectator's QuickPlaySpectatorComponent. PosFromMapCoord turns normalized map
 * coordinates into world units.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using static Server76.Logic.Data.Snapshots.Models.PerkCardNetworkData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Babylon;


public partial class BabylonMatch
{
    public void QuickPlayPlayerViewData(AccountSession session, QuickPlayPlayerViewDataComponent msg)
    {
        // The client's own camera data is written into its actor's component, so other systems can
        // read this player's current view from it.
        session.ActiveActor.UpdateComponent<QuickPlayPlayerViewDataComponent>(view =>
        {
            // Copy the replicated fields out of the raw echo.
            view.TimeStamp = msg.TimeStamp;
            view.Pitch = msg.Pitch;
            view.Yaw = msg.Yaw;
            view.EyeLevel = msg.EyeLevel;
            // Stamped last so the view is always addressed to this player.
            view.Owner = session.ActiveActor.EntityId;
        });
    }

    public void PerkCardReset(AccountSession session)
    {
        // Only the requesting session is notified; no server-side deck state is touched here.
        worldState.QueueService.Queue(session, MessageTransformer.New<NotifyBabylonPerkCardDeckReset>());
    }

    public void BabylonRequestPerkCardChange(AccountSession session, RequestPerkCardChangesMsg msg)
    {
        worldState.perkCardHandler.RequestPerkCardChanges(session, msg); // send owned active changes and issue response
        Logging.Write(LogLevel.Debug, "Perk card changes requested and sent");
    }

    public void MapVote(AccountSession session, QuickPlayMapVotingCastVoteMsg msg)
    {
        // Only index 0 counts toward map0votes; every other index, including values above 1,
        // counts toward map1votes.
        if (msg.VotedMapIndex == 0) { State.map0votes += 1; }
        else { State.map1votes += 1; }

        // The vote is broadcast to every client, tagged with the voter's entity ID so clients can
        // show who voted for which map.
        worldState.QueueAll(MessageTransformer.New<QuickPlayMapVotingVoteCastedMsg>(item =>
        {
            item.VotedMapIndex = msg.VotedMapIndex;
            item.PlayerEntityID = session.ActiveActor.EntityId;
        }));
        Logging.Write(LogLevel.Debug, "Babylon Player {0} voted {1}", session.ActiveActor.EntityId.ToHex(), msg.VotedMapIndex);
    }

    public void FakeVote(AccountSession session)
    {
        // Queued only to this session, with uint.MaxValue as the voter ID instead of a real
        // entity; the vote tallies in State are left unchanged.
        worldState.QueueService.Queue(session, MessageTransformer.New<QuickPlayMapVotingVoteCastedMsg>(item =>
                 {
                     item.VotedMapIndex = 0;
                     item.PlayerEntityID = uint.MaxValue; }));
    }

    /// <summary>
    /// Spawns one object at a random ground point inside the current world circle, then files it in
    /// the State table that matches its kind.
    /// </summary>
    private void DynamicLootSpawn(uint objectType, WorldSpaceSignature worldSpaceSignature, bool usesScripts = false)
    {
        // Loot lands on a random point inside the current circle.
        Vector3 lootPlacement = worldState.WorldSim.SetHeight(State.WorldCircle.RandomPositionWithin().ToVector3(), WorldStateService.Appalachia, true);
        // A fresh entity ID comes from the pool, objectType is passed for both type arguments, the
        // count is 1 and the rotation is zero.
        TesObject crate = worldState.ObjectManager.CreateAndSpawnObject(
            worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
            objectType,
            objectType,
            1,
            new(0, 0, 0),
            lootPlacement,
            WorldStateService.Appalachia,
            formType: worldSpaceSignature);

        // These checks are independent of each other, so an object that matches more than one
        // condition is registered in each matching place, keyed by its entity ID.
        if (worldSpaceSignature == WorldSpaceSignature.SupplyCreates)
        {
            State.SupplyCrates[crate.EntityId] = crate;
        }

        if (objectType == Briefcase)
        {
            State.Pickups[crate.EntityId] = crate;
        }

        if (worldSpaceSignature == WorldSpaceSignature.Pip001SiloAddress)
        {
            // Objects spawned with this signature get a power armor frame prepared on them right
            // after spawning.
            worldState.PowerArmor.PrepareWorldFrame(crate, 0);
        }
    }

    private void CheckStormzoneDamage(bool logging)
    {
        // Whole seconds are truncated, so calls at 12.3 s and 12.9 s both give 12 and the second
        // one returns early; damage is applied at most once per elapsed second, however often this
        // runs.
        var sec = (int)State.elapsedtime.TotalSeconds;
        if (sec == State.lastStormDamageSecond) { return; }
        State.lastStormDamageSecond = sec;

        var safe_circle = State.GetCircle();

        // Per second rate taken from the current circle's game global.
        int globalIndex = Math.Clamp(State.CircleID, 0, StormDamageGlobals.Length - 1);
        float stormRadDamage = worldState.DataService.Get<GLOB>(StormDamageGlobals[globalIndex])?.Fltv
            ?? StormDamageFallbacks[globalIndex];

        // Storm rad damage spell, read from the record rather than hardcoded so a
        // build without it falls back to the known 5 instead of losing all damage.
        SPEL stormSpell = worldState.DataService.Get<SPEL>(BabylonStormHazard.Spell);
        // Takes the magnitude of the first spell effect whose base effect ID matches; if any link
        // in the chain is null, 5 is used.
        float stormRadSpellDamage = stormSpell?.Effects?.Effects
            ?.FirstOrDefault(effect => effect.Baseeffect == 4149706)?.Effectdata?.Magnitude ?? 5;

        // A session bound actor can show up in both lists, so each actor is only hit once.
        foreach (Actor actor in State.alivePeers.Select(item => item.ActiveActor).Concat(worldState.ActorManager.GetActors()).DistinctBy(actor => actor.EntityId).ToList())
        {
            // Actors that are disabled, dead or in another location are never damaged.
            if (actor.Disabled || actor.IsDead || actor.LocationId != WorldStateService.Appalachia) { continue; }

            // The distance is used only in the debug log; membership is decided by
            // PointWithinCircle.
            float dist = Vector2.Distance(safe_circle.Center, actor.Position.ToVector2());

            if (safe_circle.PointWithinCircle(actor.Position.ToVector2()) == false)
            {
                // Only actors with Babylon AI data, or session-bound actors whose loading screen
                // has finished, take damage, so a player who is still loading is spared.
                if (actor.AI?.Babylon != null || (actor.IsSessionBound && actor.LoadingScreenWaitState == LoadingScreenWaitStates.LoadingComplete))
                {
                    if (logging == true)
                    {
                        Logging.Write(LogLevel.Debug, "Actor {0} with position {1} inside storm, distance from safe center: {2}, safe radius {3} - Circle ID: {4}, dmg/s {5}",
                            actor.EntityId.ToHex(), actor.Position, dist, safe_circle.Radius, safe_circle.CircleId, stormRadDamage);
                    }

                    // Moving and stationary storms deal the same amounts; they differ only in
                    // which setting can turn them off and in the hit label.
                    if (State.StormMoving)
                    {
                        if (!Settings.Instance.NWDisableMovingStormDamage) { worldState.Combat.RequestHitsOnActorFromServer(actor, stormRadDamage, "Inside Moving Storm - Rad Dmg", stormRadSpellDamage); }
                    }
                    else
                    {
                        if (!Settings.Instance.NWDisableStationaryStormDamage) { worldState.Combat.RequestHitsOnActorFromServer(actor, stormRadDamage, "Inside Stationary Storm - Rad Dmg", stormRadSpellDamage); }
                    }
                }
            }

        }
    }

    private void UpdateBabylonComponents(uint players, uint alivePlayers, uint deadPlayers, bool loadedPlayers)
    {
        // Client and server clock need to be in sync, otherwise the storm can't be properly rendered
        var curTimeMs = (uint)(State.timer.TotalSeconds * 1000);
        var babylonClockMs = (uint)(State.elapsedtime.TotalSeconds * 1000);
        if (curTimeMs < 100) { curTimeMs = 1; }

        // The scripted storm owns the clock and the circle while it runs.
        if (!worldState.BabylonManager.StormSim.Active)
        {
            worldState.BabylonManager.UpdateClock(babylonClockMs, State.timerpaused, worldState.Timestamp);
        }

        // Staging receives the elapsed match clock when sendclock is set, and the timer value
        // otherwise.
        worldState.BabylonManager.UpdateStaging(State.stagestate, State.sendclock ? babylonClockMs : curTimeMs, loadedPlayers);
        worldState.BabylonManager.UpdateFacade(players, alivePlayers, players, State.ShutdownTime);
    }

    public void RequestBabylonRedeemCard(AccountSession session, RequestBabylonRedeemCardMsg msg)
    {
        Logging.Write(LogLevel.Debug, "Actor {0} redeeming overseer tickets for perk card index {1}",
            session.ActiveActor.EntityId.ToHex(), msg.PerkCardIndex);

        // The redeemed card lands in the Babylon collection.
        session.ActiveActor.BabylonPerkCardsInventory.TryAdd(PerkCardHandler.NextPerkCardHandle(session.ActiveActor.BabylonPerkCardsInventory), new PerkCard()
        {
            Foil = false,
            Rank = PerkCardRank.Rank1,
            PerkCardFormID = worldState.DataService.GetPCRDForm(msg.PerkCardIndex),
            PerkCardIndex = msg.PerkCardIndex,
            Shared = false,
            State = PerkCardState.Inventory
        });
        // Pushes the updated perk cards to the client after the inventory change.
        worldState.perkCardHandler.SetPerkCards(session, true);
    }

    public void RequestPerkCardPack(AccountSession session, RequestOpenBabylonPerkCardPackMsg msg)
    {
        // A missing or empty form list returns before ConsumePack, so no pack charge is spent when
        // there is nothing to draw from.
        var entry = worldState.DataService.Get<FLST>(4122027);
        if (entry is null) { return; }
        if (!(entry.Formids?.Count > 0)) { return; }

        // Each opened pack spends an earned charge
        if (!OverseerProgression.ConsumePack(session)) { return; }

        // A random position in the form list picks the card form to award.
        int selection = MersenneRandom.Random(0, entry.Formids.Count);
        uint RandomCard = entry.Formids[selection];

        BGSPackCardData newCard = new BGSPackCardData();
        // Duplicates are detected by form ID alone, whatever the rank or state of the owned card.
        PerkCard perkCardCheck = session.ActiveActor.BabylonPerkCardsInventory.Values.Where(item => item.PerkCardFormID == RandomCard).FirstOrDefault();

        if (perkCardCheck is not null)
        {
            // Duplicates convert into tokens and overseer xp rather than a card
            newCard = new BGSPackCardData()
            {
                PerkCardIndex = worldState.DataService.GetPCRDIndex(RandomCard),
                Rank = 0,
                DuplicateOverseerXP = 1000,
                OverseerTickets = 50,
                Foil = false
            };

            // Adds the 50 tickets recorded on newCard to the currency with this form ID.
            session.ActiveActor.Inventory.ModifyCurrency(session, 0x557B22, newCard.OverseerTickets);

            // Awards 1000 overseer XP, using game settings for the level base and growth, with
            // defaults of 1000 and 0.04 when those settings are absent.
            OverseerProgression.Award(session,
                1000,
                worldState.DataService.GetGameSettingFloat("fBabylonXPBase", 1000f),
                worldState.DataService.GetGameSettingFloat("fBabylonXPGrowth", 0.04f));
        }
        else
        {
            // Store the newly generated perk card into the actor's babylon inventory
            newCard = new BGSPackCardData()
            {
                PerkCardIndex = worldState.DataService.GetPCRDIndex(RandomCard),
                Rank = 0,
                DuplicateOverseerXP = 0,
                OverseerTickets = 0,
                Foil = false
            };

            session.ActiveActor.BabylonPerkCardsInventory.TryAdd(PerkCardHandler.NextPerkCardHandle(session.ActiveActor.BabylonPerkCardsInventory), new PerkCard()
            {
                Foil = newCard.Foil,
                Rank = (PerkCardRank)newCard.Rank,
                PerkCardFormID = RandomCard,
                PerkCardIndex = newCard.PerkCardIndex,
                Shared = false,
                State = PerkCardState.Inventory
            });
        }

        // The whole Babylon inventory is sent, not just the new card, because the message sets
        // ClearInventory and the client rebuilds its list from this data.
        List<PerkCardNetworkDataInventoryItem> perkCardList = new List<PerkCardNetworkDataInventoryItem>();
        foreach (KeyValuePair<ushort, PerkCard> entryItem in session.ActiveActor.BabylonPerkCardsInventory)
        {
            perkCardList.Add(new PerkCardNetworkDataInventoryItem()
            {
                PerkCardState = (byte)entryItem.Value.State,
                Foil = entryItem.Value.Foil,
                Handle = entryItem.Key,
                PerkCardIndex = entryItem.Value.PerkCardIndex,
                Rank = (byte)entryItem.Value.Rank
            });

            Logging.Write(LogLevel.Debug, "Actor {5} Perk Card Inventory - Handle:{0}, CardForm:{1},State:{2},Rank:{3},Shared:{4}", entryItem.Key, entryItem.Value.PerkCardFormID.ToString(), entryItem.Value.State, entryItem.Value.Rank, entryItem.Value.Shared, session.ActiveActor.EntityId.ToHex());
        }

        // The card list and the opened pack result travel together in a single large data transfer
        // to this session.
        worldState.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = LargeDataTransferTypes.BabylonPerkCardInventory;
            item.DataStream = new LargeDataPerkCardChanges()
            {
                Data = new PerkCardNetworkData()
                {
                    ClearInventory = true,
                    InventoryCount = (UInt16)perkCardList.Count(),
                    InventoryList = perkCardList,
                    SharedPerkCardHandle = session.ActiveActor.BabylonPerkCardsInventory.Where(i => i.Value.Shared == true).FirstOrDefault().Key,
                    OpenedCardPackData = new List<BGSPackCardData>() { newCard },
                    OpenedCardPackDataChanged = true,
                    OpenedCardPackDataCount = 1,
                }
            };
        }));

        Logging.Write(LogLevel.Debug, "Babylon Perkcard Pack requested.. returned card {0}", RandomCard);
        // The Babylon state is saved after the reply is queued, so the new card or currency change
        // is persisted.
        worldState.SaveService.SaveBabylonState(session); // save to database
    }

    public void EndMatchforPlayer(AccountSession session, uint killerid = 0, uint endmatchreason = 2, bool onteam = false)
    {
        // A team win ends the match for the whole winning team.
        if (endmatchreason == 5)
        {
            // For reason 5 this session gets no individual end reason here; TryFinishWinningTeam
            // handles the team.
            TryFinishWinningTeam();
            return;
        }

        SendEndReason(session, endmatchreason, killerid);
    }

    // Moves an eliminated player's camera to the next or previous living combatant.
    public void RequestSpectatorTarget(AccountSession session, bool reverse = false)
    {
        if (session.IsDisconnected) { return; }

        Actor spectator = session.ActiveActor;
        // Only actors that are in Babylon and dead in it can spectate.
        if (spectator == null || !spectator.IsInBabylon || !spectator.IsInBabylonDead) { return; }

        // Spectating stops once the match is shutting down.
        if (State.ShutdownTime != uint.MaxValue) { return; }

        // Reverse cycles backwards through the candidate order; otherwise it moves forward by one.
        UpdateSpectator(spectator, reverse ? -1 : 1);
    }

    /// <summary>
    /// Step 0 refreshes the current target without cycling, while +1 or -1 moves through the
    /// candidate list.
    /// </summary>
    private void UpdateSpectator(Actor spectator, int step = 0)
    {
        BabylonSide side = SideOf(spectator);

        // Living players and AI, the spectator's own side first, then teams, then by side and entity.
        List<Actor> targets = State.alivePeers
            .Where(peer => !peer.IsDisconnected && peer.ActiveActor != null && peer.ActiveActor.IsInBabylon && peer.ActiveActor.IsInBabylonAlive)
            .Select(peer => peer.ActiveActor)
            .Concat(State.aliveAIPlayers)
            .Where(actor => actor.EntityId != spectator.EntityId)
            .Select(actor => (Actor: actor, Side: SideOf(actor)))
            .OrderByDescending(entry => entry.Side.Equals(side))
            .ThenBy(entry => entry.Side.IsTeam)
            .ThenBy(entry => entry.Side.Id)
            .ThenBy(entry => entry.Actor.EntityId)
            .Select(entry => entry.Actor)
            .ToList();

        QuickPlaySpectatorComponent current = spectator.GetComponent<QuickPlaySpectatorComponent>();

        // When WatchedSide finds a side, only that side's survivors remain as candidates; a null
        // result keeps all of them.
        if (WatchedSide(spectator, current.SpectatorData_Target, targets) is BabylonSide watched)
        {
            targets = targets.Where(actor => SideOf(actor).Equals(watched)).ToList();
        }

        // A fresh elimination keeps the camera on the fallen body for a moment.
        if (step == 0
            && current.SpectatorData_Target != uint.MaxValue
            && !targets.Any(actor => actor.EntityId == current.SpectatorData_Target)
            && State.EliminatedAt.TryGetValue(current.SpectatorData_Target, out uint eliminatedAt)
            && worldState.Timestamp - eliminatedAt < SpectateEliminationHoldMs)
        {
            // The component keeps pointing at the eliminated actor until SpectateEliminationHoldMs
            // has passed; a user-requested step skips this hold.
            return;
        }

        if (targets.Count == 0)
        {
            // The component is cleared only when it still holds a target or cycling is still
            // allowed, so repeated empty refreshes do not rewrite it.
            if (current.SpectatorData_Target != uint.MaxValue || current.SpectatorData_CanCycleTarget)
            {
                spectator.UpdateComponent<QuickPlaySpectatorComponent>(item =>
                {
                    item.SpectatorData_Target = uint.MaxValue;
                    item.SpectatorData_CanCycleTarget = false;
                    item.PlayerData = new()
                    {
                        Owner = 0xFFFFFFFF,
                        TimeStamp = 0xFFFFFFFF
                    };
                });
            }
            return;
        }

        int index = targets.FindIndex(actor => actor.EntityId == current.SpectatorData_Target);
        // This branch runs only on the first pick, when there is no current target and an
        // eliminator is recorded for the spectator.
        if (index < 0 && current.SpectatorData_Target == uint.MaxValue && State.Eliminators.TryGetValue(spectator.EntityId, out uint killerId))
        {
            // The first pick starts on whoever eliminated the spectator.
            int killerIndex = targets.FindIndex(actor => actor.EntityId == killerId);
            // Subtracting step cancels the step added below. With targets [A,B,K] the killer K
            // sits at index 2; step 1 gives 1, then (1+1+3)%3 = 2, so the camera lands on K for
            // any step. A killer who is not a candidate gives -1, which picks targets[0].
            index = killerIndex >= 0 ? killerIndex - step : -1;
        }

        // Adding Count before the modulo makes backward steps wrap around; index 0 with step -1
        // and three targets gives (0-1+3)%3 = 2, the last candidate.
        Actor target = targets[index < 0 ? 0 : (index + step + targets.Count) % targets.Count];

        if (target.EntityId != current.SpectatorData_Target)
        {
            Logging.Write(LogLevel.Debug, "NW spectate: {0} -> {1} {2} (step {3}, {4} candidates, lifeState {5}, IsDead {6})",
                spectator.EntityId.ToHex(), target.EntityId.ToHex(), target.Name, step, targets.Count,
                target.GetComponent<ActorCoreSnapshotComponent>()?.ActorLifeState, target.IsDead);
        }

        // AI targets have no view data, so the timestamp sent falls back to uint.MaxValue.
        QuickPlayPlayerViewDataComponent view = target.IsAI ? null : target.GetComponent<QuickPlayPlayerViewDataComponent>();

        spectator.UpdateComponent<QuickPlaySpectatorComponent>(item =>
        {
            item.SpectatorData_Target = target.EntityId;
            item.SpectatorData_CanCycleTarget = true;
            item.PlayerData = new()
            {
                Owner = target.EntityId,
                TimeStamp = view?.TimeStamp ?? uint.MaxValue
            };
        });
    }

    // The side whose survivors the spectator follows: their own while it lives, then the
    // side of the current target, then the first surviving side along the chain of eliminators.
    private BabylonSide? WatchedSide(Actor spectator, uint currentTarget, List<Actor> survivors)
    {
        // The sides that still have a living candidate, compared by BabylonSide equality.
        HashSet<BabylonSide> aliveSides = survivors.Select(actor => SideOf(actor)).ToHashSet();

        BabylonSide ownSide = SideOf(spectator);
        if (aliveSides.Contains(ownSide)) { return ownSide; }

        if (currentTarget != uint.MaxValue && State.MatchSides.TryGetValue(currentTarget, out BabylonSide targetSide) && aliveSides.Contains(targetSide))
        {
            return targetSide;
        }

        // The eliminator chain is followed first from the current target, then from the spectator.
        foreach (uint start in new uint[] { currentTarget, spectator.EntityId })
        {
            uint victim = start;
            // The depth cap of 64 ends the walk if the eliminator entries form a loop.
            for (int depth = 0; depth < 64; depth++)
            {
                // The walk stops at a victim with no recorded killer, a killer ID of 0 or
                // uint.MaxValue, a self-elimination, or a killer with no known side.
                if (!State.Eliminators.TryGetValue(victim, out uint killer)
                    || killer == 0
                    || killer == uint.MaxValue
                    || killer == victim
                    || !State.MatchSides.TryGetValue(killer, out BabylonSide killerSide))
                {
                    break;
                }

                if (aliveSides.Contains(killerSide)) { return killerSide; }

                victim = killer;
            }
        }

        return null;
    }

    // One route point in world units, converted the same way as the circle formula.
    public static Vector3 PosFromMapCoord(Vector2 mapCoord, Vector2 mapCenterPos, float posZ = 0f, uint mapRadius = 55296)
    {
        // This works out to x = cx + r(2u-1) and y = cy - r(2v-1), so Y is flipped. For example, u
        // = 1 gives cx + 55296, u = 0.5 gives cx, and v = 1 gives cy - 55296.
        return new Vector3(mapCenterPos.X + (mapRadius - (mapRadius * 2) * (1f - mapCoord.X)), mapCenterPos.Y - (mapRadius - (mapRadius * 2) * (1f - mapCoord.Y)), posZ);
    }

    public static Vector3 PosFromMapCoord(Vector2 mapCoord, float posZ = 0f, uint mapRadius = 55296)
    {
        // Uses the world origin as the map center.
        return PosFromMapCoord(mapCoord, new Vector2(0, 0), posZ, mapRadius);
    }
}
