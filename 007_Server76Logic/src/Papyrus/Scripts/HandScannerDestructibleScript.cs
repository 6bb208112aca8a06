using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// HandScannerDestructibleScript - HandScannerScript variant.
/// Inherits the base Run access logic.
/// </summary>
public class HandScannerDestructibleScript : HandScannerScript
{
    /// <summary>
    /// Run is inherited unchanged. Access properties are read from the VMAD entry named
    /// HandScannerScript, else from the first entry whose name contains HandScanner.
    /// </summary>
    public HandScannerDestructibleScript(VMAD data, WorldStateService world) : base(data, world) { }
}
