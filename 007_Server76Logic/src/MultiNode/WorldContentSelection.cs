namespace Server76.Logic.MultiNode;

/// <summary>
/// The x-s76-installed-worlds header: the worlds whose content a client has installed, as
/// comma-separated "worldId:instanceId" pairs. An empty value means none.
/// </summary>
public static class WorldContentSelection
{
    public static IReadOnlyDictionary<int, Guid> Decode(string encoded)
    {
        var worlds = new Dictionary<int, Guid>();
        foreach (string pair in (encoded ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = pair.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int worldId) || worldId < 1
                || !Guid.TryParse(parts[1], out Guid instance) || instance == Guid.Empty || !worlds.TryAdd(worldId, instance))
                throw new ArgumentException("Invalid installed worlds.");
        }
        return worlds;
    }
}
