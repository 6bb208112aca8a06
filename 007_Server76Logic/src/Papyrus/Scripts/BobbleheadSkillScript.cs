/*
 * Grants the perk named by PerkToAdd to the player who activates a bobblehead. All three Run
 * overloads funnel into Grant, taking the actor from the session, from the call or from the
 * object's interacting actor.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class BobbleheadSkillScript : ScriptBase {
    /// <summary>
    /// Entity ids of actors already served by this instance; Add returns false for a repeat, and
    /// the set is cleared on Dispose.
    /// </summary>
    private readonly HashSet<uint> grantedTo = [];

    public override void Run(AccountSession session, TesObject tesObject) => Grant(session?.ActiveActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Grant(actor, tesObject);
    public override void Run(TesObject tesObject) => Grant(tesObject?.InteractingActor, tesObject);

    private void Grant(Actor actor, TesObject bobblehead) {
        if (actor?.Session == null || bobblehead == null || !bobblehead.IsActivated || !grantedTo.Add(actor.EntityId))
            return;
        // The activation and the actor's slot are used up before the perk lookup, so an unset
        // PerkToAdd still consumes them.
        bobblehead.IsActivated = false;
        uint perk = GetObjectProperty("PerkToAdd");
        if (perk == 0)
            return;
        worldStateService.PerkHandler.ApplyPerk(actor, perk);
        Logging.Write(LogLevel.VERBOSE, "BobbleheadSkillScript: granted perk {0} to player {1}",
            perk.ToHex(), actor.EntityId.ToHex());
    }

    public override void Dispose() => grantedTo.Clear();
    public BobbleheadSkillScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
