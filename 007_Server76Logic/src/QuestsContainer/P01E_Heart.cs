/*
 * Starts two linked quests for a player's active actor. It first spawns fixed world objects and an
 * NPC, then registers one quest instance id. After a timer, it sends quest, HUD text, private
 * quest slot, objective and target messages for both quests. Both quests share that instance id
 * and one aliases list. Every message goes through the actor captured when RunQuest started.
 */
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using static Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class P01E_Heart : QuestBase
{
    /// <summary>
    /// These fields hold the two quest indexes used throughout; the flagged quest and the master
    /// quest get the same sequence of calls.
    /// </summary>
    private readonly FormIndexLists.Quests P01EHeartFlaggedQuestIndex	= FormIndexLists.Quests.P01EHeartFlaggedQuestIndex;		// P01E_Heart_FlaggedInLab [QUST:00000374(CK)|001D2531(FO4)]
    private readonly FormIndexLists.Quests P01EHeartMasterQuestIndex	= FormIndexLists.Quests.P01EHeartMasterQuestIndex;      // P01E_Heart (P01E_Heart.esp)  [QUST:00000375(CK)|001D2532(FO4)]


    public P01E_Heart()
    {
        // The base QuestIndex is the flagged quest, while RunQuest records the master quest index
        // in questInstances; both run under one instance id.
        QuestIndex = FormIndexLists.Quests.P01EHeartFlaggedQuestIndex;

        Init(new StoryManagerEventData());
    }

    public void RunQuest(AccountSession session)
    {
        // The null-forgiving operator only silences the compiler: if the session has no active
        // actor, reading actor.EntityId below throws.
        Actor actor = session.ActiveActor!;
        List<Alias> aliases = new();
        List<TextVarVal> variables = new();
		// Spawning happens right away, before the timer fires, so world object 4572284 already
		// exists when the quest target that names it is sent.
		MoveQuestObjects(session);

		// This single instance id is reused for the master quest, the flagged quest, their HUD
		// text, slots, objectives and the target key.
		uint instanceid = QuestService.GetQuestInstanceId();
        byte stageid = (byte)PoolService.GetFreeID(PoolTypes.EVENT);

		// Only the master quest is added to questInstances, tied to the actor's entity id.
		QuestService.questInstances.Add(new()
        {
            QuestIndex			= P01EHeartMasterQuestIndex,
            QuestSequence		= instanceid,
            Player				= actor.EntityId
        });


		// Everything in this callback runs after the timer delay, using the actor, session,
		// instance id and aliases captured here.
		TimerService.CreateTimer(5, (id) => 
		{
            // --------------------------------------------------------------- //
            // QUEST: P01E_Heart
            // --------------------------------------------------------------- //

			QuestService.InvokeQuest(
				actor: actor,
				instanceid,
				P01EHeartMasterQuestIndex,
				100,
				(QuestFlags)0x200ACA1,
				0,
				8,
				1,
				0,
				false,
				true,
				0,
                0,
				65535,
				aliases: aliases,
				true,
				640000,
				false,
				new(),
				null,
				null,
				null,
				() =>
				{
					// The delegate repeats the outer call with 4 where the outer call passes 8,
					// and ends with null instead of an empty collection.
					QuestService.InvokeQuest(
						actor: actor,
						instanceid,
						P01EHeartMasterQuestIndex,
						100,
						(QuestFlags)0x200ACA1,
						0,
						4,
						1,
						0,
						false,
						true,
						0,
						0,
						65535,
						aliases: aliases,
						true,
						640000,
						false,
						null
					);
				},
				0
			);

			// HUD text is set once per quest, each time with the same arguments apart from the
			// quest index.
			QuestService.SetHUDQuestText(
				instanceid,
				questIndex: P01EHeartMasterQuestIndex,
				session: session,
				0xFFFF,
				32626,
				0,
				0,
				null,
				null,
				null,
				10,
				null
			);

			actor.UpdateComponent<PlayerPrivateQuestComponent>(item =>
			{
				// The master quest goes into private quest slot 15 and the flagged quest into slot
				// 17, both under the same instance id.
				item.SetQuest(15, P01EHeartMasterQuestIndex, instanceid, true, true);
			});

			// --------------------------------------------------------------- //
			// QUEST: P01E_Heart_FlaggedInLab
			// --------------------------------------------------------------- //
			QuestService.InvokeQuest(
				actor: actor,
				instanceid,
				P01EHeartFlaggedQuestIndex,
				100,
				(QuestFlags)0x200ACA1,
				0,
				8,
				1,
				0,
				false,
				true,
				0,
                0,
				65535,
				aliases: aliases,
				true,
				640000,
				false,
				new(),
				null,
				null,
				null,
				() =>
				{
					QuestService.InvokeQuest(
						actor: actor,
						instanceid,
						P01EHeartFlaggedQuestIndex,
						100,
						(QuestFlags)0x200ACA1,
						0,
						4,
						1,
						0,
						false,
						true,
						0,
						0,
						65535,
						aliases: aliases,
						true,
						640000,
						false,
						null
					);
				},
				0
			);

            

			QuestService.SetHUDQuestText(
				instanceid,
				questIndex: P01EHeartFlaggedQuestIndex,
				session: session,
				0xFFFF,
				32626,
				0,
				0,
				null,
				null,
				null,
				10,
				null
			);

			actor.UpdateComponent<PlayerPrivateQuestComponent>(item =>
			{
				item.SetQuest(17, P01EHeartFlaggedQuestIndex, instanceid, true, true);
			});

			// The three lists are parallel and must stay the same length. This message carries
			// objective 4 alone.
			QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
				actor, 
				instanceid, 
				P01EHeartFlaggedQuestIndex, 
				new() { 4 }, 
				new() { 1 },
				new() { 1 }, 
				0, 
				false, 
				640000, 
				null, 
				255,
				false,
				true
				);

			// This second message carries objectives 4 and 1 together; objective 1 is the one the
			// quest target below is keyed to.
			QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
				actor,
				instanceid,
				P01EHeartFlaggedQuestIndex,
				new() { 4, 1 },
				new() { 1, 1 },
				new() { 1, 1 },
				0,
				false,
				640000,
				null,
				255,
				false,
				true
				);


			// One target list holding one target, whose key matches the flagged quest, this
			// instance id and objective 1.
			List<TargetList> _targetlist = new();
			_targetlist.Add(new TargetList(){
				Targets = new(){
					new Target(){
						TargetInstanceID = 38849, // World Stream ID
						cFlags = 128,
						_Radius = 0,
						TargetRefs = new(){
							new TargetRef(){
								// 4572284 is the third object spawned in MoveQuestObjects, and the
								// fallback X and Y below equal that object's spawn position.
								Target = 4572284, // World Pointer ID
								LocalTrackingTarget = 4572284, // World Pointer ID
								WorldTrackingTarget = 1,
								FallbackCoords = new Vector2(143797.58f, 200455.7f),
								QuestItem = false,
								Flags = 15,
							}
						},
						_QuestKey = new QuestKey(){
							QuestIndex = P01EHeartFlaggedQuestIndex,
							QuestInstanceID = instanceid,
							ObjectiveIndex = 1,
						},
					},
				},
			});

			StartLargeDataTransferMsg pkt = MessageTransformer.New<StartLargeDataTransferMsg>(item =>
			{
				// BatchCount is 1 because the whole target update fits in the single DataStream
				// set below; RemovedTargets is left empty.
				item.BatchCount = 1;
				item.TransferType = LargeDataTransferTypes.LargeDataQuestTargetUpdate;
				item.DataStream = new LargeDataQuestTargetUpdate()
				{
					TargetLists = _targetlist,
					RemovedTargets = new(),
				};
			});

			QueueService.Queue(actor.Session, pkt);


		}, false, false, false, 0);




	}

	public void MoveQuestObjects(AccountSession session)
	{
		// Three objects are spawned at fixed coordinates; only the third is referenced again, as
		// the quest target.
		WorldState.ObjectManager.CreateAndSpawnObject(4572330, 390964899, 4572309, scale: 1f, default, new Vector3(143647.34f, 200420.0f, 20580.553f));
		WorldState.ObjectManager.CreateAndSpawnObject(4572326, 390964525, 151318, scale: 1f, default, new Vector3(143625.83f, 200379.88f, 20524.865f));
		WorldState.ObjectManager.CreateAndSpawnObject(4572284, 195471088, 52, scale: 1f, default, new Vector3(143797.58f, 200455.7f, 20528.346f));

		// The NPC gets a fresh id from the NPC pool, so each run spawns a new one at the same
		// position.
		WorldState.CreateSpawn(PoolService.GetFreeID(PoolTypes.NPC), 1923035, false, new(143924.95f, 200459.8f, 20528), "Valentine", (NPCs)(2100), null, RaceList.Protectron, false, (NPCs)3, WorldStateService.Appalachia, new())
			.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
			{
				// ModCount below is written as 16 to match these sixteen indices; changing the
				// array means changing that count too.
				ushort[] modIndices = { 7728, 7743, 7727, 7726, 7725, 7716, 7732, 7731, 7715, 7714, 7709, 6562, 7742, 7583, 7708, 7707 };

				item.AddExtraDatas(new List<ExtraDataBase>()
				{
					new ExtraDataObjectInstance()
					{
						ExtraDataType = ExtraData.ObjectInstance,
						ItemIndex = 0,
						ItemInstanceLevel = 0,
						DurabilityRoll = 1f,
						ModCount = 16,
						ModList = modIndices.Select(index => new ExtraDataObjectInstance.ItemMods()
						{
							index = index,
							ModData_Index = 0,
							ModData_Disabled = false,
						}).ToList(),
					},
				});
			});
	}
}
