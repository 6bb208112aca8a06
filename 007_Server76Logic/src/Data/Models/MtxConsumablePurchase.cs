/*
 * Purchase record for an account and player that holds a receipt string and the granted rewards as
 * JSON text.
 */
using Server76.Common.Storage;
namespace Server76.Logic.Data.Models;
[PlayerDBOnly] public class MtxConsumablePurchase
{
    [PrimaryKey, AutoIncrement] public uint Id { get; set; }
    [Index] public uint AccountId { get; set; }
    public uint PlayerId { get; set; }
    public string Receipt { get; set; }
    public string GrantsJson { get; set; }
}
