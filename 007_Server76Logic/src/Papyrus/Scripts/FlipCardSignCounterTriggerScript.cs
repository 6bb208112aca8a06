/*
 * Sign trigger script that accepts the session Run, Init and Dispose calls and does nothing in any
 * of them. It holds no state of its own.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class FlipCardSignCounterTriggerScript : ScriptBase
{
	public override void Run(AccountSession session, TesObject tesObject)
	{
	}

	public override void Init()
	{
	}

	public override void Dispose()
	{
	}

	/// <summary>
	/// Only forwards its arguments to ScriptBase.
	/// </summary>
	public FlipCardSignCounterTriggerScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
