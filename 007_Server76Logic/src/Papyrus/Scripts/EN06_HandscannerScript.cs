/*
 * Reuses HandScannerScript unchanged, passing the record data and world service straight to it.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
namespace Server76.Logic.Papyrus.Scripts;

public class EN06_HandscannerScript(VMAD data, WorldStateService world) : HandScannerScript(data, world)
{
}
