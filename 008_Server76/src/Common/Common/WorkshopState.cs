namespace Server76.Common.Common;

/// <summary>
/// Blocked is 0, so an unset state reads as Blocked; Unknown is 12.
/// </summary>
public enum WorkshopState : uint
{
    Blocked,
    Unowned,
    Owned,
    Contested,
    Claimable,
    Claiming,
    Claimed,
    QuickplayContested,
    QuickplayClaiming,
    QuickplayClaimed,
    PublicContested,
    PublicClaiming,
    Unknown,

    // Other spellings the callers use. The flag status (two bits) takes the first four values;
    // a workshop held by a player is Claimed, and the setup states are Unowned, Claiming, Claimed.
    NoState = Blocked,
    Enemies = Blocked,
    UNOWNED = Unowned,
    UNCLAIMED = Unowned,
    Unclaimed = Unowned,
    NEUTRAL = Unowned,
    No_BlueprintSelected = Unowned,
    WORKSHOP_AVAILABLE = Unowned,
    Uncontested = Unowned,
    default_Workshop = Unowned,
    PUBLIC_HUB = Unowned,
    FullySimulating = Unowned,
    OWNED = Owned,
    CONTESTED = Contested,
    BEING_FORTIFIED = Contested,
    FreeToClaim = Claimable,
    OPEN = Claimable,
    Neutral = Claimable,
    CapturingWorkshop = Claiming,
    default_manipulation = Claiming,
    FORTIFIED = Claimed,
    OwnedOwnerOffline = Claimed,
    ClaimedPeaceful = Claimed,
    WORKSHOP_SETTLED_BY_PLAYER = Claimed,
    CONTROLLED = Claimed,
    default_display = Claimed,
    CAMP = Claimed
}
