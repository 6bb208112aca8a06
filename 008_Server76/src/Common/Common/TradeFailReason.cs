/*
 * Trade failure reasons 0 to 2; the aliases map to NoCaps or FailOnServer only.
 */
namespace Server76.Common.Common;

public enum TradeFailReason : uint
{
    NoCaps,
    ExcessiveTrade,
    FailOnServer,

    // Other spellings the callers use.
    INSUFFICIENT_CAPS = NoCaps,
    INSUFFICIENT_RESOURCES = NoCaps,
    INVALID_OFFER = FailOnServer,
    TRADED_ITEM_NO_LONGER_EXISTS = FailOnServer
}
