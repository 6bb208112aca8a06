/*
 * All three Run overloads resolve an actor and pass it to Take: from the session, directly, or
 * from the object's InteractingActor. Take consumes the activation, credits a random amount of
 * caps, plays the configured sound to clients in range and deletes the stash.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Activator stash that awards a random quantity of caps when an actor opens it.
/// The caps form and the collection sound come from VMAD properties.
/// </summary>
public class capsStashScript : ScriptBase
{
	private const float SoundRange = 4096f;

	public override void Run(AccountSession session, TesObject tesObject)
	{
		Take(session?.ActiveActor, tesObject);
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		Take(actor, tesObject);
	}

	public override void Run(TesObject tesObject)
	{
		Take(tesObject?.InteractingActor, tesObject);
	}

	private void Take(Actor actor, TesObject tesObject)
	{
		if (tesObject == null || !tesObject.IsActivated || ESMData == null || actor == null)
		{
			return;
		}
		// IsActivated is cleared before any payout, so a repeat call for the same activation fails
		// the guard above and cannot pay twice.
		tesObject.IsActivated = false;

		uint capsFormId = GetObjectProperty("Caps001");
		if (capsFormId == 0)
		{
			capsFormId = 0xF; // default caps form
		}
		// The quantity is drawn from MersenneRandom with bounds 8 and 40, then cast to uint for
		// the currency call.
		uint amount = (uint)MersenneRandom.Random(8, 40);
		worldStateService.Inventories.AddCurrency(actor.EntityId, capsFormId, amount);

		uint capsSound = GetObjectProperty("CapCollectorSuccessSound");
		// The sound form ID is formatted as eight uppercase hex digits, so 0x1A2B becomes
		// SNDR_00001A2B. If no SoundDescriptors member has that name, no sound is queued.
		if (capsSound != 0 && Enum.TryParse($"SNDR_{capsSound:X8}", out FormIndexLists.SoundDescriptors snd))
		{
			worldStateService.QueueAllInRange(tesObject.Position, SoundRange,
				MessageTransformer.New<PlaySoundMsg>(item =>
				{
					item.FormID = snd;
					item.SourceEntityID = tesObject.EntityId;
				}), requireEntityBase: tesObject.EntityId);
		}

		// The activator is consumed by the collection event.
		tesObject.Delete();

		// The log line reads EntityId after Delete, using the same object reference.
		Logging.Write(LogLevel.Trace, "capsStashScript: {0} gave {1} caps to {2}",
			tesObject.EntityId.ToHex(), amount, actor.EntityId.ToHex());
	}

	/// <inheritdoc/>
	public override void Dispose()
	{
	}

	public capsStashScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
