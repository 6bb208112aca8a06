/*
 * Defines a script class whose Init and three Run overloads perform no game action: each writes
 * one Pedantic log entry on its first call and does nothing on later calls. Each entry point has
 * its own static flag, shared by all instances of the class, so one overload logging never
 * silences another. Dispose and the constructor add nothing beyond the base class.
 */
using System.Net.NetworkInformation;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MTRZ05_QuestScript : ScriptBase
{
    /// <summary>
    /// Set to true just before the first message is written; because it is static, it keeps this
    /// entry point quiet for every instance for the rest of the process.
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
            Logging.Write(LogLevel.Pedantic,
                "Init called but method is not yet present.");
        }
    }
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The script name comes from the first entry of the attached script data, and the
            // caller is identified by account username and id.
            Logging.Write(LogLevel.Pedantic,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Pedantic,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Pedantic,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }
    public override void Dispose()
    {
    }

    public MTRZ05_QuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
