/*
 * Ban record for an account: the indexed AccountId, the time of the ban and its reason.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class BannedAccount
{
    [PrimaryKey, AutoIncrement]
    public uint Id { get; set; }
    [Index]
    public uint AccountId { get; set; }
    public DateTime DateBanned { get; set; }
    public string Reason { get; set; }
}
