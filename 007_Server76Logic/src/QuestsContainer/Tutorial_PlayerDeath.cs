/*
 * Handles the tutorial quest that follows a player's death, run when an actor joins it. It moves
 * the actor's death loot bag to the actor's current position and replaces the actor's player-death
 * map marker with one at that spot. If the actor holds an instance of this quest, it also sends
 * the quest start, the HUD text, an objective 10 event and a quest target that points at the loot
 * bag. All of these messages carry the instance's QuestSequence. On exit it sends objective 10
 * again with different values.
 */
using global::Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Server76.Logic.QuestsContainer
{
    public class Tutorial_PlayerDeath : QuestBase
    {
        private Vector3 deathPosition = Vector3.Zero;

        public override void Init(StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.Debug, "Server creating instance of QUST_0050BEE6 - Tutorial_PlayerDeath");
            QuestIndex = Quests.Tutorial_PlayerDeath; //1029
            base.Init(eventData);
        }

        public override void Tick(float deltaTime)
        {
            // No per-tick work beyond the base class.
            base.Tick(deltaTime);
        }

        public override void ActorJoinQuest(AccountSession session)
        {

            Actor actor = session.ActiveActor;
            // May be null; the loot bag move and the marker update still run when it is.
            QuestInstance questInstance = actor.GetQuestInstance(QuestIndex);
            Logging.Write(LogLevel.Debug, "Actor {0} has joined QUST_0050BEE6 - Tutorial_PlayerDeath", session.ActiveActor.EntityId.ToHex());
            // Both helpers read the actor's current Position, so the bag and the new marker end up
            // at the same place.
            MoveLootBag(session);
            SetDeathMapMarker(session);
            if (questInstance != null)
            {
                // The raw flag and argument values are passed through as they are. The instance's
                // QuestSequence identifies this quest instance in this call and in every message
                // below.
                QuestService.InvokeQuest(actor,
                          questInstance.QuestSequence,
                          QuestIndex, 0,
                          (QuestFlags)43034785, 0,
                         8, 1, 0, false, true, 0, 0, 65535, null,
                         false, 0, false, null, null, null, null, null, 0
                     );
                    QuestService.SetHUDQuestText(questInstance.QuestSequence, QuestIndex, session, 65535, 32626, 0, 0,
                     null, null, null, 10, null);
                    // The three single-element lists carry 1, 10 and 1 here. ActorExitQuest sends
                    // the same call with 3, 10 and 3 for the same objective 10.
                    QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor,
                        questInstance.QuestSequence, QuestIndex, new List<short>() { 1 }, new List<short>() { 10 }, new List<short>() { 1 }, 0,
                            false, 0, null);

                // Stays empty; this update only adds a target.
                List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>();
                List<LargeDataQuestTargetUpdate.Target> addedTargets = new List<LargeDataQuestTargetUpdate.Target>() {
                         new LargeDataQuestTargetUpdate.Target
                         {
                             // The cast keeps only the low 16 bits, so a QuestSequence above 65535
                             // wraps around.
                             TargetInstanceID = (ushort)questInstance.QuestSequence,
                             cFlags = 128,
                             _Radius = 0,
                             TargetRefsSize = 1,
                             TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>
                             {
                                 new LargeDataQuestTargetUpdate.TargetRef
                                 {
                                     // All three references are the loot bag id. The fallback
                                     // coordinates are the actor's X and Y, the same spot
                                     // MoveLootBag moved the bag to. TargetRefsSize matches the
                                     // single reference in the list.
                                     Target = session.ActiveActor.DeathLootBagId,
                                     LocalTrackingTarget = session.ActiveActor.DeathLootBagId,
                                     WorldTrackingTarget = session.ActiveActor.DeathLootBagId,
                                     FallbackCoords = new Vector2(session.ActiveActor.Position.X,session.ActiveActor.Position.Y),
                                     QuestItem = false,
                                     Flags = 16
                                 }
                             },
                             _QuestKey = new QuestKey { QuestIndex = QuestIndex, QuestInstanceID = questInstance.QuestSequence, ObjectiveIndex = 10 }
                         }
                     };
                // Sends the added and removed lists for this session through the base class
                // helper.
                UpdateQuestTargetList(addedTargets, removedTargets, session);
            }
        }
        void SetDeathMapMarker(AccountSession session)
        {
            // When no marker matches, FirstOrDefault returns a default pair whose Value is null,
            // which is why the check below tests Value rather than the pair.
            var CheckForDeathMarker = session.ActiveActor.CustomMarkers.Where(item => item.Value.MarkerType == MapMarkerTypes.PlayerDeath).FirstOrDefault();

            if (CheckForDeathMarker.Value != null)
            {
                // The removal is queued before the new marker, so the client drops the old death
                // marker first.
                WorldState.QueueService.Queue(session,
                  MessageTransformer.New<CustomMarkerChangeMsg>(item =>
                  {
                      item.LocalTrackingRefID = CheckForDeathMarker.Value.LocalTrackingRefID;
                      item.WorldTrackingRefID = CheckForDeathMarker.Value.WorldTrackingRefID;
                      item.MarkerOwnerRefID = session.ActiveActor.EntityId;
                      item.MarkerRefID = CheckForDeathMarker.Value.MarkerRefID;
                      item.MarkerPosition = CheckForDeathMarker.Value.MarkerPosition;
                      item.MarkerType = MapMarkerTypes.PlayerDeath;
                      item.RemoveMarker = true;
                  })
              );
                // The local entry is removed after the removal message is queued, under the key
                // the old marker was stored with.
                session.ActiveActor.CustomMarkers.Remove(CheckForDeathMarker.Key, out var _);
            }
            // The new marker is keyed by DeathLootBagId and uses that id for every reference. Its
            // position is the actor's position at join time.
            CustomMarkerChangeMsg newDeathMarker = new CustomMarkerChangeMsg()
            {
                LocalTrackingRefID = session.ActiveActor.DeathLootBagId,
                WorldTrackingRefID = session.ActiveActor.DeathLootBagId,
                MarkerOwnerRefID = session.ActiveActor.EntityId,
                MarkerRefID = session.ActiveActor.DeathLootBagId,
                MarkerPosition = session.ActiveActor.Position,
                MarkerType = MapMarkerTypes.PlayerDeath,
                RemoveMarker = false
            };

            // If an entry with this key is still present, TryAdd leaves it unchanged, but the add
            // message below is queued anyway.
            session.ActiveActor.CustomMarkers.TryAdd(session.ActiveActor.DeathLootBagId, newDeathMarker);
            WorldState.QueueService.Queue(session,
                MessageTransformer.New<CustomMarkerChangeMsg>(item =>
                {
                    item.LocalTrackingRefID = newDeathMarker.LocalTrackingRefID;
                    item.WorldTrackingRefID = newDeathMarker.WorldTrackingRefID;
                    item.MarkerOwnerRefID = session.ActiveActor.EntityId;
                    item.MarkerRefID = newDeathMarker.MarkerRefID;
                    item.MarkerPosition = newDeathMarker.MarkerPosition;
                    item.MarkerType = MapMarkerTypes.PlayerDeath;
                    item.RemoveMarker = false;
                })
            );
        }
        void MoveLootBag(AccountSession session)
        {
            // If no object with the bag id exists, nothing is moved, but the marker and the quest
            // target still point at that id.
            if (WorldState.ObjectManager.Contains(session.ActiveActor.DeathLootBagId))
            {
                // The bag takes the actor's position, rotation and location; the remaining
                // arguments are passed as fixed values.
                WorldState.ObjectManager[session.ActiveActor.DeathLootBagId].SetPosition(
                    session.ActiveActor.Position, session.ActiveActor.Rotation, session.ActiveActor.LocationId,
                false, true, 1,
                false, 0x332260,
                MotionSequence.Walking, false);
            }
        }
        public override void ActorExitQuest(AccountSession session)
        {
            Actor actor = session.ActiveActor;
            // Looked up by the enum directly, which matches the QuestIndex set in Init.
            QuestInstance questInstance = actor.GetQuestInstance(Quests.Tutorial_PlayerDeath);

            if (questInstance != null)
            {
                // Sends objective 10 with 3, 10 and 3, compared with 1, 10 and 1 on join. Nothing
                // is sent if the actor has no instance.
                QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor,
                   questInstance.QuestSequence, QuestIndex, new List<short>() { 3 }, new List<short>() { 10 }, new List<short>() { 3 }, 0,
                  false, 0, null);
            }
        }
        public override void QuestObjectives(QuestObjects objects, Actor actor) { }
        public override void QuestStages(QuestObjects objects, Actor actor) { }

        /// <summary>
        /// Returns the value assigned in Init.
        /// </summary>
        public override Quests GetQuestIndex() { return QuestIndex; }

        public override uint GetQuestFormID() { return QuestFormID; }
    }
}
