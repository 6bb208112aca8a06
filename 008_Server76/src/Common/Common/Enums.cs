/*
 * Shared enums for faction bit flags, fast-travel denial reasons, group combat reactions, flight
 * states and gun states. Most add alias members that reuse an existing value, so an alias and its
 * target are the same number and compare equal.
 */
namespace Server76.Common.Common;

/// <summary>
/// Each member is its own bit, so values combine with bitwise OR; for example TrackCrime | Vendor
/// is 64 + 16384 = 16448.
/// </summary>
[System.Flags]
public enum FactionFlags
{
    HiddenFromNPC = 1 << 0,
    SpecialCombat = 1 << 1,
    Unknown3 = 1 << 2,
    Unknown4 = 1 << 3,
    Unknown5 = 1 << 4,
    Unknown6 = 1 << 5,
    TrackCrime = 1 << 6,
    IgnoreCrimesMurder = 1 << 7,
    IgnoreCrimesAssault = 1 << 8,
    IgnoreCrimesStealing = 1 << 9,
    IgnoreCrimesTrespass = 1 << 10,
    DoNotReportCrimesAgainstMembers = 1 << 11,
    CrimeGoldUseDefaults = 1 << 12,
    IgnoreCrimesPickpocket = 1 << 13,
    Vendor = 1 << 14,
    CanBeOwner = 1 << 15,
    IgnoreCrimesWerewolfUnused = 1 << 16
}

/// <summary>
/// The values 9 and 11 have no name, so casting either number gives a value that matches no member.
/// </summary>
public enum FastTravelDenyReasons : uint
{
    CannotTravelAtThistime = 0,
    NotDiscovered = 1,
    GuardsPursuing = 2,
    GotDamaged = 3,
    UnavailFromLocation = 4,
    Overencumbered = 5,
    JumpingOrFalling = 6,
    CannotTravelToUnownedWorkshops = 7,
    CannotTravelToLocation = 8,
    CannotTravelFromLocation = 10,
    CannotTravelToRestrictedArea = 12,
    CannotTravelToPlayer = 13,
    TooCloseToTravel = 14,
    InCharacterCreation = 15,
    NotEnoughCaps = 16,
    CantTravelIntoBlastZones = 17,
    DenialGameState = 18,

    // Other spellings the callers use.
    CantFastTravelFromLocation = CannotTravelFromLocation,
    LocationIsUnavailable = CannotTravelToLocation,
    PlayerIsHit = GotDamaged,
    InCharGen = InCharacterCreation,
    NeedMoreMoney = NotEnoughCaps,
    BlastZone = CantTravelIntoBlastZones
}

public enum GroupCombatReaction
{
    Neutral = 0,
    Enemy = 1,
    Ally = 2,
    Friend = 3,

    // Other spellings the callers use; DislikeAlly is its own reaction, counted with Ally.
    Hostile = Enemy,
    Friendly = Friend,
    DislikeAlly = 4
}

public enum FlyState : uint
{
    None = 0,
    TakeOff = 1,
    Cruising = 2,
    Hovering = 3,
    Landing = 4,
    Perching = 5,
    Action = 6,

    // Other spellings the callers use.
    Off = None,
    Ground = None,
    Grounded = None,
    Landed = None,
    Takeoff = TakeOff,
    Ascending = Cruising,
    Fly = Cruising,
    Flying = Cruising,
    FlyingCruise = Cruising,
    FlyingAway = Cruising,
    FlyAwayToDoor = Cruising,
    Hover = Hovering,
    Until_Suspend = Hovering,
}

public enum GunState : uint
{
    None = 0,
    Relaxed = 1,
    Down = 2,
    Alert = 3,
    Reloading = 4,
    Ready = 5,
    Sighted = 6,
    Firing = 7,
    FiringSighted = 8,

    // Other spellings the callers use; FireSpin (a spinning-up barrel) is a state of its own.
    Idle = Relaxed,
    GunState_Down = Down,
    DrawWeaponStance = Ready,
    ToggleOn = Ready,
    FirstPersonAiming = Sighted,
    GunState_Fire = Firing,
    Shoot = Firing,
    EnhancedShoot = FiringSighted,
    FireSpin = 9,
};
