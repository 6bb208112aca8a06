namespace Server76.Common.Common;

/// <summary>
/// NoCaps is 0, so an unset reason reads as NoCaps.
/// </summary>
public enum TradeFailReason : uint
{
    NoCaps,
    ExcessiveTrade,
    FailOnServer
}
