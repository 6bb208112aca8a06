/*
 * Byte card states start at 1, so a zero byte names neither state.
 */
namespace Server76.Logic.World.Structs
{
  public enum PerkCardState : byte
  {
    Inventory = 1,
    Equipped = 2,
  }
}
