/*
 * Stages drive the encounter. Greet leads to stage 150, which plays Loop and arms the timer. An
 * activation of the Handy alias at a stage from 150 up to 300, or the timer's expiry, sets stage
 * 200 and queues Success or Death, which lead to 300 or 400. Stage 300 delivers two leveled-list
 * rewards and stage 400 kills the actor; both then move to the stop stage or complete the quest.
 * Whenever a scene can't be queued, its stage is set directly. The resolved flag keeps the two
 * outcomes exclusive.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

// On activation Handy is repaired; otherwise it self-destructs after 120
// seconds. Only repair yields the rewards.
public sealed class RE_ScenePS01 : StoryTellerQuestBase
{
	private const ushort LoopStage = 150;
	private const ushort ResolveStage = 200;
	private const ushort SuccessStage = 300;
	private const ushort DeathStage = 400;
	/// <summary>
	/// OnStoryStage completes the quest on this stage, while Finish looks up the flagged stop stage
	/// in the definition instead.
	/// </summary>
	private const ushort StopStage = 1000;
	private const double SelfDestructSeconds = 120.0;

	private uint selfDestructTimerId;
	/// <summary>
	/// Set by whichever outcome comes first; once set, both the timer callback and later
	/// activations back off.
	/// </summary>
	private bool resolved;

	internal override bool GrantsOwnRewards => true;

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIndexLists.Quests.RESceneNode1093;
		base.Init(eventData);
	}

	internal override void OnStoryStarted()
	{
		uint handy = Story.AliasNamed("Handy");
		// If Greet can't be queued, stage 150 is set directly so the loop still starts.
		if (!Story.TryQueueSimpleScene("Greet", handy, LoopStage, null, false))
		{
			Story.SetStage(LoopStage, true);
		}
	}

	internal override void OnStoryStage(ushort stage)
	{
		if (stage == LoopStage)
		{
			uint handy = Story.AliasNamed("Handy");
			Story.TryQueueSimpleScene("Loop", handy);
			ArmSelfDestruct();
		}
		else if (stage == SuccessStage)
		{
			DeliverReward("LL_Mods_Armor_AllRegions");
			DeliverReward("LL_Mods_Weapons_Any_AllRegions");
			Finish();
		}
		else if (stage == DeathStage)
		{
			KillHandy();
			Finish();
		}
		else if (stage == StopStage && Story.Active)
		{
			Story.CompleteQuest();
		}
	}

	internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
	{
		return kind == "activated" && aliasId == Story.AliasNamed("Handy");
	}

	internal override bool HandleStoryAliasEvent(
		uint aliasId,
		string kind,
		uint actorEntityId,
		uint targetEntityId)
	{
		// Accepts the activation only while the quest is active, unresolved and at a stage from
		// 150 up to but not including 300; once the timer has fired, resolved is already true.
		if (kind != "activated" || aliasId != Story.AliasNamed("Handy") ||
			resolved || !Story.Active || Story.CurrentStage < LoopStage ||
			Story.CurrentStage >= SuccessStage)
		{
			return false;
		}
		Repair();
		return true;
	}

	internal override void OnStoryFinishing(bool failed)
	{
		DeleteTimer();
	}

	public override void Dispose()
	{
		DeleteTimer();
		base.Dispose();
	}

	private void ArmSelfDestruct()
	{
		if (selfDestructTimerId != 0 || resolved)
		{
			return;
		}
		selfDestructTimerId = Story.World.TimerService.CreateTimer(
			SelfDestructSeconds,
			_ =>
			{
				selfDestructTimerId = 0;
				if (resolved || !Story.Active || Story.CurrentStage >= SuccessStage)
				{
					return;
				}
				// Marked before stage 200 is set, so a repair activation from this point on is
				// rejected.
				resolved = true;
				Story.SetStage(ResolveStage, true);
				uint handy = Story.AliasNamed("Handy");
				if (!Story.TryQueueSimpleScene("Death", handy, DeathStage))
				{
					Story.SetStage(DeathStage, true);
				}
			},
			false,
			true,
			false);
	}

	private void Repair()
	{
		// The flag is set and the timer deleted before any stage change, so the self-destruct
		// callback can't run afterwards.
		resolved = true;
		DeleteTimer();
		Story.SetStage(ResolveStage, true);
		uint handy = Story.AliasNamed("Handy");
		if (!Story.TryQueueSimpleScene("Success", handy, SuccessStage))
		{
			Story.SetStage(SuccessStage, true);
		}
	}

	private void KillHandy()
	{
		uint handy = Story.AliasNamed("Handy");
		uint handyEntity = handy == uint.MaxValue ? 0 : Story.GetAliasEntityId(handy);
		Actor handyActor = handyEntity == 0 ? null : Story.World.ActorManager.GetActor(handyEntity);
		if (handyActor is { IsDead: false })
		{
			// Damage is current HP plus 1000; for example, 250 HP takes 1250 damage.
			handyActor.ApplyDamage(
				handyActor.GetCurrentHP() + 1000.0f,
				null,
				0);
		}
	}

	private void Finish()
	{
		if (!Story.Active)
		{
			return;
		}
		ushort stopStage = Story.Definition.Stages
			.Where(value => value.Flags.HasFlag(StageIndexFlags.StopQuestStage))
			.Select(value => value.StageIndex)
			.FirstOrDefault();
		// The stop stage is the first stage flagged StopQuestStage, or 0 if none is flagged. Below
		// it the quest moves there; otherwise the quest completes directly.
		if (stopStage != 0 && Story.CurrentStage < stopStage)
		{
			Story.SetStage(stopStage, true);
		}
		else if (Story.Active)
		{
			Story.CompleteQuest();
		}
	}

	private void DeliverReward(string boundName)
	{
		Actor owner = Story.OwnerActor;
		if (owner == null)
		{
			return;
		}
		uint leveledListFormId = Story.BoundForm(boundName);
		LVLI leveledList = leveledListFormId == 0
			? null
			: Story.World.DataService.Get<LVLI>(leveledListFormId);
		if (leveledList == null)
		{
			return;
		}
		// Item counts by SerializeID before the roll, used to find what the roll added.
		Dictionary<uint, uint> before = owner.Inventory.GetAllItems()
			.ToDictionary(item => item.SerializeID, item => item.Count);
		Story.World.Inventories.ProcessLeveledItemList(
			leveledList,
			owner.EntityId,
			Actor.NormalizePlayerLevel(owner.Session?.PlayerSession?.Level ?? 1));
		List<RewardItem> rewards = new();
		foreach (InventoryItemNetworkData item in owner.Inventory.GetAllItems())
		{
			uint previousCount = before.TryGetValue(item.SerializeID, out uint count)
				? count
				: 0;
			// Only stacks that grew count as rewards: 3 before and 5 after gives 2, and a stack
			// missing from the snapshot counts from 0.
			if (item.Count <= previousCount)
			{
				continue;
			}
			rewards.Add(new RewardItem
			{
				itemHandle = item.SerializeID,
				LeveledListFormID = leveledListFormId,
				itemID = item.ItemFormID,
				numOfRewardedItems = item.Count - previousCount
			});
		}
		Story.SendRewardItems(rewards);
		Logging.Write(
			LogLevel.Quests,
			"RE_ScenePS01: delivered {0} reward stack(s) from 0x{1:X8} to player 0x{2:X8}.",
			rewards.Count,
			leveledListFormId,
			owner.EntityId);
	}

	private void DeleteTimer()
	{
		if (selfDestructTimerId == 0)
		{
			return;
		}
		Story.World.TimerService.Delete(selfDestructTimerId);
		selfDestructTimerId = 0;
	}
}
