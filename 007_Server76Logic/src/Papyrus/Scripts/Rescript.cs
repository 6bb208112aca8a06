/*
 * Defines a script class that only reports its calls. Init and the three Run overloads each log
 * one warning on the first call to that entry point in the process and do nothing else, now or
 * later. Dispose is empty, and the constructor passes its arguments straight to ScriptBase.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class Rescript : ScriptBase
{
    /// <summary>
    /// Static flags, one per entry point, shared by every instance of this class. They are set
    /// before logging and never reset, so each warning appears once per process.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Warning, $"Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Scripts[0] supplies the logged name, so at least one VMAD script entry is expected.
            Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for object {tesObject.EntityId.ToHex()} but method is yet present.");
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {actor.EntityId.ToHex()} but method is yet present.");
        }
    }

    public override void Dispose()
    {
        
    }

    public Rescript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
