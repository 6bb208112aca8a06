/*
 * Card ranks are stored zero-based, so Rank1 is 0 and Rank3 is 2.
 */
namespace Server76.Logic.World.Structs
{
  public enum PerkCardRank
  {
    Rank1 = 0,
    Rank2 = 1,
    Rank3 = 2,
  }
}
