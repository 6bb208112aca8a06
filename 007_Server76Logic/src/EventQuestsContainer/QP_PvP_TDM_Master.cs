/*
 * Runs an event quest pairing a master quest with a child progression quest. Init sets the quest
 * identity, spawns one world object tagged with each quest index and registers a public event
 * anchored on the master object. When an actor joins, ActorJoinQuest creates and starts the child
 * quest instance if the actor lacks one. It then starts the master quest stages, pushes batched
 * objective events for the child quest and sets the child's HUD text. Both methods rely on the
 * base class's worldState managers and its joinedPlayers set.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;


namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// Event quest whose per-actor setup happens once per actor, on first join.
    /// </summary>
    public class QP_PvP_TDM_Master : EventQuestBase
    {
        public override bool ReadyForCleanUp { get; set; }
        public override bool CanDispose { get; set; }
        public override bool IsRunning { get; set; }
        public override bool AvailableForPublicEvent { get; set; }
        /// <summary>
        /// Index of the master quest; Init copies it into the base questIndex and tags the master
        /// object with it.
        /// </summary>
        readonly FormIndexLists.Quests QuestIndex = FormIndexLists.Quests.QP_PvP_TDM_Master;
        /// <summary>
        /// Index of the child quest that each joining actor receives alongside the master.
        /// </summary>
        readonly FormIndexLists.Quests QuestIndexChild = FormIndexLists.Quests.QP_PvP_MatchProgression;

        public QP_PvP_TDM_Master(WorldStateService service) : base(service)
        {
        }
        public override void Init()
        {
            // questIndex and questFormID are set before base.Init so the base setup sees this
            // quest's identity.
            questIndex = QuestIndex;
            questFormID = questIndex.GetFormID();

            base.Init();

            // Each spawned object takes its own free id from the entity pool.
            var masterObjectFormId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            worldState.ObjectManager.CreateAndSpawnObject(masterObjectFormId, 0, 0x34, 1f, Vector3.Zero, Vector3.Zero, WorldStateService.Appalachia, 1, 0x0, 0x0, false, false, 0x0, false, 0x0, 0x0, false, 0x0, 0x0, false, false, 500f, false, false, LockLevel.Locked_0Novice, false, false, false, 0x0000000000000000, WorldSpaceSignature.FODCC_Wasteland, null, null, QuestIndex);
            var childObjectFormId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            worldState.ObjectManager.CreateAndSpawnObject(childObjectFormId, 0, 0x34, 1f, Vector3.Zero, Vector3.Zero, WorldStateService.Appalachia, 1, 0x0, 0x0, false, false, 0x0, false, 0x0, 0x0, false, 0x0, 0x0, false, false, 500f, false, false, LockLevel.Locked_0Novice, false, false, false, 0x0000000000000000, WorldSpaceSignature.FODCC_Wasteland, null, null, QuestIndexChild);

            // The public event is registered against the master object's id, so it must be spawned
            // first.
            worldState.EventQuestManager.PublicEvent(0x33C646, QuestIndex, masterObjectFormId, true, 500, [500], false, false, [], 18000U);

            var instanceId = worldState.EventQuestManager[QuestIndex].QuestInstanceId;
            foreach (var session in worldState.ActorManager.GetPeers())
            {
            }
           
            Logging.Write(LogLevel.Debug, "EventQuest QP_PvP_TDM_Master started..");
            IsRunning = true;
        }
        /// <summary>
        /// Re-joins still reach the base handler, but the quest setup below runs only for actors
        /// not yet in joinedPlayers.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session)
        {
            // Null sessions or sessions without an active actor are ignored before any state
            // changes.
            if (session?.ActiveActor == null)
                return;

            // Membership is read before the base call, so the result reflects the state at entry,
            // not whatever the base call records.
            var joined = joinedPlayers.Contains(session.ActiveActor.EntityId);
            base.ActorJoinQuest(session);
            if (joined)
                return;


            Actor actor = session.ActiveActor;
            List<Alias> aliases = [];
            List<TextVarVal> testvars = [];

            var childQInstance = actor.GetQuestInstance(QuestIndexChild);
            if (childQInstance == null)
            {
                // The child instance is created only when the actor has none, so an existing child
                // quest is never replaced.
                worldState.QuestManager.CreateQuestInstance(session, QuestIndexChild, 0, 33598625, [1], [100], [1], [], [], 0, 0, 0, 0, 0, false, false, 0, 0, 65535, false, 0, false, false, 0, true, false);

                // The instance is fetched again because the earlier lookup returned null.
                var questSequenceChild = actor.GetQuestInstance(QuestIndexChild).QuestSequence;
                // The child quest is invoked twice with identical arguments except 8 here and 4 on
                // the next call.
                worldState.QuestManager.InvokeQuest(session.ActiveActor, questSequenceChild, QuestIndexChild, 100, QuestFlags.StartGameEnabled | QuestFlags.AddStarted, 0, 8, 1, 0, false, true, 0, 0, 65535, [], true, 18000U, false, []);
                worldState.QuestManager.InvokeQuest(session.ActiveActor, questSequenceChild, QuestIndexChild, 100, QuestFlags.StartGameEnabled | QuestFlags.AddStarted, 0, 4, 1, 0, false, true, 0, 0, 65535, [], true, 18000U, false, []);
            }

            // Both instances are read fresh so the null check below covers a child instance that
            // creation failed to produce.
            var qInstance = actor.GetQuestInstance(QuestIndex);
            childQInstance = actor.GetQuestInstance(QuestIndexChild);

            // Without both instances there is no sequence to address, so setup stops here.
            if (qInstance == null || childQInstance == null)
                return;

            var questSequence = qInstance.QuestSequence;
            var questSequenceChild_ = childQInstance.QuestSequence;

            Logging.Write(LogLevel.Debug, "Actor {0} has joined quest {1}", session.ActiveActor.EntityId.ToHex(), QuestIndex);

            
            // Four HUD text variables with ids 1 to 4: both team values start at 10 and the player
            // kill and death counts start at 0.
            var redTeamKills = new TextVarVal()
            {
                Id = 1,
                Value = 10,
            };
            var blueTeamKills = new TextVarVal()
            {
                Id = 2,
                Value = 10,
            };
            var playerKills = new TextVarVal()
            {
                Id = 3,
                Value = 0,
            };
            var playerDeaths = new TextVarVal()
            {
                Id = 4,
                Value = 0,
            };
            testvars = new List<TextVarVal>()
            {
                redTeamKills, 
                blueTeamKills, 
                playerKills,
                playerDeaths,
            };

            // The master quest gets the same pair of invokes as the child (8 then 4), but with
            // value 500 and a longer final timer.
            worldState.QuestManager.InvokeQuest(actor, questSequence, QuestIndex, 500, QuestFlags.StartGameEnabled | QuestFlags.AddStarted, 0, 8, 1, 0, false, true, 0, 0, 65535, aliases, true, 1800000U, false, []);
            worldState.QuestManager.InvokeQuest(actor, questSequence, QuestIndex, 500, QuestFlags.StartGameEnabled | QuestFlags.AddStarted, 0, 4, 1, 0, false, true, 0, 0, 65535, aliases, true, 1800000U, false, []);

            // Objective events for the child quest are sent in four batches: objective 4 alone,
            // then objectives 4 and 1, first with value 100 and then with 200.
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questSequenceChild_, QuestIndexChild, [4], [100], [1], 0, false, 0, null);
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questSequenceChild_, QuestIndexChild, [4, 1], [100, 100], [1, 1], 0, false, 0, null);
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questSequenceChild_, QuestIndexChild, [4], [200], [1], 0, false, 0, null);
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questSequenceChild_, QuestIndexChild, [4, 1], [200, 200], [1, 1], 0, false, 0, null);
            // The same HUD text with the four variables above is sent twice for the child quest.
            worldState.QuestManager.SetHUDQuestText(questSequenceChild_, QuestIndexChild, session, 65535, 32626, 0, 0, null, testvars, null, 10, null);
            worldState.QuestManager.SetHUDQuestText(questSequenceChild_, QuestIndexChild, session, 65535, 32626, 0, 0, null, testvars, null, 10, null);
        }

        public override void QuestObjectives(QuestObjects objects)
        {

        }

        public void RunQuest(AccountSession session)
        {
        }


        public void MoveQuestObjects(AccountSession session, uint instanceid)
        {
        }

    }
}
