using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Player bounties: attacking innocent NPCs or murdering other players marks a player wanted,
/// whoever kills a wanted player collects a reward, and players may place bounties on each other.
///
/// The bounty is a persisted <see cref="PlayerCoreSnapshotComponent.BountyCaps"/> field that
/// changes by explicit game events only.
/// <see cref="PlayerCoreSnapshotComponent.BountyState1"/> mirrors "wanted or not" for the CK condition.
/// </summary>
public class BountyManager
{
    private readonly WorldStateService worldState;

    public BountyManager(WorldStateService worldState)
    {
        this.worldState = worldState;
    }

    /// <summary>
    /// Hits on one and the same victim open one assault record, not one per shot. The clock counts
    /// from the first assault; a kill closes the record.
    /// </summary>
    private const long AssaultRearmMs = 5 * 60 * 1000L;

    /// <summary>
    /// The killer of a wanted player receives this share of the caps taken from the corpse,
    /// topped up with a flat reward.
    /// </summary>
    private const float BountyRewardServerCut = 0.5f;

    /// <summary>
    /// Applies to the crime bounty and the player-placed bounty separately, so TotalBounty can
    /// reach twice this value.
    /// </summary>
    public const int MaxBounty = 10000;
    private const uint CapsCurrencyId = 15;
    /// <summary>
    /// Keywords marking a victim whose assault counts as a crime: humanoid NPCs and robots.
    /// </summary>
    private const string ActorTypeNPCToken = "0x00013794";
    private const string ActorTypeRobotToken = "0x0002CB73";
    /// <summary>AIDT aggression tiers whose NPCs are never innocent victims.</summary>
    private const Server76.Common.Common.AIDT_Aggression AggressionVeryAggressive = Server76.Common.Common.AIDT_Aggression.VeryAggressive;
    private const Server76.Common.Common.AIDT_Aggression AggressionFrenzied = Server76.Common.Common.AIDT_Aggression.Frenzied;

    /// <summary>
    /// The value is the world timestamp when the case opened. Stale entries are pruned only once
    /// the map grows past 4096.
    /// </summary>
    private readonly ConcurrentDictionary<(uint, uint), long> assaultRecords = new();   // (attacker, victim) → ms

    // Bounty added for each murder of a player.
    private const int PlayerMurderBounty = 50;
    // Flat reward paid to the killer of a wanted player on top of the share of the bounty.
    private const int WantedKillReward = 15;
    private const float CrimeWitnessRadius = 2048f; // NPC allies within this distance witness a crime

    /// <summary>Combined bounty of a player: crime bounty plus bounties placed by other players.</summary>
    public static int TotalBounty(PlayerCoreSnapshotComponent core) => core == null ? 0
        : Math.Max(0, core.BountyCaps) + Math.Max(0, core.PlayerPlacedBountyCaps);

    /// <summary>Wanted = a bounty is on the player.</summary>
    public bool IsWanted(Actor actor) => TotalBounty(actor?.GetComponent<PlayerCoreSnapshotComponent>()) > 0;

    public static void SyncWantedState(PlayerCoreSnapshotComponent core)
    {
        if (core != null)
        {
            // Derived from both bounty fields, so call this after every change to either;
            // otherwise the wanted flag lags the bounty.
            core.BountyState1 = TotalBounty(core) > 0 ? BountyStateWanted : BountyStateNotWanted;
        }
    }

    public const uint BountyStateNotWanted = 1;
    public const uint BountyStateWanted = 2;

    /// <summary>
    /// Crimes against NPCs: a hit or kill on a humanoid or robot that is not hostile to the attacker
    /// makes nearby allies of the victim turn on the attacker.
    /// </summary>
    public void RegisterNpcCrime(Actor attacker, Actor victim, bool killed)
    {
        if (worldState.WorldType == WorldTypes.Private)
        {
            return; // nobody else is in the room to witness anything
        }

        // && binds tighter than ||, so the keyword pair is one clause: a victim is skipped only
        // when it has neither keyword. A dead victim still counts when the call reports the kill.
        if (attacker?.Session == null || victim == null || !victim.IsAI || (!killed && victim.IsDead) ||
            !victim.HasKeyword(ActorTypeNPCToken) && !victim.HasKeyword(ActorTypeRobotToken) ||
            victim.IsFactionHostileTo(attacker) ||
            victim.AI?.AggressionLevel is AggressionVeryAggressive or AggressionFrenzied)
        {
            return;
        }

        var now = worldState.Timestamp;
        var key = (attacker.EntityId, victim.EntityId);
        // A case stays fresh for 300,000 ms. If it opened at 1,000,000, a hit at 1,299,999 is
        // fresh and a hit at 1,300,000 opens a new case.
        var fresh = assaultRecords.TryGetValue(key, out var openedAt) && now - openedAt < AssaultRearmMs;

        // The combat-target check runs only when a case opens, so a victim that fights back after
        // the first hit does not clear the attacker.
        if (!fresh)
        {
            // a victim already fighting the player is no innocent
            if (victim.AI?.Combat?.Target == attacker)
            {
                return;
            }
        }

        if (killed)
        {
            // A kill closes the case, so the next assault on that victim opens a new one.
            assaultRecords.TryRemove(key, out _);
        }
        else if (!fresh)
        {
            // An expired record is overwritten here, restarting the window from now.
            assaultRecords[key] = now; // hits on an already-open case keep its start time
        }

        // Runs on every qualifying hit, fresh case or not, so witnesses keep being angered while
        // the case stays open.
        RaiseCrimeResponse(attacker, victim);

        if (assaultRecords.Count > 4096)
        {
            // ConcurrentDictionary allows removal while it is being enumerated; only entries past
            // the window are dropped.
            foreach (var record in assaultRecords)
            {
                if (now - record.Value >= AssaultRearmMs)
                {
                    assaultRecords.TryRemove(record.Key, out _);
                }
            }
        }
    }

