/*
 * Lets contact with a monkey trigger fire linked objects. ContactVolume selects Footprint, and
 * OnTriggerEnter calls TrapDamageHelper.FireLinked with the trap object. Init and the
 * player-session and actor calls only log a warning, every time they run.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapMonkeyTriggerScript</c>.
/// </summary>
public class TrapMonkeyTriggerScript : ScriptBase
{
    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Reads session.AccountInfo and ESMData.Scripts[0] for the text, so both must be non-null.
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
    }

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // The actor that entered is not passed; FireLinked gets only the world service, the trap
        // object and 3000. No damage tick runs here.
        TrapDamageHelper.FireLinked(this.worldStateService, tesObject, 3000);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
    }

    public override void Dispose()
    {

    }

    public TrapMonkeyTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
