/*
 * Animation states with explicit codes, from Death at 0 through WeaponSheathe at 6.
 */
namespace Server76.Logic.World.Classes
{
  public enum AnimState
  {
    Death = 0,
    GetUp = 1,
    HitReaction = 2,
    Stagger = 3,
    Block = 4,
    WeaponDraw = 5,
    WeaponSheathe = 6,
  }
}
