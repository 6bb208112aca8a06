/*
 * Turns a pending activation into a forward-only quest stage for the activating player, gated on a
 * key item when one is configured.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// W05_MQ_101P_A_RepairTerminalScript (main repair terminal): on activation sets the
/// iStageGetPasscode stage (default 650) of W05_MQ_101P_A for the player, forward-only,
/// depending on whether the player carries W05_MQ_101P_A_RepairTerminalKey.
/// </summary>
public class W05_MQ_101P_A_RepairTerminalScript : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        var player = session?.ActiveActor;
        if (player == null || tesObject == null || !tesObject.IsActivated) return;
        // The activation flag is cleared before the property and quest checks, so a single
        // activation is consumed even when those checks abort.
        tesObject.IsActivated = false;
        uint cluster = GetObjectProperty("W05_MQ_101P_A");
        uint key = GetObjectProperty("W05_MQ_101P_A_RepairTerminalKey");
        int markerStage = GetIntProperty("iStageGetPasscode", 650);
        if (cluster == 0 || markerStage < 0 || markerStage > ushort.MaxValue ||
            !worldStateService.StoryTellers.TryResolveQuest(cluster, out var cid)) return;
        var st = worldStateService.StoryTellers.Get(player.EntityId, cid);
        // A key of 0 means no item is required. Otherwise, a missing item or a count of 0 stops
        // the call.
        if (st == null || (key != 0 && player.Inventory.GetItem(key)?.Count is null or 0)) return;
        // The same forward-only rule applies: stage 650 is set only if it has not already been
        // reached and CurrentStage is below 650.
        if (!st.HasStage((ushort)markerStage) && st.CurrentStage < markerStage)
            st.SetStage((ushort)markerStage, true);
    }

    public override void Dispose()
    {
        
    }

    public W05_MQ_101P_A_RepairTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
