/*
 * Quest run settings as int; StartGameEnabled is 0, so it holds no bit.
 */
namespace Server76.Common.Common;

[Flags]
public enum QuestRunType : int
{
    StartGameEnabled = 0,
    AddIdleTopicToHello = 2,
    AllowedRepeatedStage = 3,
    RunOnce = 8,
    ExcludeFromDialogExport = 9,
    WarnOnAliasFillFailure = 16
}
