/*
 * Keeps a spawned object's synced state in step with whether its map marker's position falls
 * inside a nuke zone. On spawn the marker is enabled, its X/Y site is read and registered in a
 * static table, and the state is applied once. RefreshAll later walks that table and re-applies
 * the state for each object still live, sending an update only when the stage changes.
 */
using System.Collections.Concurrent;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// EN07_FissureMarkerStateScript: enables the object's map marker and syncs its state from whether the marker's
/// site lies inside any nuke zone (2 inside, 1 outside). RefreshAll re-evaluates every tracked object and drops
/// the ones that are no longer live.
/// </summary>
public class EN07_FissureMarkerStateScript : AuthoredTriggerScriptBase
{
    /// <summary>
    /// Keyed by entity id and shared by all instances; each entry keeps its owning script so that
    /// script's last-applied stage is reused.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, (EN07_FissureMarkerStateScript Owner, TesObject Light, System.Numerics.Vector2 Site)> Lights = new();

    /// <summary>
    /// Matches neither stage, so the next Apply always sends.
    /// </summary>
    private uint applied = uint.MaxValue;

    public EN07_FissureMarkerStateScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {}

    public override void OnObjectSpawn(TesObject tesObject)
    {
        SetDirectEnabled(tesObject, "myMapMarker", true);

        var site = worldStateService.DataService.Get<ESM.Signatures.REFR>(GetObjectProperty("myMapMarker"));
        if (tesObject == null || site?.Position == null || site.Position.Length < 2)
        {
            SetSyncedState(tesObject, 1);
            return;
        }

        var point = new System.Numerics.Vector2(site.Position[0], site.Position[1]);
        // Reset so this spawn always pushes its stage, even if it equals the last one.
        applied = uint.MaxValue;
        Lights[tesObject.EntityId] = (this, tesObject, point);
        Apply(tesObject, point);
    }

    private void Apply(TesObject light, System.Numerics.Vector2 site)
    {
        var stage = worldStateService.NukeZones.IsPointInAnyNukeZone(site) ? 2u : 1u;
        // A repeated result, such as 2 then 2, returns here without resending.
        if (stage == applied) return;
        applied = stage;
        SetSyncedState(light, stage);
    }

    internal static void RefreshAll(WorldStateService world)
    {
        foreach (var (id, entry) in Lights)
        {
            // Drops the entry when the id now maps to another object or none; ConcurrentDictionary
            // allows removal during enumeration.
            if (world.ObjectManager[id] != entry.Light)
            {
                Lights.TryRemove(id, out _);
                continue;
            }

            entry.Owner.Apply(entry.Light, entry.Site);
        }
    }

    public override void Run(NetworkHandling.AccountSession session, TesObject tesObject) {}
    public override void Run(TesObject tesObject) {}
    public override void Run(Actor actor, TesObject tesObject) {}
    public override void Dispose() {}
}
