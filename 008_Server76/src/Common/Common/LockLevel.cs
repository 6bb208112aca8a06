/*
 * Lock levels held in one byte: 0 is unlocked, OpensDoor is 1, the levels from Novice to Master
 * rise in steps of 25, and 250 to 255 name special states.
 */
namespace Server76.Common.Common;

public enum LockLevel : byte
{
    None = 0,
    OpensDoor = 1,
    Novice = 25,
    Advanced = 50,
    Expert = 75,
    Master = 100,
    /// <summary>
    /// A byte enum takes only 0 to 255, so RequiresKey at 255 is the largest value it can hold.
    /// </summary>
    Unknown = 250,
    Barred = 251,
    Chained = 252,
    RequiresTerminal = 253,
    Inaccessible = 254,
    RequiresKey = 255,

    // Other spellings the callers use, by the value each names.
    Unlocked = None,
    NONE = None,
    Non = None,
    NoneUnlocked = None,
    ZeroUnlocked = None,
    set_to_none_ = None,
    Default = None,
    Level1 = OpensDoor,
    Novice1 = Novice,
    Locked_0Novice = Novice,
    Easy = Novice,
    Level50 = Advanced,
    Average = Advanced,
    Level75 = Expert,
    Hard = Expert,
    Level100 = Master,
    VeryHard = Master,
    Invalid = Unknown,
    NotInitialized = Unknown,
    Blocked = Chained,
    Requires_Key = RequiresKey
}
