/*
 * Reasons a quest is not created: None (0) means no failure, and FailReasonMax (9) follows the
 * last reason.
 */
namespace Server76.Common.Common;

public enum QuestFailedToCreate : uint
{
    None,
    UniqueQuestAlreadyExists,
    QuestHasBeenDisabled,
    UniqueQuestPerPlayerAlreadyExist,
    QuestIsAboveMaxInstance,
    QuestConditionalFailed,
    QuestIsAlreadyCompletedByPlayer,
    ContentDisabled,
    QuestFailedToAcquireActorBudget,
    FailReasonMax
}
