using System.Collections.Concurrent;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Silo map light — mirrors its silo's status as synced state: 0 in cooldown,
/// 1 armed, 2 launching. Which silo this instance is comes from the
/// property "SiloStateGlobal". RefreshAll re-applies every placed map light.
/// </summary>
public class LC080_MSiloMapLightScript : AuthoredTriggerScriptBase
{
	// light FormID → (script, TesObject, silo index), for the refresh sweep.
	private static readonly ConcurrentDictionary<uint, (LC080_MSiloMapLightScript light, TesObject obj, int silo)> Lights = new();

	// Last state pushed: 0 cooldown · 1 armed · 2 launching.
	private uint applied = uint.MaxValue;

	/// <summary>
	/// A negative silo index means the SiloStateGlobal property did not match a silo, and then the
	/// light is neither registered nor set.
	/// </summary>
	public override void OnObjectSpawn(TesObject tesObject)
	{
		int silo = QuestsContainer.EN07_MQ_Nuke_Master.SiloIndexForStateGlobal(worldStateService, GetObjectProperty("SiloStateGlobal"));
		if (silo < 0 || tesObject == null) return;
		// Reset so the spawn always pushes a state, even when it equals the value sent before a
		// respawn.
		applied = uint.MaxValue;
		// This is keyed by EntityId, so a respawn under the same id replaces the older entry.
		Lights[tesObject.EntityId] = (this, tesObject, silo);
		Apply(tesObject, silo);
	}

	private void Apply(TesObject light, int silo)
	{
		// Any status other than Launching or Cooldown shows as armed (1).
		uint state = QuestsContainer.EN07_MQ_Nuke_Master.GetSiloStatus(worldStateService, silo) switch
		{
			QuestsContainer.EN07_MQ_Nuke_Master.SiloStatus.Launching => 2u,
			QuestsContainer.EN07_MQ_Nuke_Master.SiloStatus.Cooldown => 0u,
			_ => 1u,
		};
		// An unchanged state sends nothing, so a refresh sweep syncs only real transitions.
		if (state == applied) return;
		applied = state;
		SetSyncedState(light, state);
	}

	/// <summary>Re-applies the silo state on every placed map light; drops lights no longer in the world.</summary>
	internal static void RefreshAll(Services.ServiceClasses.WorldStateService world)
	{
		foreach ((uint id, var l) in Lights)
		{
			// This is a reference comparison: an id that is now absent or held by another object
			// means this light is gone. ConcurrentDictionary allows removal during enumeration.
			if (world.ObjectManager[id] != l.obj)
				Lights.TryRemove(id, out _);
			else
				l.light.Apply(l.obj, l.silo);
		}
	}

	#region Stubbed ScriptBase methods
	public override void Run(Logic.NetworkHandling.AccountSession session, Logic.World.Classes.TesObject tesObject)
	{
	}

	public override void Run(Logic.World.Classes.TesObject tesObject)
	{
	}

	public override void Run(Logic.World.Classes.Actor actor, Logic.World.Classes.TesObject tesObject)
	{
	}

	public override void Dispose()
	{
	}
	#endregion

	public LC080_MSiloMapLightScript(Logic.ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
