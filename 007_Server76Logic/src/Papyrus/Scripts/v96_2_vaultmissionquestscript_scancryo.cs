/*
 * Implements ScriptBase by logging once per entry point and otherwise returning without effect on
 * world state. Init and the three Run overloads each guard a Trace message with a static flag that
 * the first call sets, so repeat calls from any instance of this class do nothing. Run messages
 * name the script from the first ESMData.Scripts entry and then the account or the entity id in
 * hex. Dispose is empty, and construction forwards the VMAD data and world state service to
 * ScriptBase.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class v96_2_vaultmissionquestscript_scancryo : ScriptBase
{
    /// <summary>
    /// Flags are static and independent: Init logging does not silence the Run overloads, and none
    /// is ever cleared.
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

    /// <summary>
    /// A null tesObject or an empty ESMData.Scripts matters only on the first call, before the flag
    /// is set.
    /// </summary>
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
	
    public v96_2_vaultmissionquestscript_scancryo(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) 
    {
    }

}
