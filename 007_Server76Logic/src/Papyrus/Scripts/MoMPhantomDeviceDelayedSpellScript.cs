/*
 * Applies the DelayedSpell property to an actor TimeDelay seconds after the script runs. At most
 * one application is pending per actor and effect host pair. The static pending set is shared by
 * all instances and cleared in the timer callback, and an actor that has died by then receives
 * nothing.
 */
using System;
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Vmad = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts;

public class MoMPhantomDeviceDelayedSpellScript : ScriptBase
{
	/// <summary>
	/// Keys are (actor entity ID, host entity ID); the dictionary serves as a set, so the byte
	/// value is always 0.
	/// </summary>
	private static readonly ConcurrentDictionary<(uint Actor, uint Host), byte> pending = new();

	public override void Run(AccountSession session, TesObject tesObject)
	{
		QueueSpell(session?.ActiveActor, tesObject);
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		QueueSpell(actor, tesObject);
	}

	private void QueueSpell(Actor actor, TesObject effectHost)
	{
		var spell = GetObjectProperty("DelayedSpell");
		// A negative TimeDelay is clamped to 0, so the spell applies on the next timer tick.
		var delay = Math.Max(0f, GetFloatProperty("TimeDelay"));
		if (actor is null || spell is 0 || effectHost is null)
			return;

		var key = (actor.EntityId, effectHost.EntityId);
		// A repeat trigger for a pair that is already queued is dropped; the original timer is not
		// restarted.
		if (!pending.TryAdd(key, 0))
			return;

		worldStateService.TimerService.CreateTimer(delay, _ =>
		{
			// The key is removed before the death check, so the pair can queue again whether or
			// not this run applied the spell.
			pending.TryRemove(key, out byte _);
			if (!actor.IsDead)
			{
				worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(actor, spell);
				Logging.Write(LogLevel.Stub, "MoMPhantomDeviceDelayedSpellScript: applied {0} to {1} after {2:0.###}s.",
					TypeHelpers.ToHex(spell), TypeHelpers.ToHex(actor.EntityId), delay);
			}
		});
	}

	public override void Run(TesObject tesObject)
	{
	}

	public override void Dispose()
	{
	}

	public MoMPhantomDeviceDelayedSpellScript(Vmad esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
