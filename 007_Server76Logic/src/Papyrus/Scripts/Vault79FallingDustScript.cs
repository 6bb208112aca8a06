/*
 * Responds to activation by sending a PlayDustEffects call for the source object; everything else
 * comes from VaultRaidScriptBase.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class Vault79FallingDustScript : VaultRaidScriptBase
{
	protected override string ScriptName => "Vault79FallingDustScript";

	/// <summary>
	/// Passes source, the call name and an empty argument array to the inherited CallClient; the
	/// actor is not read.
	/// </summary>
	protected override void OnActivated(Actor actor, TesObject source)
	{
		CallClient(source,
			"PlayDustEffects",
			Array.Empty<Tuple<byte, object>>());
	}

	public Vault79FallingDustScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
