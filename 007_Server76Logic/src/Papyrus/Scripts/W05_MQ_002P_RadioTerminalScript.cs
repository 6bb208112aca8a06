/*
 * Advances the referenced quest for the terminal's user to an authored stage when the configured
 * menu item is run.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

// OnMenuItemRun equivalent of the Papyrus OnMenuItemRun event: TargetMenuItem /
// StageToSet are this terminal's authored per-instance properties.
public class W05_MQ_002P_RadioTerminalScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnMenuItemRun(NetworkHandling.AccountSession session, World.Classes.TesObject terminalRef, uint menuItemId, uint terminalBaseId)
    {
        // If TargetMenuItem is missing, the first menu item (1) is the trigger. The StageToSet
        // default of -1 is rejected by the guard below.
        var targetMenuItem = GetIntProperty("TargetMenuItem", 1);
        var stageToSet = GetIntProperty("StageToSet", -1);
        uint questId = GetObjectProperty("W05_MQ_002P_Radical");
        var player = session?.ActiveActor;

        // The range check keeps the later ushort cast exact. Without it, 70000 would wrap to 4464.
        if (player == null || menuItemId != targetMenuItem || questId == 0 || stageToSet < 0 || stageToSet > ushort.MaxValue ||
            !worldStateService.StoryTellers.TryResolveQuest(questId, out var quest)) return;

        var teller = worldStateService.StoryTellers.Get(player.EntityId, quest);
        // The stage only moves forward: one already set, or one at or below CurrentStage, is
        // ignored, so running the item again has no effect.
        if (teller == null || teller.HasStage((ushort)stageToSet) || teller.CurrentStage >= stageToSet) return;
        teller.SetStage((ushort)stageToSet, true);
    }

    public override void Dispose()
    {
    }
}
