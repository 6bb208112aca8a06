/*
 * Advances a quest for the player when a terminal is entered, using a stage number read from the
 * script's properties.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// W05_MQ_101P_A_RepairSubTerminalScript: on terminal entry sets the W05_MQ_101P_A stage given by
/// iPlayerSawScreen for the player, forward-only.
/// </summary>
public class W05_MQ_101P_A_RepairSubTerminalScript : ScriptBase
{
    public override void OnTerminalEnter(AccountSession session, TesObject terminalRef, uint terminalBaseId)
    {
        var player = session?.ActiveActor;
        uint cluster = GetObjectProperty("W05_MQ_101P_A");
        // The default of -1 makes a missing property fail the range check, and the upper bound
        // keeps the cast to ushort lossless.
        int value = GetIntProperty("iPlayerSawScreen", -1);
        if (player == null || cluster == 0 || value < 0 || value > ushort.MaxValue ||
            !worldStateService.StoryTellers.TryResolveQuest(cluster, out var cid)) return;
        var st = worldStateService.StoryTellers.Get(player.EntityId, cid);
        // The stage only moves forward. With CurrentStage 400 and a value of 600 the stage is set,
        // but with CurrentStage 700, or with 600 already reached, nothing happens.
        if (st != null && !st.HasStage((ushort)value) && st.CurrentStage < value)
            st.SetStage((ushort)value, true);
    }

    public override void Dispose()
    {
        
    }

    public W05_MQ_101P_A_RepairSubTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
