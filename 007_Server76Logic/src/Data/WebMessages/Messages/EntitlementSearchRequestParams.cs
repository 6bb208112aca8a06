/*
 * Parameter type for an entitlement search; it declares no members, so its instances carry no
 * data.
 */
namespace Server76.Logic.Data.WebMessages.Messages
{
    public class EntitlementSearchRequestParams
    {
    }
}
