/*
 * Build request codes as int; only 99 and 119 are named.
 */
namespace Server76.Common.Common;

public enum WorkshopReceipt_RequestType : int
{
    Request_Build = 99,
    Request_Build2 = 119
}
