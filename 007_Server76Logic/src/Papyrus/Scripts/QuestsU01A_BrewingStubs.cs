/*
 * Two script classes answer the engine's entry points (Init and three Run overloads) only by
 * writing a Stub-level log line, and they do nothing else. Each class keeps one static flag per
 * entry point. Only the first call of an entry point, on any instance of that class, logs; later
 * calls return silently. The two classes keep separate flags.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class QUESTSU01A_BrewingMasterScript : ScriptBase
{
    /// <summary>
    /// These flags are static, so every instance of this class shares them. Once any instance's
    /// Init has logged, Init on any other instance stays silent.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            // The flag is set before the log call. If writing the line throws, later calls still
            // skip logging.
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The script is named by the first entry of ESMData.Scripts, so that list must be
            // non-empty on the first call. The peer is named from session.AccountInfo, which must
            // also be non-null.
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // This overload has no session, so the object is identified by its EntityId in hex
            // form.
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            // The actor's EntityId is logged, and tesObject is ignored.
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    /// <summary>
    /// This class holds nothing of its own to release, so disposal does nothing here.
    /// </summary>
    public override void Dispose()
    {


    }
    /// <summary>
    /// The record data and world-state service pass straight to ScriptBase. This class adds no
    /// setup of its own.
    /// </summary>
    public QUESTSU01A_BrewingMasterScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

}

/// <summary>
/// This class logs once per entry point in the same way as the class above, but with its own static
/// flags. Its first calls log even after the other class has already logged.
/// </summary>
public class QuestsU01A_BrewingNukashineQuestScript : ScriptBase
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
            Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {


    }
    public QuestsU01A_BrewingNukashineQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

}
