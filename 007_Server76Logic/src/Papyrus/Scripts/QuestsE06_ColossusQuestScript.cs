/*
 * Accepts every ScriptBase entry point without acting on it. Init and each Run overload log one
 * warning the first time they run in the process, then return silently. Dispose and the
 * constructor add nothing to the base class.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;


public class QuestsE06_ColossusQuestScript : ScriptBase
{
    /// <summary>
    /// Each entry point has its own static flag, shared by all instances of this class, so each
    /// warning appears once per process rather than once per object.
    /// </summary>
    private static bool stubLoggedInit;
    private static bool stubLoggedRun;
    private static bool stubLoggedRun2;
    private static bool stubLoggedRun3;

    public override void Init()
    {
        if (!stubLoggedInit)
        {
            stubLoggedInit = true;
            Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");
        }

    }
    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        if (!stubLoggedRun)
        {
            stubLoggedRun = true;
            // The message is built only on the first call, so session.AccountInfo and
            // ESMData.Scripts[0] must exist then; later calls read neither.
            Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
        }
    }
    public override void Run(World.Classes.TesObject tesObject)
    {
        if (!stubLoggedRun2)
        {
            stubLoggedRun2 = true;
            Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for object {tesObject.EntityId.ToHex()} but method is yet present.");
        }

    }
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (!stubLoggedRun3)
        {
            stubLoggedRun3 = true;
            Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {actor.EntityId.ToHex()} but method is yet present.");
        }
    }
    public override void Dispose()
    {
    }

    public QuestsE06_ColossusQuestScript(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
