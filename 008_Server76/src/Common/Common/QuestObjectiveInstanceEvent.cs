/*
 * Objective events numbered 0 to 4, followed by many aliases, each equal to AddQuestObjective,
 * RemoveObjective or UpdateObjective; since aliases share values, converting a value to text can
 * give any of its names.
 */
namespace Server76.Common.Common;

public enum QuestObjectiveInstanceEvent : uint
{
    /// <summary>
    /// Unknown0 is 0, the default, and no alias names it.
    /// </summary>
    Unknown0,
    AddQuestObjective,
    RemoveObjective,
    UpdateObjective,
    RemoveQuest,

    // Other spellings the callers use for adding, removing and updating an objective.
    Added = AddQuestObjective,
    Display = AddQuestObjective,
    Displayed = AddQuestObjective,
    Shown = AddQuestObjective,
    Initial = AddQuestObjective,
    FirstDisplay = AddQuestObjective,
    BeginObjective = AddQuestObjective,
    Activated = AddQuestObjective,
    DefinitionInitialize = AddQuestObjective,
    ObjectiveDisplayed = AddQuestObjective,
    Enable = AddQuestObjective,
    StoryMgrStart = AddQuestObjective,
    /// <summary>
    /// False is 1 and True is 3, not 0 and 1, so casting a bool-style 0 gives Unknown0.
    /// </summary>
    False = AddQuestObjective,
    Remove = RemoveObjective,
    Removed = RemoveObjective,
    Hidden = RemoveObjective,
    StoryMgrRestore = RemoveObjective,
    UpdateFlags = UpdateObjective,
    Updated = UpdateObjective,
    Complete = UpdateObjective,
    Completed = UpdateObjective,
    ObjectiveCompleted = UpdateObjective,
    CompleteAndDisplayAltVersion = UpdateObjective,
    AdvanceObjective = UpdateObjective,
    LastDisplay = UpdateObjective,
    Finished = UpdateObjective,
    StoryMgrCompleteReached = UpdateObjective,
    CURRENT_LIST_NO_GLOBAL = UpdateObjective,
    SetDisplay = UpdateObjective,
    True = UpdateObjective
}
