using Server76.Logic.ESM.Raw;
using Server76.Logic.ModSupport;

namespace Server76.Logic.MultiNode;

/// <summary>
/// A node's own world plugins, offered to clients as one reserved mod: every plugin is a
/// client-synced file, and their order becomes the client's plugin load order (the sTestFile
/// slots that ModManager.ApplyMods writes).
/// </summary>
public static class NodePluginContent
{
    /// <summary>The reserved mod name; ModManager leaves identical files under it unclaimed.</summary>
    public const string ModName = "S76WorldPlugins";

    private static readonly string[] Extensions = [".esm", ".esp", ".esl"];

    public static ModEntry Create(IReadOnlyList<EsmPlugin> plugins)
    {
        ArgumentNullException.ThrowIfNull(plugins);
        List<string> order = plugins.Select(p => p.Name).ToList();
        ValidateOrder(order);
        return new ModEntry
        {
            ModName = ModName,
            Author = "Server76",
            Description = "World plugins of this node: " + string.Join(", ", order),
            Version = "1.0",
            IsGenerated = true,
            Enabled = true,
            SyncedFiles = plugins.Select(p => new ModSyncFileEntry
            {
                FileName = p.Name,
                SyncWithClient = true,
                CRC = ClientContentTransfer.Crc(p.Path)
            }).ToList(),
            ClientPluginLoadOrder = order,
        };
    }

    /// <summary>
    /// A client load order must fit the sTestFile slots and name each plugin once, as a bare
    /// .esm, .esp or .esl file name.
    /// </summary>
    public static void ValidateOrder(IReadOnlyList<string> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.Count > ModManager.MaxTestFileSlots)
            throw new InvalidDataException($"A client plugin load order holds at most {ModManager.MaxTestFileSlots} plugins, not {order.Count}.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string plugin in order)
        {
            if (string.IsNullOrWhiteSpace(plugin) || plugin != Path.GetFileName(plugin) || plugin.Contains('/') || plugin.Contains('\\')
                || !Extensions.Contains(Path.GetExtension(plugin), StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException($"Client plugin '{plugin}' must be an .esm, .esp or .esl file name.");
            if (!seen.Add(plugin))
                throw new InvalidDataException($"Client plugin '{plugin}' appears twice in the load order.");
        }
    }
}
