/*
 * Attaches to an ESM script record: a session-based Run forwards to the actor-based Run, which,
 * like Init, logs one warning per process and does nothing else.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapFlamethrowerDummy</c>.
/// </summary>
public class TrapFlamethrowerDummy : ScriptBase
{
    /// <summary>
    /// Static, so shared by every instance of this class: only the first Init on any of them logs.
    /// </summary>
    private static bool _stubLoggedInit;
    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present."); }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Without a session or an active actor, nothing runs.
        if (session?.ActiveActor != null) Run(session.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {

    }

    private static bool _stubLoggedRun2;
    public override void Run(Actor actor, TesObject tesObject)
    {
        // The message reads ESMData.Scripts[0] and actor only on the first call; later calls skip
        // both.
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present."); }
    }

    public override void Dispose()
    {

    }

    public TrapFlamethrowerDummy(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