    /// <summary>
    /// Every NPC near the crime that is an ally or friend of the victim turns on the offender.
    /// </summary>
    private void RaiseCrimeResponse(Actor attacker, Actor victim)
    {
        // Compared squared, so 2048 units becomes 4,194,304 and no square root is taken per actor.
        var radiusSq = CrimeWitnessRadius * CrimeWitnessRadius;
        var witnesses = 0;

        foreach (var witness in worldState.ActorManager.GetActors())
        {
            if (witness == null || !witness.IsAI || witness.Disabled || witness.IsDead ||
                witness.EntityId == victim.EntityId ||
                witness.LocationId != victim.LocationId ||
                Vector3.DistanceSquared(witness.Position, victim.Position) > radiusSq)
            {
                continue;
            }

            var reaction = witness.GetFactionReaction(victim); // witness's own stance toward the victim's faction
            if (reaction != Server76.Common.Common.GroupCombatReaction.Ally && reaction != Server76.Common.Common.GroupCombatReaction.Friend)
            {
                continue;
            }

            if (witness.AI is { } aiCfg)
            {
                aiCfg.RegisterAnger(attacker.EntityId);
                witnesses++;
            }
        }

        if (witnesses > 0)
        {
            Logging.Write(LogLevel.Warning, "Crime against {0} witnessed by {1} ally NPC(s); {2} is now their enemy",
                victim.EntityId.ToHex(), witnesses, attacker.EntityId.ToHex());
        }
    }

