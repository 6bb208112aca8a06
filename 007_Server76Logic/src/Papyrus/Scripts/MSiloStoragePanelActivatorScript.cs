/*
 * Forwards storage panel activations to MSiloStartup.UseStoragePanel. When the panel's object
 * spawns, it asks MSiloStartup to restore operations object state on it.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.QuestsContainer;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class MSiloStoragePanelActivatorScript : ScriptBase
{
	public override void Init()
	{
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		// A null session passes a null actor on instead of throwing.
		MSiloStartup.For(worldStateService)?.UseStoragePanel(session?.ActiveActor, tesObject);
	}

	/// <summary>
	/// An activation with no actor or session has no effect.
	/// </summary>
	public override void Run(TesObject tesObject)
	{
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		MSiloStartup.For(worldStateService)?.UseStoragePanel(actor, tesObject);
	}

	public override void OnObjectSpawn(TesObject tesObject)
	{
		MSiloStartup.For(worldStateService)?.RestoreOperationsObjectState(tesObject);
	}

	public override void Dispose()
	{
	}

	public MSiloStoragePanelActivatorScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
