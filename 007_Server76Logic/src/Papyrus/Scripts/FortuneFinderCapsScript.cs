/*
 * When a watched effect finishes on an actor that is dead, spawns the explosion named by
 * PerkExplosionMoneyShotFortuneFinder where that actor is.
 */
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class FortuneFinderCapsScript : ScriptBase
{
	public override void OnEffectFinish(Actor? target, TesObject? effectHost)
	{
		// The IsDead != true test also covers a null target, so only a non-null dead actor goes
		// on.
		if (target?.IsDead != true)
		{
			return;
		}
		uint objectProperty = GetObjectProperty("PerkExplosionMoneyShotFortuneFinder");
		if (objectProperty != 0)
		{
			// The dead actor's id, location id and position are all passed to CreateExplosion. A
			// property value of 0 spawns nothing.
			worldStateService.CreateExplosion(target.EntityId, target.LocationId, objectProperty, target.Position);
		}
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
	}

	public override void Run(TesObject tesObject)
	{
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
	}

	public override void Dispose()
	{
	}

	public FortuneFinderCapsScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
