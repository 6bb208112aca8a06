/*
 * Player states 0 to 5, with NativeLocal at 0, the default.
 */
namespace Server76.Common.Common;

public enum PlayerState : uint
{
    NativeLocal = 0,
    Raider = 1,
    PvEer = 2,
    TDMer = 3,
    NWOer = 4,
    Unknown = 5
}
