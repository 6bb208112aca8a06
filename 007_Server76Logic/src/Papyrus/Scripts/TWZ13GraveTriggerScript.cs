/*
 * A script whose Run, Init and Dispose all do nothing. The constructor only hands the VMAD data
 * and the world state service to ScriptBase.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class TWZ13GraveTriggerScript : ScriptBase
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

	public TWZ13GraveTriggerScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
