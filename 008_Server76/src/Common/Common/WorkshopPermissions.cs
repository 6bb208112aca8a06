namespace Server76.Common.Common;

/// <summary>
/// Bits 0 to 21. Shifts use int literals widened to ulong, which holds only up to bit 30.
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
    /// 4194303 is (1 &lt;&lt; 22) - 1, every named bit 0 to 21, and must grow with any new bit.
    /// </summary>
    All_PERMISSIONS = 4194303
}
