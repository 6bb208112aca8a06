/*
 * Stored account row with an auto-numbered Id, login name and password fields, display name, admin
 * flag, role and two Guid identifiers.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class Account
{
    [PrimaryKey, AutoIncrement]
    public uint Id { get; set; }
    public string DisplayName { get; set; }
    public bool IsAdmin { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public Guid SubscriptionId { get; set; }
    public Guid MasterUidAndBuid { get; set; }
    public string Role { get; set; }
}
