namespace Server76.Common.Common;

/// <summary>
/// Bits 0 to 21, and the callers' own names from bit 22. Shifts use int literals widened to ulong,
/// which holds only up to bit 30, so the later bits shift 1UL.
/// </summary>
[Flags]
public enum WorkshopPermissions : ulong
{
    /// <summary>
    /// Each member is one permission bit, and any combination is valid.
    /// </summary>
    ACCESS_LOCKED_CONTAINERS = 1 << 0,
    ACCESS_LOCKED_DOORS = 1 << 1,
    ACCESS_LOCKED_TERMINALS = 1 << 2,
    ACCESS_WORKSHOP_INVENTORY_WHEN_BUILDING = 1 << 3,
    ACCESS_WORKSHOP_INVENTORY_WHEN_CRAFTING = 1 << 4,
    ACCESS_WORKSHOP_INVENTORY_IN_TRANSFER_MENU = 1 << 5,
    ACCESS_STORED_ITEMS_FOR_BUILDING = 1 << 6,
    BUILD = 1 << 7,
    LOCK_OWNED = 1 << 8,
    LOCK_UNOWNED = 1 << 9,
    MOVE_OWNED = 1 << 10,
    MOVE_UNOWNED = 1 << 11,
    REPAIR_OWNED = 1 << 12,
    REPAIR_UNOWNED = 1 << 13,
    SCRAP_OWNED = 1 << 14,
    SCRAP_UNOWNED = 1 << 15,
    STORE_OWNED = 1 << 16,
    STORE_UNOWNED = 1 << 17,
    REPLACE_OWNED = 1 << 18,
    REPLACE_UNOWNED = 1 << 19,
    WORKSHOP_AI_ARE_ALLIES = 1 << 20,
    WORKSHOP_TRAPS_ARE_ALLIES = 1 << 21,

    /// <summary>
    /// 4194303 is (1 &lt;&lt; 22) - 1, every bit 0 to 21; the bits from 22 up are not in it.
    /// </summary>
    All_PERMISSIONS = 4194303,

    // Other spellings the callers use, and no permission at all.
    NoAccess = 0,
    Build = BUILD,
    BUILD_ITEMS = BUILD,
    BUILD_ACTORS = BUILD,
    Scrap = SCRAP_OWNED | SCRAP_UNOWNED,
    Repair = REPAIR_OWNED | REPAIR_UNOWNED,
    Position = MOVE_OWNED | MOVE_UNOWNED,
    PickUpItems = STORE_OWNED | STORE_UNOWNED,
    Workshop = ACCESS_WORKSHOP_INVENTORY_WHEN_BUILDING | ACCESS_WORKSHOP_INVENTORY_WHEN_CRAFTING
        | ACCESS_WORKSHOP_INVENTORY_IN_TRANSFER_MENU,

    // Permissions the callers grant that the bits above do not name.
    MoveActor = 1UL << 22,
    PositionPlayer = 1UL << 23,
    VisitLowContainer = 1UL << 24,
    VisitMed = 1UL << 25,
    VisitSafe = 1UL << 26,
    Destroy = 1UL << 27,
    Vendor = 1UL << 28,
    DisarmWiredEnemy = 1UL << 29,
    DisarmWiredAlly = 1UL << 30,
    DisarmNonHostiles = 1UL << 31,
    DisarmHostiles = 1UL << 32,
    CreateWiring = 1UL << 33,
    DestroyWiring = 1UL << 34,
    UsePowerLinks = 1UL << 35,
    SelectWorldObjects = 1UL << 36,
    ITEMS = 1UL << 37,
    ACTORS = 1UL << 38,
    WALLS_AND_FLOORS = 1UL << 39,
    WIRE = 1UL << 40,
    DECOR = 1UL << 41,
    ADVANCED = 1UL << 42
}
