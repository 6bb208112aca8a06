/*
 * Applies the SlowTime spell to the actor behind an activation, either the session's active actor
 * or the given actor, and logs each application.
 */
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Logging = Server76.Logic.Common.Logging;
using LogLevel = Server76.Logic.Common.LogLevel;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Legendary Magic Effect Slow Time: applies an authored time-distortion spell to the player activated by the effect host.
/// </summary>
public class LegendaryMagicEffectSlowTimeScript : ScriptBase
{
    /// <summary>
    /// A null session or a missing ActiveActor reaches Apply as null and is ignored there.
    /// </summary>
    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, Server76.Logic.World.Classes.TesObject tesObject) { Apply(session?.ActiveActor); }
    public override void Run(Server76.Logic.World.Classes.Actor actor, Server76.Logic.World.Classes.TesObject tesObject) { Apply(actor); }
    private void Apply(Actor target)
    {
        uint slow = GetObjectProperty("SlowTime");
        if (target is null || slow == 0) return;
        worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, slow, attacker: null, magnitudeScale: 1f, elapsedSeconds: 0);
        // Logs the spell and target ids in hex at STFU level after each application.
        Logging.Write(LogLevel.STFU, "LegendaryMagicEffectSlowTimeScript: applied {0} to {1}.",
            slow.ToHex(), target.EntityId.ToHex());
    }
    /// <summary>
    /// An activation with only an object does nothing, because there is no actor to affect.
    /// </summary>
    public override void Run(Server76.Logic.World.Classes.TesObject tesObject) { }
    public override void Dispose() { }

    public LegendaryMagicEffectSlowTimeScript(VMAD esmData, WorldStateService worldStateService)
    : base(esmData, worldStateService)
    {
    }
}
