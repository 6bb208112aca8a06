/*
 * Sound categories with explicit codes, from Melee at 0 to Explosion at 5.
 */
using System;

namespace Server76.Logic.World.Managers
{
  [Flags]
  public enum SoundTypes
  {
    Melee = 0,
    WeaponDischarge = 1,
    Walking = 2,
    Running = 3,
    Sneaking = 4,
    Explosion = 5,
  }
}
