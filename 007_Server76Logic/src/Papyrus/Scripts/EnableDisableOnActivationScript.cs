/*
 * Switches linked references on and off each time the holding object is activated. One keyword's
 * link is enabled while the other's is disabled, and the next activation swaps them. Links are
 * resolved from the source object's REFR record, and the current side is kept on the script
 * instance.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class EnableDisableOnActivationScript : ScriptBase
{
    /// <summary>
    /// Starts false, so the first activation enables the enable-keyword link and disables the
    /// other.
    /// </summary>
    private bool isOn;

    public override void Run(AccountSession session, TesObject tesObject) => Toggle(tesObject);

    public override void Run(Actor actor, TesObject tesObject) => Toggle(tesObject);

    public override void Run(TesObject tesObject) => Toggle(tesObject);

    private void Toggle(TesObject source)
    {
        if (source is not { IsActivated: true })
        {
            return;
        }

        source.IsActivated = false;
        // Spawned copies are looked up by the form they came from.
        var sourceRef = source.originalFormID != 0 ? source.originalFormID : source.EntityId;
        var reference = worldStateService.DataService.Get<REFR>(sourceRef);
        if (reference?.Linkedreferences == null)
        {
            return;
        }

        var next = !isOn;
        SetLinked(source, reference, GetObjectProperty("enableOnActivationKeyword"), next);
        SetLinked(source, reference, GetObjectProperty("disableOnActivationKeyword"), !next);
        // The state flips even when neither keyword has a link, as long as the record has a link
        // table.
        isOn = next;
    }

    private void SetLinked(TesObject source, REFR sourceRef, uint keyword, bool enabled)
    {
        if (!sourceRef.Linkedreferences.TryGetValue(keyword, out var linkedRef) || linkedRef == 0)
        {
            return;
        }

        // Location ids in this range go through the instanced-cell call; any other id goes to the
        // world reference.
        if (source.LocationId is >= 0xFC000000u and <= 0xFC7FFFFFu)
        {
            worldStateService.CellManager.TrySetInstancedReferenceEnabled(source.LocationId, linkedRef, enabled);
            return;
        }

        worldStateService.CellManager.SetWorldReferenceEnabled(linkedRef, enabled);
    }

    public override void Dispose()
    {
        
    }
    
    public EnableDisableOnActivationScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
