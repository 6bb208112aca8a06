/*
 * Has no trap behavior. Init and all three Run overloads only log a warning. Each one is guarded
 * by its own static flag, so each message appears at most once per process, whatever instance is
 * called. After that, every call returns immediately.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>Trapflorascript</c>.
/// </summary>
public class Trapflorascript : ScriptBase
{
    /// <summary>
    /// Static, so the flag is shared by every instance of the class.
    /// </summary>
    private static bool _stubLoggedInit;
    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present."); }
    }

    private static bool _stubLoggedRun;
    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Reads session.AccountInfo and ESMData.Scripts[0] on the first call only; the set flag
        // skips them afterwards.
        if (!_stubLoggedRun) { _stubLoggedRun = true; Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present."); }
    }

    private static bool _stubLoggedRun2;
    public override void Run(TesObject tesObject)
    {
        // Needs tesObject on its first call, for the EntityId in the message.
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present."); }
    }

    private static bool _stubLoggedRun3;
    public override void Run(Actor actor, TesObject tesObject)
    {
        // Has its own flag, so it logs once even if the other overloads already have.
        if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present."); }
    }

    /// <summary>
    /// Nothing to release; the class has no instance fields.
    /// </summary>
    public override void Dispose()
    {

    }

    public Trapflorascript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
