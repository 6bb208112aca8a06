/*
 * Flips the enabled state of one linked reference each time its source object is activated. Every
 * Run overload calls Toggle, which consumes the activation flag and takes the target from the
 * source REFR's link keyed by the LinkKeyword property. It then applies the new state through
 * CellManager, caching each applied state in enabledTargets.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class ToggleEnableOnActivateRef : ScriptBase
{
    private readonly Dictionary<uint, bool> enabledTargets = new Dictionary<uint, bool>();

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Toggle(tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Toggle(tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Toggle(tesObject);
    }

    private void Toggle(TesObject source)
    {
        if (source == null || !source.IsActivated)
            return;

        // Cleared before any lookup, so an activation is consumed even when no linked target is
        // found.
        source.IsActivated = false;

        uint sourceReference = source.originalFormID != 0 ? source.originalFormID : source.EntityId;
        REFR refr = worldStateService.DataService.Get<REFR>(sourceReference);
        uint linkKeyword = GetObjectProperty("LinkKeyword");
        if (refr?.Linkedreferences == null || !refr.Linkedreferences.TryGetValue(linkKeyword, out uint targetForm) || targetForm == 0)
            return;

        bool enabled;
        // For example, an uncached target that IsEnabled reports as enabled gives true, which is
        // flipped to false. The target is disabled and false is cached, so the next activation
        // re-enables it.
        if (!enabledTargets.TryGetValue(targetForm, out enabled))
            enabled = IsEnabled(source.LocationId, targetForm);

        enabled = !enabled;
        // Location ids from 0xFC000000 to 0xFC7FFFFF use the instanced-reference setter for that
        // location; any other id sets the world reference.
        bool applied = source.LocationId >= 0xFC000000u && source.LocationId <= 0xFC7FFFFFu
            ? worldStateService.CellManager.TrySetInstancedReferenceEnabled(source.LocationId, targetForm, enabled)
            : worldStateService.CellManager.SetWorldReferenceEnabled(targetForm, enabled);
        // On failure the cache is left untouched, so the next activation computes the same toggle
        // again.
        if (!applied)
            return;

        enabledTargets[targetForm] = enabled;

        Logging.Write(LogLevel.DEBUG, "ToggleEnableOnActivateRef: {0} {1} linked ref {2}",
            source.EntityId.ToHex(),
            enabled ? "enabled" : "disabled",
            targetForm.ToHex());
    }

    /// <summary>
    /// Looks up the object for the form in the location first, then any object with that id. Actors
    /// use their Disabled flag, and an unknown target counts as enabled. Other objects use their
    /// REFR core snapshot's Disabled flag, and a missing component counts as enabled.
    /// </summary>
    private bool IsEnabled(uint locationId, uint targetForm)
    {
        TesObject target = worldStateService.ObjectManager.GetByOriginalFormId(targetForm, locationId)
            ?? worldStateService.ObjectManager.TryGet(targetForm);
        if (target is Actor actor) return !actor.Disabled;
        if (target == null) return true;
        return !(target.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.Disabled ?? false);
    }

    public override void Dispose()
    {

    }

    public ToggleEnableOnActivateRef(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
