/*
 * Fires the configured story keyword once per peer who comes within SendEventRadius of the host
 * reference. Run(TesObject) is polled because PollsOnUpdate is true, and it scans at most once per
 * 250 Timestamp units. Each scan walks every peer's active actor, and TrySendEvent records each
 * fired actor in firedPeers so later scans skip them. OnTriggerEnter reaches the same TrySendEvent
 * path with a distance of 0. A peer is rearmed only when ResetRadius exceeds SendEventRadius and
 * the peer either changes location or moves beyond ResetRadius.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Sends a configured story keyword when a peer is within SendEventRadius.
    /// </summary>
    public class DefaultRefOnDistanceSendEvent(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// Entity IDs of actors already fired for, shared by the polling scan and OnTriggerEnter,
        /// and kept for the life of this script instance.
        /// </summary>
        private readonly HashSet<uint> firedPeers = [];

        public override bool PollsOnUpdate => true;
        public override void Init()
        {
            Common.Logging.Write(Common.LogLevel.Normal, "Init called but method is not yet present.");
        }

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            TrySendEvent(actor, tesObject, 0);
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Common.Logging.Write(Common.LogLevel.Normal, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        private double nextDistanceCheck;

        public override void Run(TesObject tesObject)
        {
            if (tesObject is null || worldStateService.Timestamp < nextDistanceCheck)
                return;
            // A scan at timestamp 1000 blocks further scans until 1250; the next scan only takes
            // place once Timestamp reaches that value.
            nextDistanceCheck = worldStateService.Timestamp + 250;

            float radius = GetFloatProperty("SendEventRadius");
            // A radius of zero or less disables the whole scan, including any rearming.
            if (radius <= 0)
                return;
            float resetRadius = GetFloatProperty("ResetRadius");

            foreach (AccountSession session in worldStateService.ActorManager.GetPeers())
            {
                Actor? actor = session?.ActiveActor;
                if (actor is null || actor.Disabled)
                    continue;

                if (actor.LocationId != tesObject.LocationId)
                {
                    // Leaving the location rearms the peer only when a reset band exists. With
                    // radius 500 and ResetRadius 800 the peer is rearmed; with ResetRadius 0 the
                    // peer stays fired.
                    if (resetRadius > radius) firedPeers.Remove(actor.EntityId);
                    continue;
                }

                float distance = Vector3.Distance(actor.Position, tesObject.Position);
                if (firedPeers.Contains(actor.EntityId))
                {
                    // A fired peer inside the reset band is neither rearmed nor sent to again;
                    // only moving past ResetRadius clears it.
                    if (resetRadius > radius && distance > resetRadius) firedPeers.Remove(actor.EntityId);
                    continue;
                }

                if (distance <= radius)
                    TrySendEvent(actor, tesObject, distance);
            }
        }

        private void TrySendEvent(Actor? actor, TesObject? tesObject, float distance)
        {
            // AlreadyDone is checked before marking, so quest-complete actors are never recorded.
            // HashSet.Add returns false for an actor already in firedPeers, which makes a second
            // call do nothing.
            if (actor is null || AlreadyDone(actor) || !firedPeers.Add(actor.EntityId))
                return;

            uint keywordFormId = GetObjectProperty("MyStoryManagerKeyword");
            if (keywordFormId == 0)
            {
                // The actor is unmarked so that a missing keyword does not leave them recorded as
                // fired.
                firedPeers.Remove(actor.EntityId);
                return;
            }

            Common.Logging.Write(Common.LogLevel.Trace, "DefaultRefOnDistanceSendEvent: ref 0x{0:X8} player 0x{1:X8} entered radius at {2:0} units; sending keyword 0x{3:X8}", tesObject?.EntityId ?? 0u, actor.EntityId, distance, keywordFormId);
            uint objectFormId = tesObject is not null && tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject?.EntityId ?? 0;
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = keywordFormId,
                objectRefID1 = objectFormId
            }, keywordFormId);
        }

        /// <summary>
        /// True when the actor has completed QuestCompletionToCheck, or has a display value of at
        /// least 1 for QuestCompletedActorValue. A property left at zero skips its own test.
        /// </summary>
        private bool AlreadyDone(Actor actor)
        {
            uint questFormId = GetObjectProperty("QuestCompletionToCheck");
            if (questFormId != 0 && actor.completedQuestIndexes.Contains(worldStateService.DataService.GetQUSTIndex(questFormId)))
                return true;
            uint valueFormId = GetObjectProperty("QuestCompletedActorValue");
            return valueFormId != 0 && actor.TryGetDisplayValue(valueFormId, out float value) && value >= 1;
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Common.Logging.Write(Common.LogLevel.Normal, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(),
                Server76.Common.TypeHelpers.ToHex(actor.EntityId));
        }

        public override void Dispose()
        {
        }
    }
}
