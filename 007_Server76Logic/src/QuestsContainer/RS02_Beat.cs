/*
 * Runs one public event end to end. Init configures the root, radii, dialog, stage and objective,
 * then spawns a root marker. It registers the event with EventQuestManager and takes back its
 * instance id. Finally it starts a storyteller event and joins every connected peer. Players who
 * arrive later come through ActorJoinQuest, which sets up the storyteller and proximity snapshot
 * only on a player's first join. ActorExitQuest removes the player from the storyteller before the
 * base exit runs. The shared story field links these paths, and JoinStory treats a missing story
 * as a no-op.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using QT = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// QE_RS02_Steelheart (quest index 275). Starts a public event at the Steelheart quest
    /// root; every joining player gets the storyteller HUD, the activate-Steelheart
    /// objective and the event timer.
    /// </summary>
    public class RS02_Beat : EventQuestBase
    {
        /// <summary>
        /// 18,000,000 ms is 18,000 s, or five hours. It is passed both to the storyteller start and
        /// to each player's HUD and objective timer.
        /// </summary>
        private const uint EventDurationMs = 18000000u;
        private const short ActivateSteelheartObjective = 10;
        private StoryTellerPublicEvent story;

        public override void Init()
        {
            questIndex = (QT.Quests)275u; // QE_RS02_Steelheart
            base.Init();
            qpRoot = 0x2ACF56u;          // root 2805590
            EntryRadius = 5000f;
            ExitRadius = 10000f;
            dialogToPlay.Add(0x31374Fu);
            // The guards keep the start stage and the objective from being listed twice when they
            // are already present.
            if (!currentStage.Contains(startStage)) currentStage.Add(startStage);
            if (!currentObjective.Contains(ActivateSteelheartObjective))
                currentObjective.Add(ActivateSteelheartObjective);

            var anchor = SpawnQuestRootMarker();
            if (anchor == null)
            {
                Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.DebugWarn,
                    "RS02_Beat: unable to start; Steelheart start marker did not resolve.");
                // Returning here leaves IsRunning unchanged, registers no event and starts no
                // story, so later joins must create the story themselves.
                return;
            }

            // The literal 18000u here equals EventDurationMs divided by 1000.
            worldState.EventQuestManager.PublicEvent(
                questFormID,
                questIndex,
                anchor.EntityId,
                true,
                startStage,
                new List<ushort> { startStage },
                false,
                false,
                new List<Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.NetworkQuestComponent.Widget>(),
                18000u,
                true
            );
            // The instance id is read back from the manager entry that the PublicEvent call just
            // created.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            // TryAdd leaves any existing entry for this quest index in place.
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
            story = worldState.StoryTellers.StartPublicEvent(questIndex, questFormID, instanceid, startStage, EventDurationMs, false);
            // Joins only the players already connected; later arrivals go through ActorJoinQuest.
            foreach (var session in worldState.ActorManager.GetPeers()) JoinStory(session);
            IsRunning = true;
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.DebugWarn,
                "RS02_Beat started root 0x{0:X8}, instance 0x{1:X8}, stage {2}.",
                qpRoot, instanceid, startStage);
        }

        public override void ActorJoinQuest(Server76.Logic.NetworkHandling.AccountSession session)
        {
            if (session?.ActiveActor == null) return;
            // Membership is read before the base call. A repeat join still passes through
            // base.ActorJoinQuest but skips the storyteller and snapshot setup.
            bool first = !joinedPlayers.Contains(session.ActiveActor.EntityId);
            base.ActorJoinQuest(session);
            if (!first) return;

            // Covers the case where Init returned early or the story was never set. It reuses a
            // running storyteller event for this quest, or else starts one using the manager's
            // instance id, falling back to the stored instanceid.
            story ??= worldState.StoryTellers.GetPublicEvent(questIndex)
                ?? worldState.StoryTellers.StartPublicEvent(
                    questIndex, questFormID, worldState.EventQuestManager[questIndex]?.QuestInstanceId ?? instanceid,
                    startStage, EventDurationMs, false);
            JoinStory(session);
            // Points the player's closest quest root at this event. The activity radius is
            // EntryRadius truncated to uint, which is 5000.
            session.ActiveActor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
            {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                item.ClosestQPRootActivityRadius = (uint)EntryRadius;
                item.IsInClosestQPBounds = true;
                item.IsQPOutOfBounds = false;
            });
        }

        private void JoinStory(Server76.Logic.NetworkHandling.AccountSession session)
        {
            var player = story?.Join(session);
            // Join may yield no player, and story may be null; in either case the HUD and
            // objectives are not sent.
            if (player == null) return;

            player.RefreshHud(startStage, EventDurationMs);
            // Three parallel lists of two entries each, both naming the Steelheart objective, with
            // the timer set to the full event duration.
            player.SetObjectiveBatch(
                new List<short> { 4, 1 },
                new List<short> { ActivateSteelheartObjective, ActivateSteelheartObjective },
                new List<short> { 1, 1 },
                0,
                true,
                EventDurationMs
            );
        }

        public override void ActorExitQuest(Server76.Logic.NetworkHandling.AccountSession session)
        {
            // The player leaves the storyteller event before the base exit logic runs. A null
            // session or actor is passed through as null.
            story?.Leave(session?.ActiveActor);
            base.ActorExitQuest(session);
        }
    }
}
