/*
 * Handles this script's entry points by warning once per overload. Init and each Run variant log
 * on their first call and then return immediately, and Dispose is empty. The flags are static,
 * shared by every instance of this class for the process lifetime and independent of the
 * same-named flags in other script classes.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts;

public class PerkPlayLocationalAudio(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject? tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Logs the first attached script's name with the session's username and account ID, so
            // at least one script entry must exist.
            Logging.Write(LogLevel.Warning,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject? tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Warning,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), tesObject!.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject? tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            // The actor's entity ID is written in hex, so this overload expects a non-null actor.
            Logging.Write(LogLevel.Warning,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }
}
