/*
 * This class adds nothing of its own: the circuit breaker uses the inherited two-state toggle and
 * forwards its VMAD data and world service to the base.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using TypeHelpers = Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultCircuitBreakerScript : VaultDefault2StateActivator
{
	public VaultCircuitBreakerScript(VMAD data, WorldStateService world) : base(data, world) { }
}
