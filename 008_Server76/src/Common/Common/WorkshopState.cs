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
    Unknown
}
