/*
 * Whether a quest event adds (0) or removes (1) a quest.
 */
namespace Server76.Common.Common;

public enum QuestEventType : uint
{
    AddQuest,
    RemoveQuest
}
