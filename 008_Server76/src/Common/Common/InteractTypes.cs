namespace Server76.Common.Common;

/// <summary>
/// Wire values run 0 to 14 in declaration order; each UnknownN name equals its own value.
/// </summary>
public enum InteractTypes : uint
{
    OpenMenu,
    /// <summary>
    /// Unknown1 is 1 only because it is declared second, so inserting or reordering members
    /// renumbers every later code.
    /// </summary>
    Unknown1,
    BuyItem,
    SellItem,
    CloseMenu,
    Unknown5,
    Unknown6,
    Unknown7,
    SellMaxStack,
    ShowTradeFailUnknown,
    ShowTradeFailItemChange,
    ShowContainerName_GiveReceive,
    ShowContainerName_Give,
    ShowContainerName_Receive,
    Unknown14,

    // Other spellings the callers use: the buy and sell requests, and the trade failures sent
    // back (an item gone or changed, or any other failure).
    PurchaseValue = BuyItem,
    SellValue = SellItem,
    OutOfStock = ShowTradeFailItemChange,
    Failure_VendorProblem = ShowTradeFailItemChange,
    PurchaseFail = ShowTradeFailUnknown,
    Failure_CannotAfford = ShowTradeFailUnknown
}
