/*
 * Marks a mirelurk nest as destroyed once every egg reference that links to it is destroyed. The
 * nest re-checks its eggs when it spawns and whenever its script is run. The static
 * NotifyEggDestroyed works from the other side: it follows a destroyed egg's linked references to
 * candidate nests and runs their script, which leads back into the same check. The checking flag
 * blocks a second check from starting on this instance while one is already in progress.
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

public class MirelurkNestScript : ScriptBase
{
    private bool checking;

    public override void OnObjectSpawn(TesObject? tesObject)
    {
        CheckEggStatus(tesObject);
    }

    /// <summary>
    /// Nest destruction is materialized from the destroyed egg that linked to the nest.
    /// </summary>
    public static void NotifyEggDestroyed(WorldStateService world, TesObject? egg)
    {
        if (world?.ESM == null || egg == null) return;
        uint eggId = egg.originalFormID != 0 ? egg.originalFormID : egg.EntityId;
        // Every distinct non-zero reference the egg links to is treated as a possible nest,
        // using the egg's authored id when it has one.
        foreach (uint nestId in (world.DataService.Get<REFR>(eggId)?.Linkedreferences.Values ?? Enumerable.Empty<uint>()).Where(formId => formId != 0).Distinct())
        {
            // Prefers the spawned copy of the authored reference in the egg's location, then falls
            // back to a direct id lookup.
            TesObject? nest = world.ObjectManager.GetByOriginalFormId(nestId, egg.LocationId) ?? world.ObjectManager.TryGet(nestId);
            // Linked references without this script, such as other kinds of links, are skipped.
            if (nest?.VirtualMachine?.HasScript("MirelurkNestScript") == true) nest.VirtualMachine.RunScript("MirelurkNestScript");
        }
    }

    public override void Run(TesObject? tesObject)
    {
        CheckEggStatus(tesObject);
    }

    private void CheckEggStatus(TesObject? nest)
    {
        // A nest that is already destroyed, deleted or disabled needs no further check.
        if (checking || nest == null || nest.Deleted || nest.Disabled || nest.GetComponent<DestructibleObjectSnapshotComponent>()?.RefrDestroyed == true)
            return;

        checking = true;
        try
        {
            // Uses the authored form id when it is set, because the ESM link lookup below is keyed
            // by it. Otherwise it uses the entity id.
            uint nestId = nest.originalFormID != 0 ? nest.originalFormID : nest.EntityId;
            List<uint> eggIds = worldStateService.ESM?.GetRawRefsLinkingTo(nestId)
                .Select(reference => reference.FormId)
                .Where(formId => formId != 0)
                .Distinct()
                .ToList() ?? [];
            // A nest with no linking eggs is never marked destroyed.
            if (eggIds.Count == 0) return;

            foreach (uint eggId in eggIds)
            {
                TesObject? egg = worldStateService.ObjectManager.GetByOriginalFormId(eggId, nest.LocationId)
                              ?? worldStateService.ObjectManager.TryGet(eggId);
                // One egg that cannot be found or is not destroyed stops the check. For example,
                // with three eggs of which two are destroyed, the method returns without changing
                // the nest.
                if (egg?.GetComponent<DestructibleObjectSnapshotComponent>()?.RefrDestroyed != true) return;
            }

            nest.EnableComponent<DestructibleObjectSnapshotComponent>();
            nest.UpdateComponent<DestructibleObjectSnapshotComponent>(state => state.RefrDestroyed = true);
            Logging.Write(LogLevel.Info, "MirelurkNestScript: nest {0} destroyed after all {1} linked eggs were removed.", nestId.ToHex(), eggIds.Count);
        }
        finally
        {
            // Runs on every path, including the early returns, so later checks are not blocked.
            checking = false;
        }
    }

    public override void Dispose()
    {

    }
    public MirelurkNestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
