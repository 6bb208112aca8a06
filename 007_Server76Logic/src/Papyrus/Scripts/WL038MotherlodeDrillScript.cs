/*
 * Routes all three Run overloads to the Default2statesyncactivator behaviour under this script
 * name. Init is the only override that differs: it logs one Debug message the first time any
 * instance initializes.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class WL038MotherlodeDrillScript : Default2statesyncactivator
{
    /// <summary>
    /// Static, so only the first Init across all instances logs.
    /// </summary>
    private static bool _stubLoggedInit;

    /// <summary>
    /// Does not call base.Init, so the base class initialization is replaced by this one-time log.
    /// </summary>
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        base.Run(session, tesObject);
    }

    /// <summary>
    /// Each Run overload passes its arguments to the base class unchanged.
    /// </summary>
    public override void Run(TesObject tesObject)
    {
        base.Run(tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        base.Run(actor, tesObject);
    }

    public override void Dispose()
    {
    }


    public WL038MotherlodeDrillScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
