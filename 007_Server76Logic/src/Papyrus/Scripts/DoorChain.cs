/*
 * Keeps a door locked behind a chain reference until an actor activates the chain, then unlocks
 * and opens the door, hides the chain and turns off one keyword-linked reference. The door is
 * found through the chain's ESM linked-reference entry with key 0. OnObjectSpawn runs Initialize
 * once, which locks the door unless the abStartOpen property asks for the open state from the
 * start. All three Run overloads pick an actor and pass it to Unchain. The per-instance
 * initialized and unchained flags are shared by both paths, so the door is opened at most once per
 * script instance.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class DoorChain(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Location ids at or above this value take the instanced-cell enable path; lower ids take the
    /// world-reference path.
    /// </summary>
    private const uint InstancedLocationThreshold = 0xFC000000u;

    private bool initialized;
    private bool unchained;

    public override void OnObjectSpawn(TesObject chain)
    {
        Initialize(chain);
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Unchain(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Unchain(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Unchain(tesObject?.InteractingActor, tesObject);
    }

    private void Initialize(TesObject chain)
    {
        // The initialized flag is set before the door lookup, so a chain with no linked door is
        // not looked up again on later calls.
        if (initialized || chain == null) return;
        initialized = true;
        TesObject door = ResolveLinked(chain, 0);
        if (door == null) return;
        if (GetBooleanProperty("abStartOpen", false))
        {
            unchained = true;
            SetLocked(door, false, false);
            // Passing a null actor means only the snapshot component is marked open; SetDoorOpen
            // skips the world-sim toggle.
            SetDoorOpen(door, true, null);
            DisableReference(chain, true);
            SetLinkedEnabled(chain, GetObjectProperty("ChainedDoorNavCutKeyword"), false);
            return;
        }
        SetLocked(door, true, true);
    }

    private void Unchain(Actor actor, TesObject chain)
    {
        // Unchain needs an actor with a session and a chain whose IsActivated flag is set. Once
        // unchained is true, every later activation is ignored.
        if (actor?.Session == null || chain == null || !chain.IsActivated || unchained) return;
        // Clearing IsActivated uses up this activation before any other work, even if no door is
        // found afterwards. Initialize is called here so the flags are set even if OnObjectSpawn
        // never ran for this chain.
        chain.IsActivated = false;
        Initialize(chain);
        TesObject door = ResolveLinked(chain, 0);
        if (door == null) return;
        unchained = true;
        SetLinkedEnabled(chain, GetObjectProperty("ChainedDoorNavCutKeyword"), false);
        SetLocked(door, false, false);
        SetDoorOpen(door, true, actor);
        DisableReference(chain, true);
        Logging.Write(LogLevel.Debug, "DoorChain: player {0} removed chain {1} and opened {2}.",
            actor.EntityId.ToHex(), chain.EntityId.ToHex(), door.EntityId.ToHex());
    }

    private TesObject ResolveLinked(TesObject source, uint keyword)
    {
        // The ESM REFR is read by originalFormID when it is nonzero, otherwise by EntityId. The
        // method returns null when the record, its link table, the keyword entry or a nonzero form
        // id is missing. It first tries the spawned copy of that form in the source's location,
        // then a lookup by plain form id.
        uint baseFormId = source.originalFormID != 0 ? source.originalFormID : source.EntityId;
        REFR refr = worldStateService.DataService.Get<REFR>(baseFormId);
        if (refr?.Linkedreferences == null || !refr.Linkedreferences.TryGetValue(keyword, out uint formId) || formId == 0) return null;
        return worldStateService.ObjectManager.GetByOriginalFormId(formId, source.LocationId) ?? worldStateService.ObjectManager.TryGet(formId);
    }

    private void SetLinkedEnabled(TesObject source, uint keyword, bool enabled)
    {
        uint baseFormId = source.originalFormID != 0 ? source.originalFormID : source.EntityId;
        REFR refr = worldStateService.DataService.Get<REFR>(baseFormId);
        // A zero keyword, or a missing link, does nothing. For example, if the
        // ChainedDoorNavCutKeyword property is unset, nothing is disabled.
        if (keyword == 0 || refr?.Linkedreferences == null || !refr.Linkedreferences.TryGetValue(keyword, out uint formId) || formId == 0) return;
        if (source.LocationId >= InstancedLocationThreshold) worldStateService.CellManager.TrySetInstancedReferenceEnabled(source.LocationId, formId, enabled);
        else worldStateService.CellManager.SetWorldReferenceEnabled(formId, enabled);
    }

    private void DisableReference(TesObject source, bool disabled)
    {
        // CanActivate and the enable flag are both the inverse of disabled, so the call with true
        // hides the chain and makes it impossible to activate.
        source.CanActivate = !disabled;
        uint baseFormId = source.originalFormID != 0 ? source.originalFormID : source.EntityId;
        if (source.LocationId >= InstancedLocationThreshold) worldStateService.CellManager.TrySetInstancedReferenceEnabled(source.LocationId, baseFormId, !disabled);
        else worldStateService.CellManager.SetWorldReferenceEnabled(baseFormId, !disabled);
    }

    private static void SetLocked(TesObject door, bool locked, bool blocked)
    {
        door.IsLocked = locked;
        // A locked door gets the Blocked lock level and an unlocked door gets Unlocked. The same
        // pair is then written into the snapshot component, which is created first if it is
        // absent.
        door.LockLevel = locked ? Server76.Common.Common.LockLevel.Blocked : Server76.Common.Common.LockLevel.Unlocked;
        if (!door.HasComponent<TESObjectREFRCoreSnapshotComponent>()) door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
        door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
        {
            state.Locked = locked;
            state.LockLevel = locked ? Server76.Common.Common.LockLevel.Blocked : Server76.Common.Common.LockLevel.Unlocked;
        });
    }

    private void SetDoorOpen(TesObject door, bool open, Actor actor)
    {
        if (!door.HasComponent<TESObjectREFRCoreSnapshotComponent>()) door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
        door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state => state.Open = open);
        // The world-sim toggle needs the actor's current cell. Without an actor or cell, only the
        // snapshot state changes.
        if (actor?.CurrentCell is { } currentCell) worldStateService.WorldSim.ToggleDoor(door.LocationId, currentCell, door.EntityId, door.Position, open);
    }

    public override void Dispose()
    {
    }
}
