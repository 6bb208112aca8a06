/*
 * Tracks PvP challenges between player actors and turns them into mutual engagement. A first hit
 * by one player on another records a pending challenge in pvpWarningTimes and sends both players a
 * duel notice. The challenged player accepts either by hitting back within the response window
 * (TryHandlePvpAttack) or by sending a duel response (ActiveDuel). Acceptance removes the pending
 * entries in both directions and calls SetPvpEngaged, which writes mutual targets into each
 * actor's PVPCombatSnapshot, turns on the PvP flags in the core snapshot and puts both actors in
 * combat with each other.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;

namespace Server76.Logic.World.Managers
{
    public class PvpManager
    {
        private readonly WorldStateService world;
        private const uint ChallengeReward = 5;
        private const uint DuelResponseMilliseconds = 60000;
        private const uint DuelWarningSuppressionMilliseconds = 15000;
        private const uint ChallengeServerCut = 0;
        private const uint TargetHasChallengedHudId = 2091;
        private const uint YouHaveChallengedHudId = 2090;
        /// <summary>
        /// In practice the key is (challenged, challenger): a hit by A on V stores (V, A), so the
        /// first id is the actor who may answer. The value is the Timestamp of the latest warning.
        /// </summary>
        private readonly ConcurrentDictionary<(uint Attacker, uint Victim), uint> pvpWarningTimes = new();

        public PvpManager(WorldStateService worldStateService)
        {
            world = worldStateService;
        }

        private NetworkQueueManager QueueService => world.QueueService;
        private ActorManager ActorManager => world.ActorManager;
        private uint Timestamp => world.Timestamp;

        /// <summary>
        /// Queues one PlayerMurderMsg carrying both entity ids to all through world.QueueAll and
        /// changes no PvP state.
        /// </summary>
        public void PlayerMurder(uint victim, uint killer)
        {
            world.QueueAll(MessageTransformer.New<PlayerMurderMsg>(item =>
            {
                item.Victim = victim;
                item.Murderer = killer;
            }));
        }

        /// <summary>
        /// Engages the pair directly with no pending-challenge check, and both actors need a
        /// Session because SetPvpEngaged reads each PeerIndex.
        /// </summary>
        public void EngagePvp(Actor victim, Actor attacker)
        {
            SetPvpEngaged(victim, attacker);
        }

        /// <summary>
        /// Returns true only when this hit answers a pending challenge and engages the pair; all
        /// other paths, including sending a new warning, return false.
        /// </summary>
        public bool TryHandlePvpAttack(Actor attacker, Actor victim)
        {
            if (attacker?.Session == null || victim?.Session == null || attacker.EntityId == victim.EntityId)
            {
                return false;
            }

            var duelKey = (attacker.EntityId, victim.EntityId);
            // A hit on (attacker, victim) means the victim challenged this attacker earlier.
            // Example: V hits A at 10,000 and stores (A, V); A hits V at 40,000, and since 30,000
            // < 60,000 the hit is accepted. With uint subtraction, a stored time later than
            // Timestamp wraps to a huge gap and fails.
            if (pvpWarningTimes.TryGetValue(duelKey, out var warnedAt) && Timestamp - warnedAt < DuelResponseMilliseconds)
            {
                // Both directions are cleared so that no leftover entry from either side can
                // trigger a second acceptance.
                pvpWarningTimes.TryRemove(duelKey, out _);
                pvpWarningTimes.TryRemove((victim.EntityId, attacker.EntityId), out _);
                SetPvpEngaged(attacker, victim);
                Logging.Write(LogLevel.Information, "PVP challenge accepted by return hit. Attacker {0}, victim {1}", attacker.EntityId.ToHex(), victim.EntityId.ToHex());
                return true;
            }

            var reverseDuelKey = (victim.EntityId, attacker.EntityId);
            // Repeat hits within 15,000 of the last warning stay silent. Example: A hits V at
            // 10,000 and at 20,000, and the second hit is suppressed; a third hit at 30,000
            // passes, sends the notices again and moves the stored time to 30,000, which also
            // restarts V's 60,000 window to answer.
            if (pvpWarningTimes.TryGetValue(reverseDuelKey, out var reverseWarnedAt) && Timestamp - reverseWarnedAt < DuelWarningSuppressionMilliseconds)
            {
                return false;
            }

            pvpWarningTimes[reverseDuelKey] = Timestamp;

            // Both players get the same Challenging message, with the victim as ChallengedId and
            // the attacker as RequesterId; only the HUD ids sent afterwards differ.
            QueueService.Queue(victim.Session, MessageTransformer.New<ActiveDuelClientMsg>(msg =>
            {
                msg.ActiveDuelMessage = new ActiveDuelMessage
                {
                    DuelMessageType = ActiveDuelMessageType.Challenging,
                    ChallengedId = victim.EntityId,
                    RequesterId = attacker.EntityId,
                    Ante = ChallengeReward,
                    AnteServerCut = ChallengeServerCut
                };
            }));

            QueueService.Queue(attacker.Session, MessageTransformer.New<ActiveDuelClientMsg>(msg =>
            {
                msg.ActiveDuelMessage = new ActiveDuelMessage
                {
                    DuelMessageType = ActiveDuelMessageType.Challenging,
                    ChallengedId = victim.EntityId,
                    RequesterId = attacker.EntityId,
                    Ante = ChallengeReward,
                    AnteServerCut = ChallengeServerCut
                };
            }));

            world.ShowHUDMessage(victim.Session, TargetHasChallengedHudId);
            world.ShowHUDMessage(attacker.Session, YouHaveChallengedHudId);
            Logging.Write(LogLevel.Information, "PVP attack warning sent. Attacker {0}, victim {1}", attacker.EntityId.ToHex(), victim.EntityId.ToHex());
            return false;
        }

        public void ActiveDuel(AccountSession session, ActiveDuelServerMsg msg)
        {
            if (session?.ActiveActor == null) return;
            // A RevengerId of 0 means the responder is the session's own actor, and any other
            // RevengerId must match it or the response is dropped.
            var responderId = msg.RevengerId != 0 ? msg.RevengerId : session.ActiveActor.EntityId;
            if (session.ActiveActor.EntityId != responderId)
            {
                Logging.Write(LogLevel.Information, "Ignoring PVP duel response from {0} for revenger {1}", session.ActiveActor.EntityId.ToHex(), responderId.ToHex());
                return;
            }

            // Type 0 is a decline. It only removes TargetId from the responder's combat targets,
            // and any pending entry is left to expire.
            if (msg.DuelMessageType == 0)
            {
                ClearPvpCombatTarget(session.ActiveActor, msg.TargetId);
                Logging.Write(LogLevel.Information, "PVP duel declined by {0} against {1}", responderId.ToHex(), msg.TargetId.ToHex());
                return;
            }

            if (!ActorManager.TryGetPeer(responderId, out var revenger) || !ActorManager.TryGetPeer(msg.TargetId, out var target))
            {
                Logging.Write(LogLevel.Information, "PVP duel response ignored; missing revenger {0} or target {1}", responderId.ToHex(), msg.TargetId.ToHex());
                return;
            }

            // This is the same key a return hit checks: (responder, TargetId) exists only if
            // TargetId hit the responder, and the entry must be younger than 60,000.
            if (!pvpWarningTimes.TryGetValue((responderId, msg.TargetId), out var challengedAt) || Timestamp - challengedAt >= DuelResponseMilliseconds)
            {
                Logging.Write(LogLevel.Information, "PVP duel response ignored; no pending challenge from {0} to {1}", msg.TargetId.ToHex(), responderId.ToHex());
                return;
            }

            pvpWarningTimes.TryRemove((responderId, msg.TargetId), out _);
            pvpWarningTimes.TryRemove((msg.TargetId, responderId), out _);

            SetPvpEngaged(revenger.ActiveActor, target.ActiveActor);
            Logging.Write(LogLevel.Information, "PVP duel engaged. Revenger {0}, target {1}", responderId.ToHex(), msg.TargetId.ToHex());
        }

        /// <summary>
        /// Enables the component before updating it, and removes any existing entry for targetId
        /// before adding one, so each target appears once with the latest flags.
        /// </summary>
        private static void SetPvpCombatTarget(Actor actor, uint targetId, byte selfFlags, byte targetFlags)
        {
            actor.EnableComponent<PVPCombatSnapshot>();
            actor.UpdateComponent<PVPCombatSnapshot>(item =>
            {
                item.PVP_FLAGS = selfFlags;
                item.CombatTargets.RemoveAll(target => target.EntityID == targetId);
                item.CombatTargets.Add(new PVPCombatSnapshot.PVPCombatTarget
                {
                    EntityID = targetId,
                    PVP_FLAGS = targetFlags
                });
            }, isPrivate: false);
        }

        /// <summary>
        /// Does not enable the component. The actor's own PVP_FLAGS go back to 0 only once no
        /// combat targets remain.
        /// </summary>
        private static void ClearPvpCombatTarget(Actor actor, uint targetId)
        {
            actor.UpdateComponent<PVPCombatSnapshot>(item =>
            {
                item.CombatTargets.RemoveAll(target => target.EntityID == targetId);
                if (item.CombatTargets.Count == 0)
                {
                    item.PVP_FLAGS = 0;
                }
            }, isPrivate: false);
        }

        /// <summary>
        /// Both actors receive flags 3 on themselves and on each other, so the argument order does
        /// not change the result.
        /// </summary>
        private static void SetPvpEngaged(Actor victim, Actor attacker)
        {
            SetPvpCombatTarget(victim, attacker.EntityId, 3, 3);
            SetPvpCombatTarget(attacker, victim.EntityId, 3, 3);

            victim.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
            {
                item.PVPLayerEnabled = true;
                item.PVPFlag = true;
                item.IsPacifist = false;
            }, isPrivate: false);

            attacker.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
            {
                item.PVPLayerEnabled = true;
                item.PVPFlag = true;
                item.IsPacifist = false;
            }, isPrivate: false);

            // Each actor enters combat keyed by the other's PeerIndex, so both Sessions must be
            // non-null.
            victim.SetCombat(attacker.Session.PeerIndex, inCombat: true);
            attacker.SetCombat(victim.Session.PeerIndex, inCombat: true);
        }
    }
}
