/*
 * Runs a wave-defence public event. Init spawns the event's root marker and a mortar, registers
 * the event and records its instance id. Players who join get the quest stages, and late joiners
 * also get the objective state replayed. Activating the mortar starts the first wave;
 * SpawnScorched places each wave around random markers, and Tick moves the objective chain 18, 25,
 * 35, 45, 55, 65 to 70 only when no wave actor is alive and no spawn is pending. After the sixth
 * wave a flying cargo robot drops a container and the event ends in success, or in failure if the
 * robot dies first. Timers, death triggers and Tick all read and change the objective lists, the
 * target list and the two state flags.
 */
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using static Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM.Signatures;
namespace Server76.Logic.QuestsContainer
{
	/// <summary>
	/// Wave event driven by Tick, by timers and by actor-death triggers. Those three paths share
	/// the objective lists and flags, so every step of the chain relies on the order in which they
	/// fire.
	/// </summary>
	public class FF11_Raid : EventQuestBase
	{
		#region Variables
		/// <summary>
		/// Used two ways: as the data record read to spawn the mortar, and as a second id that
		/// HandleActivation accepts as the mortar.
		/// </summary>
		private const uint MortarRef = 0x557264;
		/// <summary>
		/// Starts at 1 and is raised once at the end of each SpawnScorched call, so after the first
		/// wave spawns it already holds the number of the next wave.
		/// </summary>
		private uint currentWave = 1;
		/// <summary>
		/// Upper bound applied with Math.Min to the wave number shown on the HUD.
		/// </summary>
		private readonly uint totalWaves = 6;
		/// <summary>
		/// Wave actors still alive. Death triggers remove entries, and Tick waits for the list to
		/// be empty before it advances.
		/// </summary>
		private readonly List<Server76.Logic.World.Classes.Actor> livingscorched = new List<Server76.Logic.World.Classes.Actor>();
		/// <summary>
		/// Scratch list for one target-list update. RemoveWaveTarget fills it, sends it and clears
		/// it, so other senders normally pass it empty.
		/// </summary>
		private readonly List<RemovedTarget> removedTargets = new List<RemovedTarget>();
		/// <summary>
		/// Targets currently sent to clients, one per wave objective plus the cargo robot's. It is
		/// also replayed to players who join after the first wave.
		/// </summary>
		private readonly List<Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.Target> addedTargets = new List<Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.Target>();
		/// <summary>
		/// Entity ids of the markers spawned when the mortar is first fired; SpawnScorched picks
		/// wave origins from them.
		/// </summary>
		private readonly List<uint> spawnMarkers = new List<uint>();
		private TesObject siren;
		/// <summary>
		/// Stays 0 until Init spawns the root marker; ActorJoinQuest then falls back to the qpRoot
		/// form id.
		/// </summary>
		private uint qpRootEntityId;
		/// <summary>
		/// Entity id of the spawned mortar; HandleActivation matches it, and FireFlare passes it
		/// with the projectile.
		/// </summary>
		private uint mortarEntityId;
		#endregion
		/// <summary>
		/// Sets up the event once: quest index and base state first, then the root marker, the
		/// public event registration, and finally the mortar.
		/// </summary>
		public override void Init()
		{
			questIndex = Quests.FF11_Raid;
			base.Init();
			TrackActorList(new List<Server76.Logic.World.Classes.Actor>[] { livingscorched });

			//Common stuff
			{
				qpRoot = 0x1D3AC0;
			}
			//Start Scene stuff
			dialogToPlay.Add(0x3452A7);
			dialogToPlay.Add(0x2D64F1);

			// The root marker is placed at fixed world coordinates rather than from a data record,
			// and is flagged as a quest item.
			var qpRootSpawn = worldState.ObjectManager.CreateAndSpawnObject(qpRoot, 0, 0x34, 1.0f, Vector3.Zero, new Vector3(-9629.037109f, 104606.5703f, 11034.85742f), WorldStateService.Appalachia, 1);
			// If the marker cannot be spawned, Init stops here: no public event is registered,
			// instanceid stays unset and no mortar exists.
			if(qpRootSpawn == null)
            {
                Logging.Write(Server76.Logic.Common.LogLevel.Warning, "FF11_Raid - unable to start public event; QP root marker {0} was not spawned.", new object[] { qpRoot.ToHex() });
                return;
            }
            qpRootEntityId = qpRootSpawn.EntityId;
            qpRootSpawn.IsQuestItem = true;
			// Registers the public event at startStage, with startStage as the only listed stage.
			worldState.EventQuestManager.PublicEvent(questFormID, questIndex, qpRootEntityId, true, startStage, new List<ushort>() { startStage }, false, false, new(), 18000, true);

			// Read after PublicEvent so the entry for questIndex is looked up once the event has
			// been started; all objective and HUD messages use this id.
			instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
			worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

			// The mortar is spawned from its data record's form id, reference, scale, rotation and
			// position, and tagged with this quest's index.
			REFR mortarRef = worldState.DataService.Get<REFR>(MortarRef);
			var mortar = worldState.ObjectManager.CreateAndSpawnObject(mortarRef.FormID, 0, mortarRef.Reference, mortarRef.Scale, mortarRef.Rotation.ToVector3(), mortarRef.Position.ToVector3(), WorldStateService.Appalachia, 1);
			mortar.QuestIndex = questIndex;
			mortarEntityId = mortar.EntityId;
		}
		#region QuestStart
		/// <summary>
		/// Entity id of the event-centre marker spawned on the first mortar firing. Wave actors
		/// move toward it and the cargo robot hovers above it; it is 0 before then.
		/// </summary>
		private uint EventCenter = 0;
		/// <summary>
		/// Set while a wave is scheduled but not yet spawned. SpawnScorched clears it; the final
		/// branch leaves it set, so Tick stops advancing after objective 70 begins.
		/// </summary>
		private bool waitingBetweenWaves = false;
		#endregion
		/// <summary>
		/// Advances the wave chain. The branches are tested in chain order, and each one retires
		/// its objective, activates the next and schedules the next wave, so at most one step
		/// happens per empty-list tick.
		/// </summary>
		public override void Tick(float deltaTime)
		{
			base.Tick(deltaTime);

			// Both checks are needed. During the 10–12 s gap before a spawn the list is empty, and
			// without the flag every tick would advance another objective.
			if (livingscorched!.Count == 0 && !waitingBetweenWaves)
			{
				#region Ambush 1
				// Only reached after the mortar has been fired, because QuestObjectives is what
				// adds objective 18.
				if (currentObjective.Contains(18))
				{
					// Shared state changes once, before the per-player loop, so it advances even
					// when no player is online or getQuest is null.
					currentObjective.Remove(18);
					completedObjective.Add(18);
					// Removal of the finished wave's compass target runs 3 s later, through a
					// timer.
					RemoveWaveTarget(18);
					currentObjective.Add(25);
					waitingBetweenWaves = true;
					foreach(uint player in players)
					{
						Actor eventActor = worldState.ActorManager.GetPeerActor(player);
						List<TextVarVal> textvals;
						if(eventActor != null)
                        {
							// Wave counter for the HUD. After the first wave spawns currentWave is
							// 2, so players see 2 of 6 here.
							textvals = new()
								{
									new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
									new TextVarVal { Id = 4, Value = totalWaves }
								};
							if (getQuest != null)
							{
								// Objective 5 is retired again inside the loop, so
								// completedObjective can receive it once per player; only Contains
								// checks read it.
								currentObjective.Remove(5);
								completedObjective.Add(5);
								CompleteWaveObjective(eventActor, 18);
								// The only batches in the chain sent with the timer flag set, each
								// carrying 10000 as its time argument.
								ObjBatch(eventActor, instanceid, questIndex,
									new() { 4, 1 }, new() { 20, 20 }, new() { 1, 1 },
									true, 10000);

								worldState.QuestManager.SetHUDQuestText(
								instanceid, questIndex, eventActor.Session,
								65535, 32626, 0, 0, null, textvals);

								// 10s post-clear hold, then push the next descriptor.
								worldState.TimerService.CreateTimer(10.0, (id) =>
								{
									// Rebuilt inside the timer so it reads currentWave when the
									// timer fires. At 10 s the 12 s spawn timer has not run yet,
									// so the value matches the one sent earlier.
									textvals = new()
										{
											new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
											new TextVarVal { Id = 4, Value = totalWaves }
										};
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 3 }, new() { 20 }, new() { 3 },
										false, 0);
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 10, 10 }, new() { 1, 1 },
										false, 0);
									// Push the next descriptor.
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 25, 25 }, new() { 1, 1 },
										false, 0);
									worldState.QuestManager.SetHUDQuestText(
											instanceid, questIndex, eventActor.Session,
											65535, 32626, 0, 0, null, textvals);
								});
							}
						}
					}
					// Spawns the next wave 12 s after the clear, 2 s after the per-player 10 s
					// objective push. One timer is used regardless of player count.
					worldState.TimerService.CreateTimer(12, (id) =>
					{
						SpawnScorched(25);
					});
				}
				#endregion
				#region Wave 2
				else if (currentObjective.Contains(25))
				{
					// Same sequence as the first step, for objective 25 to 35, without the extra
					// retirement of objective 5.
					currentObjective.Remove(25);
					completedObjective.Add(25);
					RemoveWaveTarget(25);
					currentObjective.Add(35);
					waitingBetweenWaves = true;
					foreach (uint player in players)
					{
						Actor eventActor = worldState.ActorManager.GetPeerActor(player);
						List<TextVarVal> textvals;
						if(eventActor != null)
                        {
							textvals = new()
								{
									new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
									new TextVarVal { Id = 4, Value = totalWaves }
								};
							if (getQuest != null)
							{
                                CompleteWaveObjective(eventActor, 25);
                                ObjBatch(eventActor, instanceid, questIndex,
								new() { 4, 1 }, new() { 30, 30 }, new() { 1, 1 },
								true, 10000);
								worldState.QuestManager.SetHUDQuestText(
								instanceid, questIndex, eventActor.Session,
								65535, 32626, 0, 0, null, textvals);

								worldState.TimerService.CreateTimer(10.0, (id) =>
								{
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 3 }, new() { 30 }, new() { 3 },
										false, 0);
									textvals = new()
										{
											new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
											new TextVarVal { Id = 4, Value = totalWaves }
										};
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 10, 10 }, new() { 1, 1 },
										false, 0);
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 35, 35 }, new() { 1, 1 },
										false, 0);
									worldState.QuestManager.SetHUDQuestText(
											instanceid, questIndex, eventActor.Session,
											65535, 32626, 0, 0, null, textvals);
								});
							}
						}
					}
					// Clears waitingBetweenWaves when it runs, allowing the next Tick step once
					// this wave is dead.
					worldState.TimerService.CreateTimer(12, (id) => { SpawnScorched(35); });
				}
				#endregion
				#region Wave 3
				else if (currentObjective.Contains(35))
				{
					currentObjective.Remove(35);
					completedObjective.Add(35);
					RemoveWaveTarget(35);
					currentObjective.Add(45);
					waitingBetweenWaves = true;
					foreach (uint player in players)
					{
						Actor eventActor = worldState.ActorManager.GetPeerActor(player);
						List<TextVarVal> textvals;
						if(eventActor != null)
                        {
							textvals = new()
								{
									new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
									new TextVarVal { Id = 4, Value = totalWaves }
								};
							if (getQuest != null)
							{
                                CompleteWaveObjective(eventActor, 35);
                                ObjBatch(eventActor, instanceid, questIndex,
								new() { 4, 1 }, new() { 40, 40 }, new() { 1, 1 },
								true, 10000);
								worldState.QuestManager.SetHUDQuestText(
								instanceid, questIndex, eventActor.Session,
								65535, 32626, 0, 0, null, textvals);

								worldState.TimerService.CreateTimer(10.0, (id) =>
								{		
									textvals = new()
										{
											new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
											new TextVarVal { Id = 4, Value = totalWaves }
										};
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 3 }, new() { 40 }, new() { 3 },
										false, 0);
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 10, 10 }, new() { 1, 1 },
										false, 0);
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 45, 45 }, new() { 1, 1 },
										false, 0);
									worldState.QuestManager.SetHUDQuestText(
											instanceid, questIndex, eventActor.Session,
											65535, 32626, 0, 0, null, textvals);
								});
							}
						}
					}
					worldState.TimerService.CreateTimer(12, (id) => { SpawnScorched(45); });
				}
				#endregion
				#region Wave 4
				else if (currentObjective.Contains(45))
				{
					currentObjective.Remove(45);
					completedObjective.Add(45);
					RemoveWaveTarget(45);
					currentObjective.Add(55);
					waitingBetweenWaves = true;
					foreach (uint player in players)
					{
						Actor eventActor = worldState.ActorManager.GetPeerActor(player);
						List<TextVarVal> textvals;
						if(eventActor != null)
                        {
							textvals = new()
								{
									new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
									new TextVarVal { Id = 4, Value = totalWaves }
								};

							if (getQuest != null)
							{
                                CompleteWaveObjective(eventActor, 45);
                                ObjBatch(eventActor, instanceid, questIndex,
								new() { 4, 1 }, new() { 50, 50 }, new() { 1, 1 },
								true, 10000);
								worldState.QuestManager.SetHUDQuestText(
								instanceid, questIndex, eventActor.Session,
								65535, 32626, 0, 0, null, textvals);

								worldState.TimerService.CreateTimer(10.0, (id) =>
								{
									textvals = new()
										{
											new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
											new TextVarVal { Id = 4, Value = totalWaves }
										};
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 3 }, new() { 50 }, new() { 3 },
										false, 0);
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 10, 10 }, new() { 1, 1 },
										false, 0);
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 55, 55 }, new() { 1, 1 },
										false, 0);
									worldState.QuestManager.SetHUDQuestText(
											instanceid, questIndex, eventActor.Session,
											65535, 32626, 0, 0, null, textvals);
								});
							}
						}
					}
					worldState.TimerService.CreateTimer(12, (id) => { SpawnScorched(55); });
				}
				#endregion
				#region Wave 5
				else if (currentObjective.Contains(55))
				{
					currentObjective.Remove(55);
					completedObjective.Add(55);
					RemoveWaveTarget(55);
					currentObjective.Add(65);
					waitingBetweenWaves = true;
					foreach (uint player in players)
					{
						Actor eventActor = worldState.ActorManager.GetPeerActor(player);
						List<TextVarVal> textvals;
						if(eventActor != null)
                        {
							textvals = new()
								{
									new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
									new TextVarVal { Id = 4, Value = totalWaves }
								};
							if (getQuest != null)
							{
                                CompleteWaveObjective(eventActor, 55);
                                ObjBatch(eventActor, instanceid, questIndex,
								new() { 4, 1 }, new() { 60, 60 }, new() { 1, 1 },
								true, 10000);
								worldState.QuestManager.SetHUDQuestText(
								instanceid, questIndex, eventActor.Session,
								65535, 32626, 0, 0, null, textvals);

								worldState.TimerService.CreateTimer(10.0, (id) =>
								{
									textvals = new()
										{
											new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
											new TextVarVal { Id = 4, Value = totalWaves }
										};
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 3 }, new() { 60 }, new() { 3 },
										false, 0);
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 10, 10 }, new() { 1, 1 },
										false, 0);
									ObjBatch(eventActor, instanceid, questIndex,
										new() { 4, 1 }, new() { 65, 65 }, new() { 1, 1 },
										false, 0);
									worldState.QuestManager.SetHUDQuestText(
											instanceid, questIndex, eventActor.Session,
											65535, 32626, 0, 0, null, textvals);
								});
							}
						}
					}
					worldState.TimerService.CreateTimer(12, (id) => { SpawnScorched(65); });
				}
				#endregion
				#region Wave 6
				else if (currentObjective.Contains(65))
				{
					// Last wave cleared: objective 70 becomes current and the cargo robot replaces
					// a further wave spawn.
					currentObjective.Remove(65);
					completedObjective.Add(65);
					RemoveWaveTarget(65);
					currentObjective.Add(70);
					// No spawn follows, so this flag is never cleared and Tick never re-enters the
					// chain.
					waitingBetweenWaves = true;

					foreach (uint player in players)
					{
						Actor eventActor = worldState.ActorManager.GetPeerActor(player);
						if(eventActor != null)
						{
							// After six spawns currentWave is 7; Math.Min(7, 6) keeps the HUD at 6
							// of 6.
							List<TextVarVal> textvals = new()
								{
									new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
									new TextVarVal { Id = 4, Value = totalWaves }
								};

							if (getQuest != null)
							{
								CompleteWaveObjective(eventActor, 65);
								// Completes objective 10 and activates 70 at once, with no 10 s
								// delay as in the earlier waves.
								ObjBatch(eventActor, instanceid, questIndex,
									new() { 3 }, new() { 10 }, new() { 3 },
									false, 0);
								ObjBatch(eventActor, instanceid, questIndex,
									new() { 4, 1 }, new() { 70, 70 }, new() { 1, 1 },
									false, 0);

								worldState.QuestManager.SetHUDQuestText(
										instanceid, questIndex, eventActor.Session,
										65535, 32626, 0, 0, null, textvals);
							}
						}
					}

					// Called once, outside the player loop.
					SpawnVertibot();
				}
				#endregion
			}
		}
		#region Join
		/// <summary>
		/// Adds a player to the event and brings their quest log up to date. A player who had not
		/// joined before gets the stages; if the mortar has already fired they also get the
		/// objective history, HUD counter and targets.
		/// </summary>
		public override void ActorJoinQuest(AccountSession session)
		{
			if (session?.ActiveActor == null) return;

			// Read before base.ActorJoinQuest runs, so it reflects membership before this call.
			bool alreadyJoined = joinedPlayers.Contains(session.ActiveActor.EntityId);
			base.ActorJoinQuest(session);

			// Repeat joins still reach the base handler but get no resend of quest state.
			if (alreadyJoined) return;

			Actor eventActor = session.ActiveActor;
			List<Alias> alias = [];
			List<TextVarVal> textvals = [];

			var instance = eventActor.GetQuestInstance(questIndex);
			// Without a quest instance nothing is sent, and the objective-5 setup at the end is
			// skipped too.
			if (instance == null)
			{
				Logging.Write(LogLevel.Warning, "FF11_Raid - Actor {0} could not join because quest instance {1} was not available.", new object[] { eventActor.EntityId.ToHex(), questIndex });
				return;
			}

			var quest = worldState.DataService.Get<QUST>(questFormID);
			if (quest != null)
			{
				getFlags |= QuestFlags.FORM;     // 0x20
				getFlags |= QuestFlags.STARTED;  // 0x800
				// Completion of objective 5 (the first mortar firing) separates a fresh event from
				// one already in waves.
				bool warStarted = completedObjective.Contains(5);
				// A fresh event shows stage 10. Otherwise CurrentHudStage maps the live objective,
				// for example objective 35 to 200.
				ushort hudStage = warStarted ? CurrentHudStage() : (ushort)10;
				if (!warStarted)
				{
					// Before the mortar fires, a joining player only sees objective 5 as active.
					ObjBatch(eventActor, instance.QuestSequence, questIndex,
						new List<short> { 4, 1 },
						new List<short> { 5, 5 },
						new List<short> { 1, 1 },
						false, 0);
				}
				// Three InvokeQuest calls that differ only in the seventh argument (8, 6, then 4),
				// sent in that order with the same stage and flags.
				worldState.QuestManager.InvokeQuest(session.ActiveActor, instance.QuestSequence, questIndex, hudStage
					, getFlags, 0, 8, 1, 0, false, true, 0, 0, 65535, [], false, 0, false, [new()]);
				worldState.QuestManager.InvokeQuest(session.ActiveActor, instance.QuestSequence, questIndex, hudStage
					, getFlags, 0, 6, 1, 0, false, true, 0, 0, 65535, [], false, 0, false, [new()]);
				worldState.QuestManager.InvokeQuest(session.ActiveActor, instance.QuestSequence, questIndex, hudStage
					, getFlags, 0, 4, 1, 0, false, true, 0, 0, 65535, [], false, 0, false, [new()]);

				if (warStarted)
				{
					// Mark every already-completed objective as Completed so the client
					// doesn't list old directives as Active.
					var completedStates = completedObjective.Where(o => o != 5).Select(o => o).ToList();

					foreach (var o in completedStates)
					{
						// Entry pairs 4/1 and 3/3 are sent for each completed objective. The
						// current objective uses 4/1 twice, as in the rest of the file.
						ObjBatch(eventActor, instance.QuestSequence, questIndex,
							new List<short> { 4, 3 },
							new List<short> { o, o },
							new List<short> { 1, 3 },
							false, 0);
					}

					// Mark current objective as Active.
					foreach (var objective in currentObjective.Select(o => o))
					{
						ObjBatch(eventActor, instance.QuestSequence, questIndex,
							new List<short> { 4, 1 },
							new List<short> { objective, objective },
							new List<short> { 1, 1 },
							false, 0);
					}

					// Update HUD with current counter vars.
					textvals = new()
					{
						new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
						new TextVarVal { Id = 4, Value = totalWaves }
					};
					worldState.QuestManager.SetHUDQuestText(
						instance.QuestSequence, questIndex, session,
						65535, 32626, 0, 0, null, textvals, null, hudStage);

					// Late joiners get the current targets as additions only; nothing is sent as
					// removed.
					if (addedTargets.Count > 0)
					{
						UpdateQuestTargetList(addedTargets, [], session);
					}
				}
			}

			// Share the QP-root marker location with the player so the compass direction arrow lines up.
			eventActor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>((item) =>
			{
				// Falls back to the qpRoot form id when Init never stored a spawned marker id.
				item.ClosestQPRootID = qpRootEntityId != 0 ? qpRootEntityId : qpRoot;
				item.ClosestQPRootQuestID = questFormID;
				item.ClosestQPRootQuestInstanceID = instance.QuestSequence;
				item.ClosestQPServerTimeMS = worldState.Timestamp;
				// Radius sent to the client for the event area; bounds flags are set as inside
				// regardless of where the player stands.
				item.ClosestQPRootActivityRadius = 4500;
				item.IsInClosestQPBounds = true;
				item.IsQPOutOfBounds = false;
			});

			// The player needs to interact with the mortar to start the wave cadence.
			if (!currentObjective.Contains(5) && !completedObjective.Contains(5))
			{
				// The first joiner makes objective 5 current. It is never re-added once completed,
				// so late joiners do not reopen the mortar step.
				currentObjective.Add(5);
			}
		}
		#endregion
		#region HUD Updates
		/// <summary>
		/// Maps event progress to a HUD stage, checking end state first, then objective 70, then
		/// the wave table in chain order. Example: currentObjective holding 45 returns 250. Holding
		/// none of these returns 125.
		/// </summary>
		private ushort CurrentHudStage()
		{
			// Also returns 9000 when the raid ended in failure, because only raidEnded is checked.
			if (raidEnded) return 9000;
			if (currentObjective.Contains(70)) return 500;
			// Map active wave objective back to its wave HUD stage (stage 125 for the counter).
			var waveMap = new[] {
				(objective: (ushort)18, stage: (ushort)120),
				(objective: (ushort)25, stage: (ushort)150),
				(objective: (ushort)35, stage: (ushort)200),
				(objective: (ushort)45, stage: (ushort)250),
				(objective: (ushort)55, stage: (ushort)300),
				(objective: (ushort)65, stage: (ushort)300),
			};

			foreach (var (objective, stage) in waveMap)
			{
				// Objectives are stored as short, so each table entry is cast before the lookup.
				if (currentObjective.Contains((short)objective)) return stage;
			}
			return 125; // Counter HUD
		}
		#endregion
		#region Mortar Fire
		/// <summary>
		/// Launches one mortar projectile between two fixed reference positions from the data
		/// service, with the mortar entity id as the last argument.
		/// </summary>
		private void FireFlare()
		{
			var origin = worldState.DataService.Get<REFR>(0x00557267); // mortar flare launch point A
			var target = worldState.DataService.Get<REFR>(0x00557268); // mortar flare launch point B
			worldState.Projectiles.LaunchProjectileAt(0x55A264, origin.Position.ToVector3(), target.Position.ToVector3(), WorldStateService.Appalachia, mortarEntityId);
		}
		#endregion
		#region ObjBatch
		/// <summary>
		/// Thin wrapper that fills the fixed arguments of the batched objective message.
		/// eventTypes, indices and states are parallel lists read element by element; callers pass
		/// 3/n/3 to complete an objective and 4,1/n,n/1,1 to activate one.
		/// </summary>
		private void ObjBatch(Actor actor, uint instance, Quests quest, List<short> eventTypes, List<short> indices, List<short> states
			, bool timer = false, uint time = 0)
		{
			worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
				actor, instance, quest, eventTypes, indices, states
				, 0
				, timer, time, null, 0xFF);
		}
		#endregion
		#region QuestTarget + Wave Completion Helpers
		/// <summary>
		/// After a 3 s delay, drops the first target whose quest key names this objective and sends
		/// that removal to every player. If no target matches, nothing is sent.
		/// </summary>
		private void RemoveWaveTarget(ushort objective)
		{
			worldState.TimerService.CreateTimer(3, (id) =>
			{
				// Targets without a quest key are skipped, so only wave and robot targets can
				// match.
				var matched = addedTargets.FirstOrDefault(t => t._QuestKey != null && t._QuestKey.ObjectiveIndex == objective);
				if (matched == null) return;

				addedTargets.Remove(matched);
				removedTargets.Add(new Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.RemovedTarget
				{
					TargetInstanceID = matched.TargetInstanceID,
					_QuestKey = matched._QuestKey
				});
				foreach (uint playerId in players)
				{
					Actor actor = worldState.ActorManager.GetPeerActor(playerId);
					if(actor != null)
                    {
						UpdateQuestTargetList(addedTargets, removedTargets, actor.Session);
					}
				}
				// Cleared after the loop, so every player receives the same removal and later
				// updates start empty.
				removedTargets.Clear();
			});
		}

		/// <summary>
		/// Single entry of type 3 and state 3 for one objective, sent through the shared instance
		/// id.
		/// </summary>
		private void CompleteWaveObjective(Actor actor, short objective)
		{
			ObjBatch(actor, instanceid, questIndex,
				new() { 3 }, new() { objective }, new() { 3 },
				false, 0);
		}
		#endregion
		#region Player Completes Quest
		/// <summary>
		/// Base handling always runs first. Only participants using the mortar, matched by spawned
		/// entity id or by MortarRef, reach the objective-5 logic.
		/// </summary>
		public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
		{
			base.HandleActivation(tesObject, interactingActor);
			if (tesObject == null || interactingActor == null) return;
			if (!players.Contains(interactingActor.EntityId)) return;
			if (tesObject.EntityId != mortarEntityId && tesObject.EntityId != MortarRef) return;

			QuestObjectives(new QuestObjects() { LinkedObjective = 5 });
		}

		/// <summary>
		/// Handles only objective 5. The first call starts the war: it pushes objectives 10, 15 and
		/// 18, spawns the siren, the spawn markers and the event centre, and schedules the first
		/// wave 10 s later. Every later call only fires another flare.
		/// </summary>
		public override void QuestObjectives(QuestObjects objects)
		{
			if (objects.LinkedObjective == 5)
			{
				// Repeat activations after the war has started just fire a flare and clear both
				// result flags.
				if (completedObjective.Contains(5))
				{
					FireFlare();
					objects.IsActivated = false;
					objects.IsUpdated = false;
					return;
				}

				// Fired once per first activation before the player loop, so it happens even with
				// no online players.
				FireFlare();

				foreach (var player in players)
				{
					Actor actor = worldState.ActorManager.GetPeerActor(player);
					List<TextVarVal> textvals;
					if(actor != null)
                    {
						textvals = new()
						{
							new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
							new TextVarVal { Id = 4, Value = totalWaves }
						};
						if(getQuest != null)
                        {
							// Done inside the loop as well as after it; completedObjective may
							// therefore hold 5 more than once.
							currentObjective.Remove(5);
							completedObjective.Add(5);

							ObjBatch(actor, instanceid, questIndex,
							new() { 3 }, new() { 5 }, new() { 3 },
							false, 0);
							ObjBatch(actor, instanceid, questIndex,
								new() { 4, 1 }, new() { 10, 10 }, new() { 1, 1 },
								false, 0);
							// Objectives 15 and 18 are activated right after 10, in one pass for
							// each player.
							ObjBatch(actor, instanceid, questIndex,
								new() { 4, 1 }, new() { 15, 15 }, new() { 1, 1 },
								false, 0);
							ObjBatch(actor, instanceid, questIndex,
								new() { 4, 1 }, new() { 18, 18 }, new() { 1, 1 },
								false, 0);

							textvals = new()
							{
								new TextVarVal { Id = 3, Value = Math.Min(currentWave, totalWaves) },
								new TextVarVal { Id = 4, Value = totalWaves }
							};

							// Stage 120 is the value CurrentHudStage returns while objective 18 is
							// current.
							worldState.QuestManager.SetHUDQuestText(
								instanceid, questIndex, actor.Session,
								65535, 32626, 0, 0, null, textvals, null, 120);
						}
					}
				}


				// Runs whether or not any player was updated, so the chain always reaches
				// objective 18 here.
				completedObjective.Add(5);
				currentObjective.Remove(5);
				currentObjective.Add(18);

				objects.IsActivated = false;
				objects.IsUpdated = false;

				// Siren spawned from its reference record. The 60 s timer below marks it disabled
				// through its core snapshot component rather than removing it.
				REFR Siren_ref = worldState.DataService.Get<REFR>(3429032);
				siren = worldState.ObjectManager.CreateAndSpawnObject(Siren_ref.FormID, 0, Siren_ref.Reference, Siren_ref.Scale, Siren_ref.Rotation.ToVector3(), Siren_ref.Position.ToVector3(), WorldStateService.Appalachia, 1);
				worldState.TimerService.CreateTimer(60, (id) =>
				{
					siren.UpdateComponent<TESObjectREFRCoreSnapshotComponent>((item) =>
					{
						item.Disabled = true;
					});
				});

				//Markers
				REFR wimbleweed_ref = worldState.DataService.Get<REFR>(344685); 
				// Each spawn marker's entity id is kept in spawnMarkers. On this path that list
				// gets exactly two entries.
				var wimbleweed = worldState.ObjectManager.CreateAndSpawnObject(wimbleweed_ref.FormID, 0, wimbleweed_ref.Reference, wimbleweed_ref.Scale, wimbleweed_ref.Rotation.ToVector3(), wimbleweed_ref.Position.ToVector3(), WorldStateService.Appalachia, 1);
				spawnMarkers.Add(wimbleweed.EntityId);

				REFR tomato_ref = worldState.DataService.Get<REFR>(344732);
				var tomato = worldState.ObjectManager.CreateAndSpawnObject(tomato_ref.FormID, 0, tomato_ref.Reference, tomato_ref.Scale, tomato_ref.Rotation.ToVector3(), tomato_ref.Position.ToVector3(), WorldStateService.Appalachia, 1);
				spawnMarkers.Add(tomato.EntityId);

				REFR event_ref = worldState.DataService.Get<REFR>(344728);
				var center = worldState.ObjectManager.CreateAndSpawnObject(event_ref.FormID, 0, event_ref.Reference, event_ref.Scale, event_ref.Rotation.ToVector3(), event_ref.Position.ToVector3(), WorldStateService.Appalachia, 1);
				// Wave actors and the cargo robot's hover point use this marker's id and position.
				EventCenter = center.EntityId;
				// Set before the 10 s delay so Tick, which sees an empty living list, does not
				// advance objective 18 before its wave exists.
				waitingBetweenWaves = true;
				// First wave after 10 s; later waves come from Tick after 12 s.
				worldState.TimerService.CreateTimer(10, (id) => { SpawnScorched(18); });
			}
		}
		#endregion
		#region SpawnMobs
		/// <summary>
		/// Spawns one actor per encounter entry of a fixed wave record around random markers. It
		/// then registers them as one compass target for the given objective and announces the
		/// wave. In every case it ends by raising currentWave and clearing the wait flag.
		/// </summary>
		private void SpawnScorched(ushort objective)
		{
			var WaveDef = worldState.DataService.Get<WAVE>(0x529DF0); // 5414384
			// If the record or its entries are missing, nothing spawns, but the counter still
			// advances and the flag clears. With an empty living list, the next Tick then moves
			// straight to the following objective.
			if (WaveDef?.Waveencounterdefinitions != null)
            {
				int spawnedCount = 0;
				foreach(var wave in WaveDef.Waveencounterdefinitions)
                {
					// Each actor draws its own marker, so one wave can be spread over both spawn
					// markers.
					int markerIndex = MersenneRandom.Random(0, spawnMarkers.Count);
					Vector3 markerOrigin = worldState.DataService.Get<REFR>(spawnMarkers[markerIndex]).Position.ToVector3();
					float ang = (float)(MersenneRandom.Random(0, 360) * Math.PI / 180.0);
					// Distance starts at 1280 units and adds a random offset from 0 to 1792. The
					// position lies on a random bearing in the horizontal plane around the marker.
					float dist = 1280f + MersenneRandom.Random(0, 1792);
					Vector3 spawnPos = markerOrigin + new Vector3(MathF.Cos(ang) * dist, MathF.Sin(ang) * dist, 0);
					float groundHght = worldState.WorldSim.FindHeight(spawnPos, WorldStateService.Appalachia, false);
					// Ground height is used only when it is a number and within 2048 of the marker
					// height. Example: marker Z 1000 with ground 1500 gives 1500, but ground 4000
					// falls back to 1000.
					spawnPos.Z = !float.IsNaN(groundHght) && MathF.Abs(groundHght - markerOrigin.Z) < 2048f
						? groundHght
						: markerOrigin.Z;
					NPCBaseDataModel npcBase = worldState.DataService.GetNPCBaseData(wave.Spawnreference);
					// Falls back to resolving the reference as a levelled list when it is not a
					// plain NPC record.
					if (npcBase == null)
					{
						npcBase = worldState.NPCDataHelper.ProcessLevelledNPC(
							worldState.ESM?.GetRawLvln(wave.Spawnreference),
							WorldStateService.Appalachia);
					}
					// Entries that resolve to neither are logged and skipped without affecting the
					// others.
					if (npcBase == null)
					{
						Logging.Write(Server76.Logic.Common.LogLevel.Error,
							"FF11_Raid: WAVD ref {0} is not an NPC_/LVLN — skipped", wave.Spawnreference.ToHex());
						continue;
					}

					// Enum.TryParse leaves the default enum value when no member matches the built
					// name, and the result is not checked for race or NPC.
					Enum.TryParse<RaceList>("RACE_" + npcBase.RaceID.ToHex(), out RaceList race);
					Enum.TryParse<NPCs>("NPC_" + npcBase.FormID.ToHex(), out NPCs NPC);
					// When the template has no matching member, the NPC itself is used as its
					// template.
					if (!Enum.TryParse<NPCs>("NPC_" + npcBase.DefaultTemplateID.ToHex(), out NPCs NPCTemplate))
						NPCTemplate = NPC;
					// Health falls back to 100 when the base record has none or a negative value.
					var def = new NPCDefinition()
					{
						achrID = 0,
						position = spawnPos,
						npc = NPC,
						templateNPC = NPCTemplate,
						spawnlocationCell = WorldStateService.Appalachia,
						realCellID = WorldStateService.Appalachia,
						race = race,
						npcID = npcBase.FormID,
						rotation = Vector3.Zero,

						dialog = new(),
						health = npcBase.BaseHealth > 0 ? npcBase.BaseHealth : 100,
						resourceId = npcBase.FormID
					};
					// Actors that fail to build are not counted and get no trigger or target
					// entry.
					Actor scorched = worldState.NPCDataHelper.BuildNPC(def, true, false);
					if (scorched != null)
					{
						spawnedCount++;
						scorched.Factions ??= new();

						// Adds the enemy faction only if it is absent, so it is never listed
						// twice.
						if (!scorched.Factions.Any(f => f.FormID == PlayerEnemyFaction))
						{
							scorched.Factions.Add(new Faction { FormID = PlayerEnemyFaction, Rank = 0 });
						}

						scorched.AI.SetAggression(true);
						// Every wave actor heads for the event centre; before the mortar fires
						// this id would be 0.
						scorched.AI.SetMoveToTarget(EventCenter);
						// Each actor gets one unit of this fixed item, built from its default item
						// instance.
						worldState.Inventories.AddItem(scorched.EntityId, 0x05C250, 1,
							-2, true, ItemTransferReason.Script, false, false, worldState.Inventories.BuildDefaultItemInstance(0x05C250));
						scorched.UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
						{
							item.BehaviorComponent.WeaponDrawn = true;

						});
						// On death the actor leaves the living list, which is what lets Tick
						// advance. Its compass reference is removed only when other references
						// remain; the last one stays until RemoveWaveTarget drops the whole
						// target.
						scorched.AI.AddTrigger(AINodeActions.Died, (id, node, attacker) =>
						{
							// Removal uses the captured actor, so each trigger affects only its
							// own entry.
							livingscorched.Remove(scorched);
							bool hadTarget = false;
							var matched = addedTargets.Where(item =>
								item.TargetRefs.Any(a => a.LocalTrackingTarget == scorched.EntityId)
							).FirstOrDefault();
							if (matched != null)
							{
								int targetIndex = addedTargets.IndexOf(matched);
								var matchedRef = addedTargets[targetIndex].TargetRefs
									.Where(item => item.LocalTrackingTarget == scorched.EntityId).FirstOrDefault();
								// Example: a target with three references loses one per death
								// until one remains, and that last reference is kept.
								bool isLast = matchedRef != null && matched.TargetRefs.Count == 1;
								if (matchedRef != null && !isLast)
								{
									addedTargets[targetIndex].TargetRefs.Remove(matchedRef);
									hadTarget = true;
								}
							}
							if (hadTarget)
							{
								foreach (uint playerId in players)
								{
									var actor = worldState.ActorManager.GetPeerActor(playerId);
									if (actor != null)
										UpdateQuestTargetList(addedTargets, removedTargets, actor.Session);
								}
							}
						});

						livingscorched.Add(scorched);
					}
				}

				// One reference for each actor in livingscorched, all grouped under a single
				// target.
				List<TargetRef> tr = [];
				foreach (var scorched in livingscorched)
				{
					// This value indicates the ID of the reference that the player's compass is pointing towards
					// In this example, the quest target is a single reference, so all TargetID values are the same.
					// The same applies to the FallbackCoords - this is the co-ordinates of where your fallback map pin
					// will appear if the target reference is not loaded into the player's aoi
					tr.Add(new() { Target = scorched.EntityId, LocalTrackingTarget = scorched.EntityId, WorldTrackingTarget = scorched.EntityId,
						FallbackCoords = scorched.Position.ToVector2(), QuestItem = false, Flags = 16 });
				}
				// Keyed by objective so RemoveWaveTarget can later find this wave's target.
				addedTargets.Add(new()
				{
					TargetInstanceID = (ushort)instanceid,
					cFlags = 128,
					_Radius = 0,
					TargetRefsSize = 1,
					TargetRefs = tr,
					_QuestKey = new() { QuestIndex = questIndex, QuestInstanceID = instanceid, ObjectiveIndex = objective }
				});
				// Players get the announcement and the full target list together.
				foreach (uint playerId in players)
				{
					Actor actor = worldState.ActorManager.GetPeerActor(playerId);
					if (actor != null)
					{
						worldState.ShowQPAnnounceOne(actor.Session, MessagesForms.QPAnnounceWastelandWarfareStart, SoundDescriptors.DefaultUI);
						UpdateQuestTargetList(addedTargets, removedTargets, actor.Session);
					}
				}
				Logging.Write(LogLevel.Normal, "FF11_Raid wave {0}: spawned {1} scorched for objective {2} ({3} alive total)",
					currentWave, spawnedCount, objective, livingscorched.Count);
			}

			// Runs on every path, including when nothing spawned.
			currentWave++;
			waitingBetweenWaves = false;
		}
		#endregion
		#region Vertibot Spawn
		/// <summary>
		/// Faction added to every wave actor in SpawnScorched.
		/// </summary>
		private const uint PlayerEnemyFaction = 0x106C2F;
		private const float VertibotArrivalRadius = 900f;   // hover point counts as reached inside this radius
		private const int VertibotMaxFlightSeconds = 240;   // drop anyway after this, so the quest can never stall
		private const int VertibotHoldSeconds = 6;          // settle over the crate before the claw opens

		// The marker the vertibot hovers over; falls back to the event center if it cannot be made
		private uint hoverMarkerId = 0;

		private const uint AirDropContainer = 0x05429B;   // the crate
		private const string VertibotRootGraph = @"actors\vertibot\behaviors\vertibotrootbehavior.hkx";

		private const float ContainerFallSeconds = 5f;    // release → "Event Complete"
		private const float CrateLandSeconds = 0.6f;      // claw open → crate hits the ground
		private const float CrateClawDrop = 160f;         // units below the hovering cargobot
		private const float DepartureCleanupSeconds = 45f;  // exit marker lives this long after the drop
		private const float AirDropContainerLifetime = 900f; // 15 min

		private const int VertibotDropSeconds = 90;
		/// <summary>
		/// Spawns the cargo robot at the landing-zone reference, makes it the objective-70 target
		/// and sends it to hover above the event centre. Its death fails the raid; otherwise
		/// WatchVertibotArrival handles the drop.
		/// </summary>
		private void SpawnVertibot()
		{
			// The dialog list is replaced, not extended, for the final phase.
			dialogToPlay.Clear();
			dialogToPlay.Add(0x54267);

			// Players present at this moment are copied; later joiners are not added here.
			foreach (var p in players)
				ebsPlayers.Add(p);

			REFR lz_ref = worldState.DataService.Get<REFR>(0x55CCEF);

			uint CargoBotBaseID = 0x00004049;
			string baseID = "NPC_" + CargoBotBaseID.ToHex();

			NPC_ cargoBotBase = worldState.DataService.Get<NPC_>(CargoBotBaseID);
			// Same TryParse behaviour as the wave actors: a missing member leaves the default
			// value unchecked.
			Enum.TryParse<RaceList>("RACE_" + cargoBotBase.Race.ToHex(), out RaceList cargoBotRace);
			Enum.TryParse<NPCs>(baseID, out NPCs cargoBotNPC);
			var def = new NPCDefinition()
			{
				achrID = 0,
				position = lz_ref.Position.ToVector3(),
				Name = "",
				npc = cargoBotNPC,
				templateNPC = 0,
				spawnlocationCell = WorldStateService.Appalachia,
				realCellID = WorldStateService.Appalachia,
				race = cargoBotRace,
				npcID = CargoBotBaseID,
				oMods = null,
				rotation = Vector3.Zero,
				dialog = new(),
				health = 500,
				resourceId = CargoBotBaseID
			};
			// On failure the method returns before any target, death handler or arrival watch is
			// set up.
			Actor vertibot = worldState.NPCDataHelper.BuildNPC(def, true, false);
			if (vertibot == null)
			{
				Logging.Write(LogLevel.Error, "FF11_Raid: cargo vertibot 0x00004049 failed to spawn");
				return;
			}
			// Flying, hovering and no roaming are set before the move order so the robot flies
			// straight to its hover point.
			vertibot.AI.SetCanFly(true);
			vertibot.AI.SetIsFlying(true);
			vertibot.AI.SetFlyState(FlyState.Hovering);
			vertibot.AI.SetCanRoam(false);
			// Once it arrives over the crate it must hold still rather than settling to the floor.
			vertibot.AI.SetHoverOnArrival(true);
			vertibot.UpdateComponent<RemoteServerActorBehaviorComponent>((item) => { item.BehaviorComponent.FlyState = FlyState.Hovering; });

			// WatchVertibotArrival releases the container once it is over the drop site, and flies it away.
			Vector3 hoverPos = (worldState.ObjectManager.TryGet(EventCenter)?.Position
				?? lz_ref.Position.ToVector3()) + new Vector3(0f, 0f, 512f);

			// The marker it holds over, with the event center as fallback if that failed.
			TesObject hoverMarker = worldState.ObjectManager.CreateAndSpawnObject(worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
				0x3B, 0x3B, 1.0f, default, hoverPos, WorldStateService.Appalachia, 1);
			// Falls back to the event centre id when the hover marker could not be spawned.
			hoverMarkerId = hoverMarker?.EntityId ?? EventCenter;
			// The only move order given here; WatchVertibotArrival repeats it periodically.
			vertibot.AI.SetMoveToTarget(hoverMarkerId);

			// The vertibot is now the live quest target.
			List<TargetRef> tr = [];
			// Single reference tracking the robot, with its spawn position as the fallback map
			// point.
			tr.Add(new() { Target = vertibot.EntityId, LocalTrackingTarget = vertibot.EntityId, WorldTrackingTarget = vertibot.EntityId,
				FallbackCoords = new Vector2(vertibot.Position.X, vertibot.Position.Y), QuestItem = false, Flags = 16 });
			addedTargets.Add(new()
			{
				TargetInstanceID = (ushort)instanceid,
				cFlags = 128,
				_Radius = 0,
				TargetRefsSize = 1,
				TargetRefs = tr,
				_QuestKey = new() { QuestIndex = questIndex, QuestInstanceID = instanceid, ObjectiveIndex = 70 }
			});
			foreach (uint playerId in players)
			{
				Actor actor = worldState.ActorManager.GetPeerActor(playerId);
				if (actor != null)
				{
					UpdateQuestTargetList(addedTargets, removedTargets, actor.Session);
				}
			}

			// Failure path; ConcludeRaid ignores this if the raid already ended.
			vertibot.OnDeath += (_) => { ConcludeRaid(false); };

			// The robot leaves toward the same landing-zone point it spawned from.
			Vector3 departurePos = lz_ref.Position.ToVector3();
			Logging.Write(LogLevel.Warning, "FF11_Raid: cargobot spawned at {0} ({1:0}u from the drop site) and is flying to {2}.",
				vertibot.Position, Vector3.Distance(vertibot.Position, hoverPos), hoverPos);
			// Polling starts at zero seconds waited.
			WatchVertibotArrival(vertibot, hoverPos, departurePos, 0);
		}

		/// <summary>
		/// Holds until the vertibot is over its crate, then opens the claw. Polled rather than event-driven
		/// because arrival is a steering result the server has no position callback for; an upper bound on the
		/// wait means a stuck navigation cannot leave the raid half-finished.
		/// </summary>
		private void WatchVertibotArrival(Actor vertibot, Vector3 hoverPos, Vector3 departurePos, int waitedSeconds)
		{
			// Each check schedules the next one a second later, so waitedSeconds counts completed
			// checks.
			worldState.TimerService.CreateTimer(1.0, (_) =>
			{
				// Polling stops for good once the raid has ended or the robot is gone; no drop
				// follows.
				if (raidEnded || vertibot.IsDead || vertibot.Deleted)
					return;

				bool arrived = Vector3.Distance(vertibot.Position, hoverPos) <= VertibotArrivalRadius;
				// The timeout drops at the check where waitedSeconds reaches 240, about 241 s
				// after the first check.
				if (arrived || waitedSeconds >= VertibotMaxFlightSeconds)
				{
					if (!arrived)
					{
						Logging.Write(LogLevel.Normal, "FF11_Raid: cargobot still {0:0}u from the drop site after {1}s; dropping anyway.",
							Vector3.Distance(vertibot.Position, hoverPos), waitedSeconds);
					}
					// Let it settle over the crate, then play the drop.
					worldState.TimerService.CreateTimer(VertibotHoldSeconds, (__) =>
					{
						// The robot is checked again after the hold, since it can die or be
						// removed during those seconds.
						if (!vertibot.IsDead && !vertibot.Deleted)
							ReleaseContainer(vertibot, departurePos);
					}, false, true);
				}
				else
				{
					// The steering call is only made once, so a lost navigation target would otherwise be final.
					if (waitedSeconds % 10 == 9)
						vertibot.AI.SetMoveToTarget(hoverMarkerId);
					// Re-steers when waitedSeconds is 9, 19, 29 and so on, once every ten checks.
					WatchVertibotArrival(vertibot, hoverPos, departurePos, waitedSeconds + 1);
				}
			}, false, true);
		}

		/// <summary>
		/// Opens the claw, spawns the crate below the hovering vertibot, completes the event and flies the
		/// vertibot away.
		/// </summary>
		private void ReleaseContainer(Actor vertibot, Vector3 departurePos)
		{
			// Guards against a drop after the robot's death has already failed the raid.
			if (raidEnded)
				return;

			// Only sets a behavior graph when none is present, so an existing one is kept.
			if (string.IsNullOrEmpty(vertibot.AI.BehaviorGraph))
				vertibot.AI.SetBehaviorGraph(VertibotRootGraph);

			vertibot.PlayAnimEvent("ClawOpen");
			// Only the release event's result is checked; the other two events are played
			// regardless.
			bool releaseDispatched = vertibot.PlayAnimEvent("ClawRelease");
			vertibot.PlayAnimEvent("DropLinkedRefr");
			if (!releaseDispatched)
				Logging.Write(LogLevel.Normal, "FF11_Raid: cargobot graph '{0}' has no ClawRelease event; dropping without the animation.", vertibot.AI.BehaviorGraph);

			var lzMarker = worldState.ObjectManager.TryGet(EventCenter);
			// Ground point used only for logging: the event centre if it exists, else 512 below
			// the robot.
			Vector3 groundPos = lzMarker?.Position ?? vertibot.Position + new Vector3(0, 0, -512f);

			// The container hands off below the hovering cargobot rather than at ground level.
			Vector3 clawPos = vertibot.Position + new Vector3(0, 0, -CrateClawDrop);

			// The crate appears after a short pause once the claw opens.
			worldState.TimerService.CreateTimer(CrateLandSeconds, (_) =>
			{
				// clawPos is taken at release time, so the crate appears there even if the robot
				// drifts during the 0.6 s delay.
				var crate = worldState.ObjectManager.CreateAndSpawnObject(worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
					AirDropContainer, AirDropContainer, 1.0f, default, clawPos, WorldStateService.Appalachia, 1, formType: WorldSpaceSignature.CONT);
				// A failed crate spawn is only logged; the success timer below still concludes the
				// raid.
				if (crate == null)
				{
					Logging.Write(LogLevel.Error, "FF11_Raid: could not spawn the air-drop container 0x{0:X8}.", AirDropContainer);
					return;
				}
				crate.IsQuestItem = true;
				Logging.Write(LogLevel.Warning, "FF11_Raid: air-drop container 0x{0:X8} released from the claw at {1} (landing zone {2}).",
					crate.EntityId, clawPos, groundPos);

				// Stores the crate's entity id as a reference variable on the robot's script
				// component.
				vertibot.EnableComponent<ScriptObjectSnapshotComponent>();
				vertibot.UpdateComponent<ScriptObjectSnapshotComponent>((item) =>
				{
					item.Variables = new() { new ScriptObjectSnapshotComponent.Variable() { VariableType = ScriptVarTypes.Ref, VariableValue =
						new ScriptObjectSnapshotComponent.Variable.VarTypeObject() { EntityId = crate.EntityId, IsObjectREFR = true } } };
				});

				// Clear the container out once it has had time to be opened.
				worldState.TimerService.CreateTimer(AirDropContainerLifetime, (__) =>
				{
					// The crate is removed after 900 s whether or not it was opened.
					worldState.ObjectManager.RemoveObject(crate.EntityId, crate.ResourceId, crate.ReferenceFormID, false);
				}, false, true);
			}, false, true);

			// Objective 70 completes once the drop is down.
			worldState.TimerService.CreateTimer(ContainerFallSeconds, (_) =>
			{
				// Success is concluded before the death check. If the robot died during these 5 s,
				// its death already failed the raid and this call does nothing.
				ConcludeRaid(true);

				// Then the cargobot itself flies off toward the departure marker and is despawned.
				if (vertibot.IsDead || vertibot.Deleted)
					return;

				// Exit marker at the departure point; the robot targets the event centre if it
				// cannot be spawned.
				var exit = worldState.ObjectManager.CreateAndSpawnObject(worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
					0x3B, 0x3B, 1.0f, default, departurePos, WorldStateService.Appalachia, 1);
				// Hover-on-arrival is turned off so the robot does not hold at the exit point.
				vertibot.AI.SetHoverOnArrival(false);
				vertibot.AI.SetFlyState(FlyState.Hovering);
				vertibot.UpdateComponent<RemoteServerActorBehaviorComponent>((item) => { item.BehaviorComponent.FlyState = FlyState.Hovering; });
				vertibot.AI.SetMoveToTarget(exit?.EntityId ?? EventCenter);

				// Remove the bot and the exit marker once it has had time to be seen off.
				worldState.TimerService.CreateTimer(DepartureCleanupSeconds, (__) =>
				{
					// After 45 s the robot is despawned unless already deleted, and the exit
					// marker is removed if it exists.
					if (!vertibot.Deleted)
						worldState.DespawnActor(vertibot);
					if (exit != null)
						worldState.ObjectManager.RemoveObject(exit.EntityId, exit.ResourceId, exit.ReferenceFormID, false);
				}, false, true);
			}, false, true);
		}
		#endregion

		#region Completion
		private bool raidEnded = false;

		/// <summary>
		/// Ends the event once. Idempotent: the event must never end twice.
		/// </summary>
		private void ConcludeRaid(bool success)
		{
			// First call wins: success from the drop timer or failure from the robot's death,
			// whichever comes first.
			if (raidEnded)
				return;
			raidEnded = true;

			// Stage 9000 is success, 9993 is failure.
			ushort finalStage = success ? (ushort)9000 : (ushort)9993;
			// Both flags are added to the existing flags, keeping any other bits already set.
			getFlags |= QuestFlags.FORM | QuestFlags.STARTED; // 0x820

			// Iterates a copy, so changes to players during the calls cannot disturb the loop.
			foreach (uint playerId in players.ToArray())
			{
				Actor actor = worldState.ActorManager.GetPeerActor(playerId);
				if (actor != null)
				{
					// Offline players are skipped and get no final stage from this call.
					worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, finalStage, getFlags, 0, 7, 1);
				}
			}

			// The final stage is recorded once even if it was already listed.
			if (!completedStage.Contains(finalStage))
				completedStage.Add(finalStage);

			Logging.Write(LogLevel.Warning, "FF11_Raid: the cargobot {0} - event {1}.",
				success ? "made its drop" : "was destroyed", success ? "complete" : "failed");

			// Ends the base event with the same outcome once per raid, after the stage updates and
			// log.
			FinishEvent(success);
		}
		#endregion
	}
}
