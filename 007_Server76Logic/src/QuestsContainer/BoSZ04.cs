/*
 * Advances a test quest through terminal selections, each of which sets a stage only inside a
 * window of the current stage, plus a few stages that set the next one on arrival. For example,
 * allocating power at stages 80 to 94 sets 95, which then sets 100, and a VTU test at 300 to 349
 * sets 350, which then sets 500.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public sealed class BoSZ04 : StoryTellerQuestBase
{
    private const uint GrantTerminalBase = 2905154;
    private const uint AutomatedTestTerminalBase = 1925483;
    private const uint PowerTerminalBase = 1417248;
    private const ushort AllocatePowerItem = 1;
    private const uint VtuTestTerminalBase = 1925485;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.BoSZ04;
        base.Init(eventData);
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Stage 1 opens the 25 to 49 window for the grant terminal.
        if (stage == 1 && !Story.HasStage(25) && !Story.HasStage(100))
        {
            Story.SetStage(25, true);
        }
        else if (stage == 95 && !Story.HasStage(100))
        {
            Story.SetStage(100, true);
        }
        else if (stage == 350 && !Story.HasStage(500))
        {
            Story.SetStage(500, true);
        }
    }

    internal static bool IsExecuteTest(uint terminal, ushort item)
    {
        return terminal == VtuTestTerminalBase && item is >= 2 and <= 4;
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (selection == null || selection.ActorEntityId != Story.OwningPlayer)
        {
            return false;
        }
        ushort stage = Story.CurrentStage;
        uint terminal = selection.TerminalBaseId;
        // Windows use CurrentStage, so a selection made too early or after the quest moves on is
        // ignored; at stage 60, for example, the grant terminal does nothing.
        if (terminal == GrantTerminalBase && selection.MenuItemId == AllocatePowerItem && stage >= 25 && stage < 50)
        {
            Story.SetStage(50, true);
        }
        else if (terminal == AutomatedTestTerminalBase
            && (selection.MenuItemId == 3 || selection.MenuItemId == 4)
            && stage >= 75 && stage < 80)
        {
            Story.SetStage(80, true);
        }
        else if (terminal == PowerTerminalBase
            && selection.MenuItemId == AllocatePowerItem && stage >= 80 && stage < 95)
        {
            Story.SetStage(95, true);
        }
        else if (IsExecuteTest(terminal, selection.MenuItemId) && stage >= 300 && stage < 350)
        {
            Story.SetStage(350, true);
        }
        // Selections are never reported as handled.
        return false;
    }
}
