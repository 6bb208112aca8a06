/*
 * Handles wind chimes that can be collected once. Each of the three Run overloads passes its actor
 * to one Collect routine. Collect gives the ResourceToGive reward: either a levelled list rolled
 * for the collector's normalised level, or one plain item. It then plays the ChimePickupSound to
 * players in range and turns the object off for further activation.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Wind-chime pickup: the first activation of each object grants its
/// ResourceToGive reward (a levelled list rolled for the collector's level, or a
/// single item), plays the ChimePickupSound to nearby players and disables
/// further activation. Every activation path feeds the same collect routine.
/// </summary>
public class WindChimesActivatorScript(Server76.Logic.ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
	/// <summary>
	/// This dictionary is static, so it is shared by all instances and keyed by entity id; the byte
	/// value is unused. Once an id is added it is never removed, so each object pays out at most
	/// once per process.
	/// </summary>
	private static readonly ConcurrentDictionary<uint, byte> collected = new();

	public override void Run(AccountSession session, TesObject tesObject)
	{
		Collect(session?.ActiveActor, tesObject);
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		Collect(actor, tesObject);
	}

	public override void Run(TesObject tesObject)
	{
		Collect(tesObject?.InteractingActor, tesObject);
	}

	private void Collect(Actor actor, TesObject chimes)
	{
		// Only a collector with a session can collect, and only from an object that is currently
		// activated. TryAdd comes last so that an id is recorded only when every other check
		// passes.
		if (actor?.Session == null || chimes == null || !chimes.IsActivated || !collected.TryAdd(chimes.EntityId, 0)) return;
		chimes.IsActivated = false;

		uint reward = GetObjectProperty("ResourceToGive");
		// If the reward FormID resolves to a levelled list, that list is rolled. Otherwise a
		// nonzero FormID is given as one item, and a FormID of 0 gives nothing.
		LVLI? rewardList = worldStateService.DataService.Get<LVLI>(reward);
		if (rewardList != null)
			worldStateService.Inventories.ProcessLeveledItemList(rewardList, actor.EntityId,
				Actor.NormalizePlayerLevel(actor.Session.PlayerSession.Level), false);
		else if (reward != 0)
			worldStateService.Inventories.AddItem(actor.EntityId, reward, 1);

		uint sound = GetObjectProperty("ChimePickupSound");
		if (sound != 0)
			worldStateService.QueueAllInRange(chimes.Position, 64 * 64, MessageTransformer.New<PlaySoundMsg>(item =>
			{
				// The sound FormID is formatted as eight hex digits to build an enum name; for
				// example, 0x1A2B becomes SNDR_00001A2B. A name with no matching member yields the
				// default value.
				item.FormID = Enum.TryParse($"SNDR_{sound:X8}", out SoundDescriptors resolved) ? resolved : default;
				item.SourceEntityID = chimes.EntityId;
			}), null, chimes.EntityId);
		// Set whether or not a reward or sound was found, so the object cannot be activated again.
		chimes.CanActivate = false;

		Logging.Write(LogLevel.Trace, "Wind chimes {0} collected by {1}, reward list {2}", chimes.EntityId.ToHex(), actor.EntityId.ToHex(), reward.ToHex());
	}
}
