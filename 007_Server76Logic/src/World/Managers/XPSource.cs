/*
 * Experience sources: Other at 0, then Kill at 1 and Quest at 2.
 */
namespace Server76.Logic.World.Managers
{
  public enum XPSource
  {
    Other = 0,
    Kill,
    Quest,
  }
}
