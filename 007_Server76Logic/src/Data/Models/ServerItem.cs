/*
 * Server list entry with a name, an address and a port that defaults to 2102; ToString shows it as
 * "name (address:port)".
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class ServerItem
{
    [PrimaryKey, AutoIncrement]
    public uint Id { get; set; }
    public string ServerName { get; set; }
    public string ServerAddress { get; set; }
    public ushort ServerPort { get; set; } = 2102;

    public override string ToString() => $"{ServerName} ({ServerAddress}:{ServerPort})";
}
