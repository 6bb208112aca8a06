/*
 * Treasure-map dig spot. Each Run overload resolves an actor and calls Dig, which consumes the
 * mound's activation, requires the actor to hold a TreasureMap item, and requires GoodItem to
 * resolve to an LVLI leveled list. On success it removes one map, rolls GoodItem for the digger at
 * their normalized level, increments the TreasureMapsFound actor value and completes the
 * configured challenge. If TeammateItem also resolves to an LVLI, that list is rolled for each
 * teammate in the same location near the mound.
 */
using System;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// TreasureMap_MoundActivatorScript — activating
    /// a dig spot with the matching map
    /// lets the activator dig up a reward from the spot's loot lists.
    /// </summary>
    public class TreasureMap_MoundActivator : ScriptBase
    {
        /// <summary>
        /// Fallback radius when MaxDistanceFromActivatingPlayer is missing, zero or negative;
        /// compared with the distance from a teammate to the mound.
        /// </summary>
        private const float DefaultTeammateRewardRadius = 1000f;

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Dig(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Dig(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Dig(tesObject?.InteractingActor, tesObject);
        }

        private void Dig(Actor actor, TesObject mound)
        {
            // IsActivated is cleared before any check below, so an attempt with no map or a bad
            // GoodItem still uses up the activation.
            if (actor == null || mound == null || !mound.IsActivated)
            {
                return;
            }

            mound.IsActivated = false;

            var map = this.GetObjectProperty("TreasureMap", 0);
            // A TreasureMap property of 0, a missing inventory or a missing item all count as zero
            // maps.
            var mapCount = map != 0 ? (actor.Inventory?.GetItem(map)?.Count ?? 0u) : 0u;
            if (mapCount == 0)
            {
                Logging.Write(
                    LogLevel.INFO,
                    "Treasure map mound {0}: {1} has no matching map {2}.",
                    mound.EntityId.ToHex(),
                    actor.EntityId.ToHex(),
                    map.ToHex());
                return;
            }

            // GoodItem is read twice, once for the lookup and again for the error log.
            if (this.worldStateService.DataService.Get<LVLI>(
                    this.GetObjectProperty("GoodItem", 0)) is not LVLI good)
            {
                Logging.Write(
                    LogLevel.ERROR,
                    "Treasure map mound {0}: GoodItem {1} is not an LVLI.",
                    mound.EntityId.ToHex(),
                    this.GetObjectProperty("GoodItem", 0).ToHex());
                return;
            }

            // Actors without a session or player session are treated as level 1 before
            // normalization.
            var level = Actor.NormalizePlayerLevel(actor.Session?.PlayerSession?.Level ?? 1);

            // The map is removed before the reward list is processed.
            this.worldStateService.Inventories.RemoveSome(actor.EntityId, map, 1);
            this.worldStateService.Inventories.ProcessLeveledItemList(
                good,
                actor.EntityId,
                level,
                false,
                1f,
                actor);

            this.IncrementTreasureMapCount(actor);

            // Completes the direct challenge named by P01C_Tadpole_TreasureReceived.
            var treasureReceived = this.GetObjectProperty(
                "P01C_Tadpole_TreasureReceived",
                0);
            // Needs a session as well as a nonzero challenge form.
            if (treasureReceived != 0 && actor.Session != null)
            {
                this.worldStateService.ChallengeManager?.CompleteDirectChallenge(
                    actor.Session,
                    treasureReceived);
            }

            var teammateItem = this.GetObjectProperty("TeammateItem", 0);
            if (this.worldStateService.DataService.Get<LVLI>(teammateItem) is LVLI teammateList)
            {
                this.GrantNearbyTeammateRewards(actor, mound, teammateList);
            }

            // mapCount was read before removal and is at least 1 here, so 3 maps logs 2 left.
            Logging.Write(
                LogLevel.INFO,
                "Treasure map mound {0}: {1} dug map {2} ({3} left).",
                mound.EntityId.ToHex(),
                actor.EntityId.ToHex(),
                map.ToHex(),
                mapCount - 1);
        }

        private void GrantNearbyTeammateRewards(Actor digger, TesObject mound, LVLI teammateList)
        {
            var teamId = digger.TeamId;

            // Both 0 and uint.MaxValue count as no team, and then no teammate is rewarded.
            if (teamId == 0 || teamId == uint.MaxValue)
            {
                return;
            }

            var maxDistance = this.GetFloatProperty("MaxDistanceFromActivatingPlayer", 0f);
            if (maxDistance <= 0f)
            {
                maxDistance = DefaultTeammateRewardRadius;
            }

            // A team the manager does not know yields an empty list, so the loop does not run.
            foreach (var teammate in this.worldStateService.TeamManager[digger.TeamId]?.GetTeamMembers() ?? new System.Collections.Generic.List<global::Server76.Logic.Data.Snapshots.Components.TeamSnapshotComponent.TeamMember>())
            {
                // The digger already got GoodItem and is skipped.
                if (teammate.EntityId == digger.EntityId)
                {
                    continue;
                }

                var peer = this.worldStateService.ActorManager.GetPeerActor(teammate.EntityId);

                // Members with no peer actor or in another location are left out.
                if (peer == null || peer.LocationId != digger.LocationId)
                {
                    continue;
                }

                // Distance is measured from the mound, not from the digger: with the default 1000,
                // a teammate exactly 1000 away qualifies and one 1000.5 away does not.
                if (Vector3.Distance(peer.Position, mound.Position) > maxDistance)
                {
                    continue;
                }

                // Each teammate's roll uses that teammate's own level, with the same level-1
                // fallback as the digger.
                var level = Actor.NormalizePlayerLevel(peer.Session?.PlayerSession?.Level ?? 1);

                this.worldStateService.Inventories.ProcessLeveledItemList(
                    teammateList,
                    peer.EntityId,
                    level,
                    false,
                    1f,
                    peer);
            }
        }

        /// <summary>
        /// Bumps the actor value named by the TreasureMapsFound property by one.
        /// </summary>
        private void IncrementTreasureMapCount(Actor actor)
        {
            var counter = this.GetObjectProperty("TreasureMapsFound", 0);
            if (counter == 0)
            {
                return;
            }

            // The success result is ignored, so whatever current holds after the call is the base
            // for the increment.
            actor.TryGetDisplayValue(counter, out var current);

            var updated = current + 1f;

            // The last argument is the new value clamped to the short range, so 40000 would be
            // passed as 32767; the third is true whenever the new value is nonzero.
            actor.SetActorValue(
                counter,
                updated,
                updated != 0f,
                0f,
                0f,
                0f,
                (short)Math.Clamp(updated, short.MinValue, short.MaxValue));
        }

        public override void Dispose()
        {
        }

        public TreasureMap_MoundActivator(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
