/*
 * Reduces the trap to its disarm action. A session call is forwarded to the actor overload, which
 * calls TrapDisarmHelper.Disarm. An object-only call does nothing. Init logs its warning only on
 * the first call.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapMain</c>; the disarm action is all it does.
/// </summary>
public class TrapMain : ScriptBase
{
    /// <summary>
    /// Static, so the one-time warning is shared by all instances.
    /// </summary>
    private static bool _stubLoggedInit;
    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present."); }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // If session is null, the actor passed on is null, and Disarm returns without effect.
        Run(session?.ActiveActor, tesObject);
    }

    /// <summary>
    /// Empty: calls without an actor neither disarm nor damage.
    /// </summary>
    public override void Run(TesObject tesObject)
    {

    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        TrapDisarmHelper.Disarm(this.worldStateService, this, actor, tesObject);
    }

    public override void Dispose()
    {

    }

    public TrapMain(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
