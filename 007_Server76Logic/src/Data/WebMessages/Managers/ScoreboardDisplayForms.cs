using System.Text.Json;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Models;
using Server76.Logic.ESM.Raw;

namespace Server76.Logic.Data.WebMessages.Managers;

internal static class ScoreboardDisplayForms
{
    /// <summary>
    /// Depth-first: a file's masters are added before the file, so masters always precede their
    /// dependents. The case-insensitive visiting set drops repeats and cycles. Blank names, names
    /// with path parts and missing files are skipped.
    /// </summary>
    internal static IReadOnlyList<string> ClientOrder(string gameDirectory)
    {
        var order = new List<string>();
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Load(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || !visiting.Add(name))
                return;
            var path = Path.Combine(gameDirectory, "Data", name);
            if (!File.Exists(path))
                return;
            foreach (var master in EsmReader.ReadHeaderOnly(path).Masters)
                Load(master);
            order.Add(name);
        }

        Load("SeventySix.esm");
        var ini = new INIHelper(Path.Combine(gameDirectory, "Fallout76.ini"));
        // Only sTestFile1 to sTestFile10 in [General] are read, after the base file.
        for (var i = 1; i <= 10; i++)
            Load(ini.Read($"sTestFile{i}", "General"));
        return order;
    }

    internal static uint RuntimeId(
        uint rawId,
        IReadOnlyList<string> masters,
        string plugin,
        IReadOnlyList<string> order)
    {
        // The top byte indexes this file's own masters; past the list it means the plugin itself.
        // With one master, 0x01001234 resolves to the plugin, and at order index 2 it becomes
        // 0x02001234. A file missing from the order gives 0.
        var index = (int)(rawId >>> 24);
        var file = index < masters.Count ? masters[index] : plugin;
        for (var i = 0; i < order.Count; i++)
            if (string.Equals(order[i], file, StringComparison.OrdinalIgnoreCase))
                return (rawId & 0xFFFFFFu) | ((uint)i << 24);
        return 0;
    }
}
