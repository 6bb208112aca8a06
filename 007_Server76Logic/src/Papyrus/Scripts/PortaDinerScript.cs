/*
 * Rolls against luck when an activated machine is used, and on the first success adds the Pie item
 * to the container named by PortaDinerContainerRef. All three Run overloads lead to
 * TryRetrievePie, which consumes the machine's IsActivated flag, rolls, and sets the object's
 * synced script state to 6 on success or 5 on failure. Success and the attempt count are
 * per-instance fields. Once a roll succeeds, every later activation reports success without
 * rolling or adding another pie.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class PortaDinerScript : ScriptBase
{
    private bool pieSuccess;
    /// <summary>
    /// Blocks re-entry while a retrieval runs; the finally block clears it even if the body throws.
    /// </summary>
    private bool busy;
    private int attempts;

    public override void Run(AccountSession session, TesObject tesObject) => TryRetrievePie(session?.ActiveActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => TryRetrievePie(actor, tesObject);
    public override void Run(TesObject tesObject) => TryRetrievePie(tesObject?.InteractingActor, tesObject);

    private void TryRetrievePie(Actor actor, TesObject machine)
    {
        // Clearing IsActivated before any work means one activation is handled once.
        if (actor == null || machine == null || !machine.IsActivated || busy) return;
        machine.IsActivated = false;
        busy = true;
        try
        {
            var success = pieSuccess;
            if (!success)
            {
                attempts++;
                var luckActorValue = GetObjectProperty("LuckAV");
                var luck = ActorValue(actor, luckActorValue);
                // Example: with fSuccessMod 1, luck 5 and a third attempt, chance is (1 + 1) * 5 +
                // 3 / 2 = 11.5, so a roll no greater than 11.5 succeeds; each failed attempt
                // raises the chance by 0.5.
                var chance = (1f + GetFloatProperty("fSuccessMod", 1f)) * luck + attempts / 2f;
                // Math.Max keeps the upper bound at least 1 when the property is zero or negative.
                var randomMax = Math.Max(1, GetIntProperty("RandomMax", 1000));
                success = GetBooleanProperty("ForcePieSuccess") || MersenneRandom.Random(1, randomMax) <= chance;
                if (success)
                {
                    pieSuccess = true;
                    var pie = GetObjectProperty("Pie");
                    var refForm = GetObjectProperty("PortaDinerContainerRef");
                    var container = ResolveContainer(refForm, machine.LocationId);
                    // If either form resolves to zero, no item is added, yet pieSuccess stays set
                    // and later calls skip the roll.
                    if (pie != 0 && container != 0)
                    {
                        // The container is created first when it does not exist, so AddItem has a
                        // target.
                        if (!worldStateService.Inventories.Exists(container))
                            worldStateService.Inventories.CreateContainer(container);
                        worldStateService.Inventories.AddItem(container, pie);
                    }
                }
            }

            SetVisualState(machine, success ? 6u : 5u);
            Logging.Write(LogLevel.Info, "PortaDinerScript: player {0} attempt {1} on {2}: {3}", actor.EntityId.ToHex(), attempts, machine.EntityId.ToHex(), success ? "success" : "failure");
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Tries the reference's placed instance in the machine's location, then a lookup by the form
    /// id, and finally uses the form id itself as the container id; zero returns zero.
    /// </summary>
    private uint ResolveContainer(uint referenceForm, uint locationId)
    {
        if (referenceForm == 0) return 0;
        return worldStateService.ObjectManager.GetByOriginalFormId(referenceForm, locationId)?.EntityId
               ?? worldStateService.ObjectManager.TryGet(referenceForm)?.EntityId
               ?? referenceForm;
    }

    private void SetVisualState(TesObject machine, uint state)
    {
        // Starts tracking the machine when the object manager does not know it yet, so the state
        // can be attached.
        var object_ = worldStateService.ObjectManager[machine.EntityId]
                      ?? worldStateService.ObjectManager.TrackObject(machine.EntityId, machine.ResourceId, machine.ReferenceFormID, false, default, default, 0, machine.FormType);
        if (object_ == null) return;
        object_.EnableComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>();
        var states = new System.Collections.Generic.List<uint> { state };
        object_.UpdateComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>(component =>
        {
            component.CurrentSyncedStates = states;
            component.CurrentSyncedStatesCount = (ushort)states.Count;
        });
    }

    /// <summary>
    /// Returns float values as they are, widens short values and maps bool values to 1 or 0; a null
    /// actor or any other type gives 0.
    /// </summary>
    private static float ActorValue(Actor actor, uint formId) =>
        actor?.GetActorValue(formId) switch
        {
            Data.Snapshots.Components.BaseComponentTypes.FloatActorValue value => value.Value,
            Data.Snapshots.Components.BaseComponentTypes.ShortActorValue value => value.Value,
            Data.Snapshots.Components.BaseComponentTypes.BoolActorValue value => value.Value ? 1f : 0f,
            _ => 0f
        };

    public override void Dispose() { }

    public PortaDinerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
