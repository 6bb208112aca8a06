/*
 * Placeholder script that does not touch game state. The first call this class makes to each entry
 * point writes one Critical log entry, and later calls do nothing. The Run messages name the first
 * script in the record's VMAD data and the peer, object or actor supplied.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class WarehouseEnemyNPCControlButton(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// One flag exists per entry point. Being static, the flags are shared by all instances of this
    /// class, so each message is logged once per process, not once per object.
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
	    Logging.Write(LogLevel.Critical, $"Init called but method is not yet present.");
	}
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
	if (!_stubLoggedRun)
	{
	    _stubLoggedRun = true;
	    Logging.Write(LogLevel.Critical, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
	}
    }

    public override void Run(TesObject tesObject)
    {
	if (!_stubLoggedRun2)
	{
	    _stubLoggedRun2 = true;
	    Logging.Write(LogLevel.Critical, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for object {tesObject.EntityId.ToHex()} but method is yet present.");
	}
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
	if (!_stubLoggedRun3)
	{
	    _stubLoggedRun3 = true;
	    Logging.Write(LogLevel.Critical, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {actor.EntityId.ToHex()} but method is yet present.");
	}
    }

    /// <summary>
    /// Nothing is held by this class, so disposal has nothing to release.
    /// </summary>
    public override void Dispose()
    {}
}
