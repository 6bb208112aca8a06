using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class RelayTowerActivationScript : AuthoredTriggerScriptBase
{
    private static bool _stubLoggedInit;
    /// <summary>
    /// There is no flag for the session run, because that overload delegates instead of logging.
    /// </summary>
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Todo, "Init called but method is not yet present.");
        }
    }

    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        // A null session passes a null actor on to the actor overload.
        Run(session?.ActiveActor, tesObject);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    /// <summary>
    /// The steps run in this order, and no result is checked, so a later step still runs if an
    /// earlier one has no effect.
    /// </summary>
    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        ShowMessage(actor, "RelayTowerButtonMessage");
        StartPlayerQuest(actor, tesObject, "RelayTowerLootCacheQuest");
        SendStoryEvent(actor, tesObject, "RelayTowerLootCacheQuestStart");
        SetLinkedEnabled(tesObject, "LinkCustom01", true);
        ShowMessage(actor, "RelayTowerJammerConfirmationMessage");
    }

    public override void Dispose()
    {
    }

    public RelayTowerActivationScript(Server76.Logic.ESM.SubSignatures.VMAD esmData, Server76.Logic.Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
