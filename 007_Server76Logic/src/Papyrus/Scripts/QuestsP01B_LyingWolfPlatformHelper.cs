/*
 * Moves a platform object for each nearby player who has reached a given quest stage, and is
 * polled on update. Run is throttled per object by nextCheck and resolves the quest from the
 * P01B_Lying01 property. It then scans every peer session for actors in the same location within
 * 4000 units whose story teller has the Stage property's stage. For each new (platform, actor)
 * pair it records the pair in moved and schedules a timer that sends that client a _Move call
 * after AnimateDelay.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Concurrent;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts
{
    public class QuestsP01B_LyingWolfPlatformHelper : ScriptBase
    {
        /// <summary>
        /// Static, and TryAdd succeeds only the first time for a pair, so each actor is sent the
        /// move once per platform. Nothing in this class removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<(uint platformId, uint actorId), bool> moved =
            new ConcurrentDictionary<(uint platformId, uint actorId), bool>();

        private static readonly ConcurrentDictionary<uint, double> nextCheck = new ConcurrentDictionary<uint, double>();

        public QuestsP01B_LyingWolfPlatformHelper(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override bool PollsOnUpdate => true;

        public override void Run(TesObject tesObject)
        {
            if (tesObject == null)
            {
                return;
            }

            double now = worldStateService.Timestamp;
            if (nextCheck.TryGetValue(tesObject.EntityId, out double scheduledAt) && now < scheduledAt)
            {
                return;
            }

            // The next check is scheduled before any early return, so a missing property or
            // unresolved quest still waits a full interval. For example, a run at 5000 blocks
            // further runs until 6000.
            nextCheck[tesObject.EntityId] = now + 1000;
            uint questBase = GetObjectProperty("P01B_Lying01");
            int stage = GetIntProperty("Stage", -1);
            if (questBase == 0 || stage < 0 ||
                !worldStateService.StoryTellers.TryResolveQuest(questBase, out var quest))
            {
                return;
            }

            foreach (AccountSession peerSession in worldStateService.ActorManager.GetPeers())
            {
                Actor actor = peerSession?.ActiveActor;
                if (actor == null || actor.LocationId != tesObject.LocationId ||
                    Vector3.Distance(actor.Position, tesObject.Position) > 4000)
                {
                    continue;
                }

                var storyTeller = worldStateService.StoryTellers.Get(actor.EntityId, quest);
                if (storyTeller == null || !storyTeller.HasStage((ushort)stage) ||
                    !moved.TryAdd((tesObject.EntityId, actor.EntityId), true))
                {
                    continue;
                }

                uint entity = tesObject.EntityId;
                // A negative AnimateDelay is clamped to 0. The callback captures the actor and the
                // copied entity id.
                worldStateService.TimerService.CreateTimer(Math.Max(0, GetFloatProperty("AnimateDelay")), _ =>
                {
                    ClientScriptCalls.Send(worldStateService, actor, entity,
                        "Quests:P01B_Lying:WolfPlatformHelper", "_Move",
                        ClientScriptCalls.Bool(true));
                });
            }
        }

        public override void Init()
        {
        }

        public override void Dispose()
        {
        }
    }
}
