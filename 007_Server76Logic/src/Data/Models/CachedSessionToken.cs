/*
 * Stored session token for an account, found by the indexed AccountId, with its login client id,
 * language and UTC expiry time.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class CachedSessionToken
{
    [PrimaryKey, AutoIncrement]
    public uint Id { get; set; }
    [Index]
    public uint AccountId { get; set; }
    public string Token { get; set; }
    public string LoginClientId { get; set; }
    public string Language { get; set; }
    public DateTime ExpiresUtc { get; set; }
}
