/*
 * Finds concrete ScriptBase subclasses in this assembly by reflection and maps each lowercased
 * class name to its type. Init fills these tables and also records which scripts declare their own
 * OnObjectSpawn, or their own ContactVolume or PollsOnUpdate getter, so later checks are plain set
 * lookups. Every lookup lowercases the incoming name, so matching ignores case.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Server76.Logic.Common;
using Server76.Logic.Papyrus.Scripts;

namespace Server76.Logic.Papyrus;

public static class ScriptCache {
    private static ConcurrentDictionary<string, Type> scriptTypeCache;
    private static HashSet<string> spawnInitScriptNames;
    private static HashSet<string> runtimeWorkScriptNames;

    public static void Init() {
        var scripts = Assembly.GetExecutingAssembly().GetTypes()
            .Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(ScriptBase)))
            .ToList();

        // ToDictionary throws if two script classes have the same name after lowercasing, even
        // when they sit in different namespaces.
        scriptTypeCache =
            new ConcurrentDictionary<string, Type>(scripts.Select(item => (item.Name, item))
                .ToDictionary(item => item.Name.ToLower(), item => item.item));

        // Компилируем скриптовые фичи один раз на ScriptCache.Init — далее проверки превращаются в дешёвый HashSet.Contains.
        spawnInitScriptNames = scripts
            .Where(t => t.GetMethod("OnObjectSpawn")?.DeclaringType != typeof(ScriptBase))
            .Select(t => t.Name.ToLower())
            .ToHashSet();

        // A script counts as having runtime work if either getter is declared below ScriptBase,
        // for example a script that overrides only PollsOnUpdate.
        runtimeWorkScriptNames = scripts
            .Where(t => t.GetProperty("ContactVolume")?.GetMethod?.DeclaringType != typeof(ScriptBase)
                || t.GetProperty("PollsOnUpdate")?.GetMethod?.DeclaringType != typeof(ScriptBase))
            .Select(t => t.Name.ToLower())
            .ToHashSet();
    }

    /// <summary>
    /// Both checks return false until Init has run.
    /// </summary>
    public static bool NeedsSpawnInit(string filteredScriptName) =>
        spawnInitScriptNames != null && spawnInitScriptNames.Contains(filteredScriptName.ToLower());

    public static bool HasRuntimeWork(string filteredScriptName) =>
        runtimeWorkScriptNames != null && runtimeWorkScriptNames.Contains(filteredScriptName.ToLower());

    public static Type Get(string filteredScriptName) {
        if (scriptTypeCache.TryGetValue(filteredScriptName.ToLower(), out Type type)) {
            return type;
        }

        // Unknown names are logged at Debug level and yield null.
        Logging.Write(LogLevel.Debug, "MISSING SCRIPT: {0}", filteredScriptName);
        return null;
    }

    /// <summary>
    /// Does the same lookup as Get without logging, and returns null before Init has run.
    /// </summary>
    public static Type Find(string filteredScriptName) =>
        scriptTypeCache != null && scriptTypeCache.TryGetValue(filteredScriptName.ToLower(), out Type type) ? type : null;
}
