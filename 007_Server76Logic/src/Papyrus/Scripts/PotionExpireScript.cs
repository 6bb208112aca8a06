/*
 * When a magic effect finishes on an actor, applies the effects of the spell in the SpellToCast
 * property to that actor and logs it. The Run overloads do nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class PotionExpireScript : ScriptBase
{
    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        var expiry = GetObjectProperty("SpellToCast");
        // A null target or a zero spell form skips the cast and the log line.
        if (target == null || expiry == 0) return;
        worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, expiry);
        Logging.Write(LogLevel.Scripting, "PotionExpireScript: applied expiry spell {0} to {1}.", expiry.ToHex(), target.EntityId.ToHex());
    }
    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Dispose() { }

    public PotionExpireScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
