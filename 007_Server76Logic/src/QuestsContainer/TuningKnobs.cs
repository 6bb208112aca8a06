using System;
using System.Collections.Generic;
using System.IO;
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Tuning values of a quest, read from ServerData/Tuning/Quests/&lt;name&gt;.json, a flat JSON
/// object of numbers. A missing or unreadable file gives no values, so the callers' defaults apply.
/// </summary>
public static class TuningKnobs
{
    public static IReadOnlyDictionary<string, float> Quests(string name)
    {
        string path = Path.Combine(Settings.Instance?.ServerDataPath ?? ".", "Tuning", "Quests", name + ".json");
        if (!File.Exists(path))
            return new Dictionary<string, float>();
        try
        {
            return Json.Deserialize<Dictionary<string, float>>(File.ReadAllText(path)) ?? new Dictionary<string, float>();
        }
        catch (Exception e)
        {
            Logging.Write(LogLevel.Warning, "TuningKnobs: {0} could not be read: {1}", path, e.Message);
            return new Dictionary<string, float>();
        }
    }
}
