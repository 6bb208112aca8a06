using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// DefaultEnableDisableTrigScript: when a player trips the trigger, this script enables or disables the
/// linked reference named by its LinkKeyword property, as selected by its bEnableLinkedRef property.
/// The linked reference is looked up through the trigger's REFR keyword links and switched through
/// the cell manager.
/// </summary>
public class DefaultEnableDisableTrigScript : ScriptBase
{
    public DefaultEnableDisableTrigScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    /// <summary>
    /// Runs on every entry. No cooldown or one-shot flag is kept, so repeated trips apply the same
    /// setting again.
    /// </summary>
    public override void OnTriggerEnter(global::Server76.Logic.World.Classes.Actor actor, global::Server76.Logic.World.Classes.TesObject tesObject)
    {
        // Both the entering actor and the trigger are required.
        if (actor == null || tesObject == null)
            return;

        // Unless configured otherwise, only a player trip counts; ignore NPC/creature contacts.
        if (GetBooleanProperty("PlayerTriggerOnly") && !actor.IsSessionBound)
            return;

        uint linkKeyword = GetObjectProperty("LinkKeyword");
        // The REFR record is keyed by form id, so the original form id is preferred over the
        // runtime entity id when it is set.
        uint self = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;

        global::Server76.Logic.ESM.Signatures.REFR? refr = worldStateService.DataService.Get<global::Server76.Logic.ESM.Signatures.REFR>(self);
        uint linkedRef;
        // A missing REFR, no links, no link under this keyword, or a zero target ends the trip
        // silently.
        if (refr?.Linkedreferences == null || !refr.Linkedreferences.TryGetValue(linkKeyword, out linkedRef) || linkedRef == 0u)
            return;

        // True enables the linked reference; false disables it.
        bool enable = GetBooleanProperty("bEnableLinkedRef");

        // Instanced locations use the instanced reference lookup; all others the world reference lookup.
        bool applied = tesObject.LocationId >= 0xFC000000u && tesObject.LocationId <= 0xFC7FFFFFu
            ? worldStateService.CellManager.TrySetInstancedReferenceEnabled(tesObject.LocationId, linkedRef, enable)
            : worldStateService.CellManager.SetWorldReferenceEnabled(linkedRef, enable);
        // Nothing is logged when the cell manager did not apply the change.
        if (!applied)
            return;

        Logging.Write(LogLevel.Story, "DefaultEnableDisableTrig: {0} {1} linked ref {2} (kw {3}) for actor {4}.",
            TypeHelpers.ToHex(tesObject.EntityId), enable ? "enabled" : "disabled", TypeHelpers.ToHex(linkedRef), TypeHelpers.ToHex(linkKeyword), TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }

}
