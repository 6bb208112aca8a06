/*
 * Names quest categories with implicit values from zero, so default(QuestType) is None.
 */
namespace Server76.Logic.World.Classes
{
  public enum QuestType
  {
    None,
    Primary,
    Secondary,
    SideQuest,
    Server,
    Daily,
    PublicEvent,
    Miscellaneous,
    Event,
    DailyOps,
    Expedition,
    Module,
  }
}
