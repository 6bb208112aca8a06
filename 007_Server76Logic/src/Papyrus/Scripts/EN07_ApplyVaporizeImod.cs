/*
 * Every override writes one VERBOSE note the first time it runs and then does nothing further.
 * Init and each Run overload are tracked by separate flags, so each note can appear once per
 * process. Dispose is empty.
 */
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Logic.Common.Logging;
namespace Server76.Logic.Papyrus.Scripts;

public class EN07_ApplyVaporizeImod(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// These flags are static and shared by all instances of this class. Once a method's flag is
    /// set, its message is silent process-wide.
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
            Write(Common.LogLevel.VERBOSE, "Init called but method is not yet present.");
        }
    }

    /// <summary>
    /// On the first call, this formats the script name at index 0 of ESMData.Scripts with the
    /// account name and id.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Write(Common.LogLevel.VERBOSE, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Write(Common.LogLevel.VERBOSE, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    /// <summary>
    /// The hex id logged is the actor's EntityId; tesObject is not read.
    /// </summary>
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Write(Common.LogLevel.VERBOSE, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }
}