    /// <summary>Adds to a player's crime bounty, capped at <see cref="MaxBounty"/>, and updates her wanted state.</summary>
    public void AddBounty(Actor criminal, int caps, string reason)
    {
        // Zero or negative amounts are ignored, so this path never lowers a bounty.
        if (criminal?.Session == null || caps <= 0)
        {
            return;
        }

        var total = 0;
        criminal.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            // A negative stored value counts as 0. Example: 9,980 plus a 50 murder bounty stops at
            // 10,000.
            item.BountyCaps = Math.Min(MaxBounty, Math.Max(0, item.BountyCaps) + caps);
            SyncWantedState(item);
            total = TotalBounty(item);
        });

        Logging.Write(LogLevel.Debug, "Bounty +{0} caps on player {1} ({2}), total now {3}",
            caps, criminal.EntityId.ToHex(), reason, total);
    }

    /// <summary>
    /// Death of a player at the hands of another: collects a wanted player's bounty, otherwise
    /// records the killing as a murder.
    /// </summary>
    public void HandlePlayerDeath(Actor victim, Actor killer)
    {
        if (worldState.WorldType == WorldTypes.Private)
        {
            return;
        }

        if (victim?.Session == null || killer?.Session == null || killer.EntityId == victim.EntityId)
        {
            return;
        }

        var victimCore = victim.GetComponent<PlayerCoreSnapshotComponent>();
        var bounty = TotalBounty(victimCore);

        // This branch returns, so killing a wanted player is never also recorded as murder,
        // whatever the PvP flags.
        if (bounty > 0)
        {
            worldState.ChallengeManager?.RecordStat(killer, "Wanted Players Killed", 1, ChallengeTarget.Of(victim));

            // The wanted player pays what she can of the bounty from her caps; the killer gets a
            // share of that plus a flat reward.
            var victimCurrencies = worldState.Inventories.GetCurrencies(victim.EntityId, true);
            // Held caps are clamped to int range before they are compared with the bounty.
            var victimCaps = victimCurrencies != null && victimCurrencies.TryGetValue(CapsCurrencyId, out var held)
                ? (int)Math.Min(int.MaxValue, held) : 0;
            // Example: a bounty of 300 on a victim holding 120 caps takes 120 and rewards 60 + 15
            // = 75. A victim with no caps pays nothing, and the killer still gets 15.
            var paid = Math.Min(victimCaps, bounty);
            if (paid > 0)
            {
                worldState.Inventories.GetInventory(victim.EntityId).ModifyCaps(victim.Session, -paid);
            }

            // The cast truncates: 7 caps paid gives 3 + 15 = 18.
            var reward = (int)(paid * BountyRewardServerCut) + WantedKillReward;
            worldState.Inventories.GetInventory(killer.EntityId).ModifyCaps(killer.Session, reward);

            // Both bounty kinds are cleared in full, even when the victim could pay only part.
            victim.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
            {
                item.BountyCaps = 0;
                item.PlayerPlacedBountyCaps = 0;
                SyncWantedState(item);
            });

            // addressed to the killer (flyout bonus line) and the victim (bounty lost)
            var settled = MessageTransformer.New<ActiveDuelClientMsg>(msg => msg.ActiveDuelMessage = new ActiveDuelMessage
            {
                DuelMessageType = ActiveDuelMessageType.BountyReward,
                WantedId = victim.EntityId,
                KillerId = killer.EntityId,
                BountyReward = (uint)reward,
            });
            worldState.QueueService.Queue(killer.Session, settled);
            worldState.QueueService.Queue(victim.Session, settled);
            // The leaderboard gets the whole bounty, not the amount taken from the victim.
            worldState.SurvivalLeaderboard?.OnBountyCollected(killer, bounty);

            Logging.Write(LogLevel.Debug, "Bounty of {0} caps on {1} collected by {2} (took {3}, rewarded {4})",
                bounty, victim.EntityId.ToHex(), killer.EntityId.ToHex(), paid, reward);
            return;
        }

        var killerCore = killer.GetComponent<PlayerCoreSnapshotComponent>();

        // A murder needs both cores for the PvP flags; if either is missing, the kill is ignored.
        if (victimCore == null || killerCore == null)
        {
            return;
        }

        // A kill between two PvP-flagged players is no murder.
        if (victimCore.PVPFlag && killerCore.PVPFlag)
        {
            return;
        }

        worldState.Pvp.PlayerMurder(victim.EntityId, killer.EntityId);
        AddBounty(killer, PlayerMurderBounty, "murder of player " + victim.EntityId.ToHex());
    }

    /// <summary>Another player's RequestPlaceBounty on someone's neck; the placer's caps buy it.</summary>
    public void PlacePlayerBounty(AccountSession session, RequestPlaceBountyMsg msg)
    {
        var placer = session?.ActiveActor;
        if (placer == null)
        {
            return;
        }

        // uiPlayer names the placer and must match the session's own actor.
        if (msg.uiPlayer != placer.EntityId)
        {
            Logging.Write(LogLevel.Warning, "PlaceBounty benefactor mismatch: session {0}, msg {1}",
                placer.EntityId.ToHex(), msg.uiPlayer.ToHex());
            return;
        }

        if (!worldState.ActorManager.TryGetPeer(msg.uiKiller, out var target) ||
            target.ActiveActor == null || target.ActiveActor.EntityId == placer.EntityId)
        {
            return;
        }

        // A multiplier of 0 counts as 1, and the product is taken in long before capping. Example:
        // 2,000 × 3 = 6,000, and 5,000 × 4 = 20,000 becomes 10,000.
        var amount = Math.Min((long)msg.iNumCaps * Math.Max((byte)1, msg.iMultiplier), MaxBounty);
        if (amount <= 0)
        {
            return;
        }

        var placerCurrencies = worldState.Inventories.GetCurrencies(placer.EntityId, true);
        var caps = placerCurrencies != null && placerCurrencies.TryGetValue(CapsCurrencyId, out var held) ? held : 0u;
        // The balance check and the charge both use the capped amount.
        if (caps < amount)
        {
            Logging.Write(LogLevel.Warning, "PlaceBounty rejected: {0} has {1} caps, wanted to place {2}",
                placer.EntityId.ToHex(), caps, amount);
            return;
        }

        worldState.Inventories.GetInventory(placer.EntityId).ModifyCaps(session, -(int)amount);

        target.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            // Placements accumulate on the target and are held at MaxBounty.
            item.PlayerPlacedBountyCaps = (int)Math.Min(MaxBounty, Math.Max(0, item.PlayerPlacedBountyCaps) + amount);
            SyncWantedState(item);
        });

        // every client is told of the new bounty
        worldState.QueueAll(MessageTransformer.New<PlayerPlacedBountyMsg>(item =>
        {
            item.Benefactor = placer.EntityId;
            item.Caps = (uint)amount;
        }));

        Logging.Write(LogLevel.Debug, "Player {0} placed a {1} caps bounty on {2}",
            placer.EntityId.ToHex(), amount, target.ActiveActor.EntityId.ToHex());
    }
}
