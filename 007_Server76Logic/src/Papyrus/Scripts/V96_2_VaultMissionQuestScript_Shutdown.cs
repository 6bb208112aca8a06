/*
 * Supplies ScriptBase overrides whose only effect is trace logging. Each Init and Run variant logs
 * once per process, guarded by a static flag it sets just before writing. The Run messages name
 * the script from the first ESMData.Scripts entry and add the account name and id, or the entity
 * id in hex, depending on the overload. Dispose holds nothing to release and the constructor adds
 * no state of its own.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class V96_2_VaultMissionQuestScript_Shutdown : ScriptBase
{
    /// <summary>
    /// Flag order matters only in that it is set before Logging.Write, so a failing log call still
    /// leaves later calls silent.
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
            Logging.Write(
                LogLevel.Trace,
                "Init called but method is not yet present.");
        }
    }

    /// <summary>
    /// Session is only dereferenced inside the guarded block, so a null session fails on the first
    /// call only.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(
                LogLevel.Trace,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(
                LogLevel.Trace,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

	public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(
                LogLevel.Trace,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

	public override void Dispose()
	{
	}
	
    public V96_2_VaultMissionQuestScript_Shutdown(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) 
    {
    }

}
