namespace Server76.Logic.World.Managers;

/// <summary>
/// Request types a WorkshopNetworkReceiptMessage answers with, for the operations that have a
/// name here. The numbers follow the operation codes WorkshopNetworkReserveItem switches on and
/// the receipts the other handlers send: placing an item answers 100 (PlaceItem), cancelling a
/// placement is 105 and removing an item 106. They are read from this code, not checked against
/// a client.
/// </summary>
public static class WorkshopClientOpBatchWrapper
{
    /// <summary>A pack-in placed from the build menu, answered like a placed item.</summary>
    public const ushort SEND_PLACE_PACKIN_REQUEST = 100;
    /// <summary>Reserved items released after a cancelled placement.</summary>
    public const ushort SEND_CLEAR_RESERVED_ITEMS = 105;
    /// <summary>An item taken out of the camp into the stored list.</summary>
    public const ushort SEND_STORE_ITEM = 106;
}
