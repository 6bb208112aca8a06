using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Statue script that simulates searching and destruction.
///
/// On Activate: clear the activation, skip statues that are already destroyed,
/// roll the reward leveled list into the searching player's inventory and then
/// destroy the statue.
/// </summary>
public class ScorchedStatueScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject) => Search(session?.ActiveActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Search(actor, tesObject);
    public override void Run(TesObject tesObject) => Search(tesObject?.InteractingActor, tesObject);

    /// <summary>
    /// Loot is granted before the statue is destroyed.
    /// </summary>
    private void Search(Actor actor, TesObject tesObject)
    {
        // Acts only on a pending activation with a known actor.
        if (tesObject is null || !tesObject.IsActivated || ESMData is null || actor is null)
            return;

        // The flag is cleared before the destroyed check, so a repeat call for the same activation
        // does nothing even when the statue is already destroyed.
        tesObject.IsActivated = false;

        // Already destroyed
        if (tesObject.GetComponent<Data.Snapshots.Components.DestructibleObjectSnapshotComponent>()?.RefrDestroyed == true)
            return;

        // A zero reward list skips loot, but the statue is still destroyed.
        uint rewardList = GetObjectProperty("LLD_Scorched_Statue");
        if (rewardList is not 0)
        {
            // An id that does not resolve to a leveled item list grants nothing. Actors without a
            // player session roll at level 1.
            if (worldStateService.DataService.Get<ESM.Signatures.LVLI>(rewardList) is { } lvli)
                worldStateService.Inventories.ProcessLeveledItemList(lvli, actor.EntityId, actor.Session?.PlayerSession?.Level ?? 1, false, 1, null, false, 0);
        }

        // Deal enough damage to destroy the statue outright.
        worldStateService.ObjectManager.DamageDestructible(actor.EntityId, tesObject, 1e9f, false);

        Logging.Write(LogLevel.VERBOSE, "ScorchedStatueScript: {0} searched+destroyed by {1} (reward list {2})",
            tesObject.EntityId.ToHex(), actor.EntityId.ToHex(), rewardList.ToHex());
    }

    public override void Dispose() { }
}
