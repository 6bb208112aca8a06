/*
 * Placeholder for DefaultSetStageOnInstanceLoadQuest: Init and the three Run overloads each log
 * one Warning the first time they are called and otherwise do nothing. Each method checks and sets
 * its own static flag. Because the flags belong to the class, a warning written by one instance
 * silences that method for every other instance.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Auto-generated stub for the Papyrus script <c>DefaultSetStageOnInstanceLoadQuest</c>.
/// </summary>
public class DefaultSetStageOnInstanceLoadQuest: ScriptBase
{
    /// <summary>
    /// Static per-class flags, one for each overridden method, never reset once set.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public DefaultSetStageOnInstanceLoadQuest(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) {}

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            // The flag is set ahead of logging. The message needs ESMData.Scripts[0] and
            // session.AccountInfo, so the first call must have at least one script entry and a
            // session with account info.
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but " +
                                            $"method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            // Formats tesObject.EntityId, so the first call needs a non-null tesObject.
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Warning, "Attempted to call {0} for object {1} but " +
                                            $"method is yet present.", ESMData.Scripts[0].Scriptname.ToString(),
                tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            // Formats actor.EntityId, so the first call needs a non-null actor.
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Warning, "Attempted to call {0} for actor {1} but " +
                                            $"method is yet present.", ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex());
        }
    }
    
    /// <summary>
    /// No state to release.
    /// </summary>
    public override void Dispose()
    {
    }
}
