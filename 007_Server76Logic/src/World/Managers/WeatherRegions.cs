/*
 * Weather regions as uint codes 0x20 to 0x2B; the last three are named only by their hex codes.
 */
namespace Server76.Logic.World.Managers
{
  public enum WeatherRegions : uint
  {
    Forest = 0x20,
    SavageDivide = 0x21,
    CranberryBog = 0x22,
    ToxicValley = 0x23,
    Mire = 0x24,
    AshHeap = 0x25,
    NukeZone1 = 0x26,
    NukeZone2 = 0x27,
    NukeZone3 = 0x28,
    Unknown29 = 0x29,
    Unknown2A = 0x2A,
    Unknown2B = 0x2B,
  }
}
