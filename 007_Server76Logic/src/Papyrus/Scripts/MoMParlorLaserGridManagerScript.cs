/*
 * Session Run, Init and Dispose all do nothing here; the other Run overloads are not overridden
 * and keep the base class behaviour.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Vmad = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts;

public class MoMParlorLaserGridManagerScript : ScriptBase
{
	public override void Run(AccountSession session, TesObject tesObject) { }

	public override void Init() { }

	public override void Dispose() { }

	public MoMParlorLaserGridManagerScript(Vmad esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
