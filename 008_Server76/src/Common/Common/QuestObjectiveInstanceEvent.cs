namespace Server76.Common.Common;

/// <summary>
/// RemoveQuest here is 4, not the 1 it has in QuestEventType.
/// </summary>
public enum QuestObjectiveInstanceEvent : uint
{
    Unknown0,
    AddQuestObjective,
    RemoveObjective,
    UpdateObjective,
    RemoveQuest
}
