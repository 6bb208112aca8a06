/*
 * Base class whose activation enables one of the activated reference's linked references, either
 * inside an instanced location or in the world. Both Run overloads route to Enable.
 */
using System.Linq;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Base for LinkedRefEnableOnActivateScript: an activation enables an authored REFR link.</summary>
public abstract class LinkedRefEnableOnActivateScriptBase : ScriptBase
{
    /// <summary>
    /// This is a position among the non-zero links, not the raw slot; subclasses override it to
    /// pick another link.
    /// </summary>
    protected virtual int LinkedIndex => 0;
    public override void Run(AccountSession session, TesObject target) => Enable(target);
    public override void Run(Actor actor, TesObject target) => Enable(target);
    private void Enable(TesObject target)
    {
        if (target is null || !target.IsActivated) return;
        // The flag is cleared before any lookup, so it is reset even when no link is found.
        target.IsActivated = false;
        uint formId = target.originalFormID != 0 ? target.originalFormID : target.EntityId;
        REFR refr = worldStateService.DataService.Get<REFR>(formId);
        // Zero links are dropped before indexing: values {0, A, B} with LinkedIndex 1 give B,
        // while a missing REFR or an index past the end gives 0.
        uint linked = refr?.Linkedreferences?.Values.Where(value => value != 0).ElementAtOrDefault(LinkedIndex) ?? 0;
        if (linked == 0) return;
        // Location ids in this range are enabled through the instanced call and return early; all
        // other ids use the world call.
        if (target.LocationId >= 0xFC000000 && target.LocationId <= 0xFC7FFFFF)
        {
            worldStateService.CellManager.TrySetInstancedReferenceEnabled(target.LocationId, linked, true);
            return;
        }
        worldStateService.CellManager.SetWorldReferenceEnabled(linked, true);
    }

    public override void Dispose() { }

    protected LinkedRefEnableOnActivateScriptBase(VMAD esmData, WorldStateService world)
    : base(esmData, world)
    {
    }
}
