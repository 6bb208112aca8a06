/*
 * Runs a public event built around one spawned robot NPC. Init spawns the quest reference, builds
 * the armed NPC at its position, publishes the event with objective and stage 100, and registers
 * AI triggers. Those triggers only raise the updatePlayers flag and edit the shared addedTargets
 * list. Tick then acts on the flag, moving players to stage 200 and finishing the event.
 * ActorJoinQuest replays the current objectives, stages and targets to each player who joins.
 */
using Server76.Common;
using Server76.Logic.AI;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Timers;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
	public class TW003 : EventQuestBase
	{
		/// <summary>
		/// Set by the hurt and death triggers and read on the next Tick, so quest progress is sent
		/// from the tick loop and not from inside the AI callback.
		/// </summary>
		private bool updatePlayers = false;
		private Actor? maddog;
		private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
		/// <summary>
		/// Target entries shared by every player; each player is sent this same list by
		/// UpdateQuestTargetList.
		/// </summary>
		private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();

		/// <summary>
		/// Fires before area load or character
		/// </summary>
		public override void Init()
		{
			this.questIndex = FormIndexLists.Quests.TW009;

			base.Init();

			qpRoot = 0x32C004;

			EntryRadius = 3000;
			ExitRadius = 3000;
			infogroup = 4099209;

			// NPC is read without a null check, so the NPC definition below depends on this record
			// existing.
			var NPC = worldState.DataService.Get<NPC_>(0x117D85);
			var refr = worldState.DataService.Get<REFR>(0x32C004);
			// Everything that follows, including maddog, the public event and the timer, happens
			// only when the reference record is found; otherwise maddog stays null.
			if (refr != null)
			{
				worldState.ObjectManager.CreateAndSpawnObject(refr.FormID, 0, refr.Reference, 1, refr.Rotation.ToVector3(), refr.Position.ToVector3(), WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)27, null, null, 0, true, false, 0, false, 0, false, 0, false, false, false, false, false, 1, false, 0, false, null, uint.MaxValue, null, false, 0, uint.MaxValue);
				this.qpRoot = refr.FormID;

				var NPCDefinition = new NPCDefinition()
				{
					achrID = 0,
					position = refr.Position.ToVector3(),
					Name = worldState.DataService.Get<MESG>(0x127E5F).Name,
					npc = FormIndexLists.NPCs.OperatorMaleatSetPiece,
					templateNPC = FormIndexLists.NPCs.Null,
					spawnlocationCell = WorldStateService.Appalachia,
					realCellID = WorldStateService.Appalachia,
					race = FormIndexLists.RaceList.CustomRobotRace,
					npcID = NPC.FormID,
					oMods = null,
					rotation = refr.Rotation.ToVector3(),
					dialog = new List<ActorDialog>(),
					health = 500,
					resourceId = NPC.FormID,
				};

				// Builds the actor from the definition; the definition's name and health of 500
				// fix its label and durability.
				maddog = worldState.NPCDataHelper.BuildNPC(NPCDefinition, true, false);
				// Adds one unit of item 17983 with a default instance, so the weapon-drawn flag
				// set next has something to show.
				worldState.Inventories.AddItem(maddog.EntityId, 17983, 1, -2, true, ItemTransferReason.Chammak, false, false, worldState.Inventories.BuildDefaultItemInstance(17983, 0), true, true, false, false, false, false);
				maddog.UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
				{
					item.BehaviorComponent.WeaponDrawn = true;
				});
				maddog.UpdateComponent<ActorCoreSnapshotComponent>((item) =>
				{
					item.Name = worldState.DataService.Get<MESG>(0x127E5F).Name;
				});
				maddog.AI.SetCanRoam(true);

				// Publishes the event at stage 100 with a list holding objective 100; the instance
				// id is read back from the event manager only after this call has registered the
				// event.
				worldState.EventQuestManager.PublicEvent(this.questFormID, this.questIndex, maddog.EntityId, true, 100, new List<ushort> { 100 }, false, false, new List<NetworkQuestComponent.Widget>(), 18000, true);
				instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
				// TryAdd leaves an existing registration under the same quest index in place.
				worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
				ArmQuestTimer(900, null);

				// A single target that tracks the NPC for local and world markers, with its spawn
				// X/Y as fallback map coordinates.
				addedTargets.Add(new()
				{
					TargetInstanceID = (ushort)this.instanceid,
					cFlags = 0x0080,
					_Radius = 0,
					TargetRefsSize = 1,
					TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>
					{
						new()
						{
							Target = maddog.EntityId,
							LocalTrackingTarget = maddog.EntityId,
							WorldTrackingTarget = maddog.EntityId,
							FallbackCoords = new Vector2(maddog.Position.X, maddog.Position.Y),
							QuestItem = false,
							Flags = 0x10
						}
					},
					_QuestKey = new()
					{
						QuestIndex = this.questIndex,
						QuestInstanceID = this.instanceid,
						ObjectiveIndex = 100,
					}
				});

				maddog.AI.SetAggression(true);

				// Objective 100 in currentObjective is what lets Tick finish the event and
				// ActorJoinQuest send targets; removing it ends both.
				currentObjective.Add(100);
				currentStage.Add(100);

				// One-shot trigger: it removes itself, so only the first hit sets updatePlayers,
				// and that is enough for Tick to finish the event.
				maddog.AI.AddTrigger(AINodeActions.GotHurt, (id, node, attacker) =>
				{
					updatePlayers = true;
					maddog.AI.RemoveTrigger(AINodeActions.GotHurt);
				});
				maddog.AI.AddTrigger(AINodeActions.Died, (id, node, attacker) =>
				{
					// Finds the target entry whose refs point at the NPC and removes only that
					// ref, leaving the entry with an empty ref list that is then sent to every
					// player.
					var item = addedTargets.Where(item => item.TargetRefs.Any(a => a.LocalTrackingTarget == maddog.EntityId)).FirstOrDefault();
					if (item != null)
					{
						var index = addedTargets.IndexOf(item);
						var targetRef = addedTargets[index].TargetRefs.Where(item => item.LocalTrackingTarget == maddog.EntityId).FirstOrDefault();
						if (targetRef != null)
						{
							addedTargets[index].TargetRefs.Remove(targetRef);
						}
					}

					foreach (var player in players)
					{
						var peer = worldState.ActorManager.GetPeerActor(player);

						if (peer != null)
						{
							UpdateQuestTargetList(addedTargets, removedTargets, peer.Session);
						}
					}

					updatePlayers = true;
				});

			}
			base.Init();
		}

		public override void Dispose()
		{
			// The NPC is deleted together with the quest, unless it was never built or is already
			// deleted.
			if (maddog != null && !maddog.Deleted) maddog.Delete();
			base.Dispose();
		}

		public override void Tick(float deltaTime)
		{
			base.Tick(deltaTime);

			// Once the base marks the quest for cleanup, the flag is no longer handled.
			if (ReadyForCleanUp) return;

			if (updatePlayers)
			{
				foreach (var item in players)
				{
					var peer = worldState.ActorManager.GetPeerActor(item);

					if (peer != null)
					{
						var instanceData = new List<TextVarVal>();
						// Objective 100 is removed inside this block, so after the first peer
						// handled here the condition fails for the remaining players in the same
						// loop.
						if (getQuest != null && currentObjective.Contains(100))
						{
							getFlags |= QuestFlags.StartsEnabled;

							// Three calls for stage 200 that differ only in the seventh argument
							// (2, 3, 7).
							worldState.QuestManager.InvokeQuest(peer, instanceid, questIndex, 200, getFlags, 0, 2, 1, 0, false, true, 0, 0, 0xFFFF, null, false, 0, false);
							worldState.QuestManager.InvokeQuest(peer, instanceid, questIndex, 200, getFlags, 0, 3, 1, 0, false, true, 0, 0, 0xFFFF, null, false, 0, false);
							worldState.QuestManager.InvokeQuest(peer, instanceid, questIndex, 200, getFlags, 0, 7, 1, 0, false, true, 0, 0, 0xFFFF, null, false, 0, false);

							// Sends objective 100 with value 3 in one batched message.
							worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex,
								new List<short>
								{
									3,
								},
								new List<short>
								{
									100
								},
								new List<short>
								{
									3
								},
								0, false, 0);

							currentObjective.Remove(100);

							updatePlayers = false;

							FinishEvent(true);
						}
					}
				}

				// The flag is cleared after each pass; if the NPC is dead it is raised again, so
				// the block runs again on the next tick.
				updatePlayers = false;

				if (maddog.IsDead)
				{
					updatePlayers = true;
				}
			}
		}

		/// <summary>
		/// Fires any time a player joins a quest
		/// </summary>
		public override void ActorJoinQuest(AccountSession session)
		{
			base.ActorJoinQuest(session);

			var actor = session.ActiveActor;

			var questInstance = new List<Alias>();

			var instanceData = new List<TextVarVal>();

			// TryAdd keeps an existing instance when the player rejoins. PrivateQuestIndex is the
			// count plus one, so an actor with 2 instances gets 3.
			session.ActiveActor.QuestInstances.TryAdd(questIndex, new QuestInstance()
			{
				PrivateQuestIndex = (uint)session.ActiveActor.QuestInstances.Count + 1,
				QuestFormID = questFormID,
				Player = session.ActiveActor.EntityId,
				QuestIndex = questIndex,
				CurrentStage = 0,
				Objectives = new List<short>(),
				QuestSequence = instanceid,
				EventQuest = null,
				Quest = null,
			});

			if (!players.Contains(actor.EntityId)) players.Add(actor.EntityId);

			if (getQuest != null)
			{
				getFlags |= QuestFlags.UsesInitObjective;
				getFlags |= QuestFlags.UsePlayerOrientationForChildSpawning;

				// Each current objective is sent as two entries, 4 and 1, both with value 1.
				foreach (var item in currentObjective)
				{
					worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid, questIndex,
						new List<short>
						{
							4,
							1
						},
						new List<short>
						{
							item,
							item
						},
						new List<short>
						{
							1,
							1
						},
						0, false, 0);
				}

				// Each current stage is replayed with three calls that differ only in the seventh
				// argument (8, 6, 4).
				foreach (var item in currentStage)
				{
					worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, item, getFlags, 0, 8, 1, 0, false, true, 0, 0, 0xFFFF, new List<Alias>(), false, 0, false, new List<TextVarVal> { new TextVarVal() }, null, null, null, null, 0);
					worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, item, getFlags, 0, 6, 1, 0, false, true, 0, 0, 0xFFFF, new List<Alias>(), false, 0, false, new List<TextVarVal> { new TextVarVal() }, null, null, null, null, 0);
					worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, item, getFlags, 0, 4, 1, 0, false, true, 0, 0, 0xFFFF, new List<Alias>(), false, 0, false, new List<TextVarVal> { new TextVarVal() }, null, null, null, null, 0);
				}
			}

			// Points the player's closest quest root at this event, with the same 3000 radius used
			// for entry and exit.
			actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>((item) =>
			{
				item.ClosestQPRootID = qpRoot;
				item.ClosestQPRootQuestID = questFormID;
				item.ClosestQPRootQuestInstanceID = instanceid;
				item.ClosestQPServerTimeMS = worldState.Timestamp;
				item.ClosestQPRootActivityRadius = 3000;
				item.IsInClosestQPBounds = true;
			});

			// Targets are sent only while objective 100 is current, so players who join after the
			// event finished get none.
			if (currentObjective.Contains(100))
			{
				UpdateQuestTargetList(addedTargets, removedTargets, session);
			}
		}

		/// <summary>
		/// Fires any time a player leaves a quest
		/// </summary>
		public override void ActorExitQuest(AccountSession session)
		{
			base.ActorExitQuest(session);
		}
	}
}
