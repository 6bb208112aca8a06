/*
 * This class declares no members of its own, so it behaves exactly as DeconArchScript. The
 * constructor only forwards the record's VMAD data and the world service to that base class.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.Data.Snapshots.Messages;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultDeconArchScript : DeconArchScript
{
	public VaultDeconArchScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
