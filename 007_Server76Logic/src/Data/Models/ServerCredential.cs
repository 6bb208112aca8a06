/*
 * Password row for a server, found through the indexed ServerId.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class ServerCredential
{
    [PrimaryKey, AutoIncrement]
    public uint Id { get; set; }
    [Index]
    public uint ServerId { get; set; }
    public string Password { get; set; }
}
