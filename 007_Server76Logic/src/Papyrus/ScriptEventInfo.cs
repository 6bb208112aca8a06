using System.Collections.Concurrent;
using Server76.Logic.ESM.Raw;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus;

/// <summary>
/// Everything we recovered from one Papyrus script's compiled .pex + its parent chain.
/// </summary>
public sealed class ScriptEventInfo
{
    /// <summary>The pex was found and parsed.</summary>
    public bool Parsed;

    /// <summary>The script defines a periodic event or calls one of the
    /// update/timer registrar functions.</summary>
    public bool NeedsUpdate;

    /// <summary>Defines OnHit or a trigger event.</summary>
    public bool HasContactEvent;

    /// <summary>
    /// Unparsed scripts, including Unknown, are never passive. A parsed script with only OnActivate
    /// is passive.
    /// </summary>
    public bool IsPassive => Parsed && !NeedsUpdate && !HasContactEvent;

    /// <summary>
    /// Holds every function name found in the script and its parents, not only engine events.
    /// </summary>
    public HashSet<string> Events = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared by all blank names; Parsed stays false.
    /// </summary>
    public static readonly ScriptEventInfo Unknown = new();
}

/// <summary>
/// Which Papyrus events a script can receive, recovered from the script's compiled
/// bytecode and walked up the declared parent chain. Results are cached per script name.
/// </summary>
public static class PapyrusEventCatalog
{
    /// <summary>
    /// Keyed ignoring case, and entries are never evicted.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ScriptEventInfo> cache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Analyse a script by its full name. Empty names return the shared
    /// unparsed result.</summary>
    public static ScriptEventInfo For(string scriptName)
    {
        if (string.IsNullOrWhiteSpace(scriptName)) return ScriptEventInfo.Unknown;
        // GetOrAdd may run Build more than once for the same name under contention; only one
        // result is kept.
        return cache.GetOrAdd(scriptName, Build);
    }

    /// <summary>Parse the script and its parents; logs when no pex could be parsed.</summary>
    private static ScriptEventInfo Build(string scriptName)
    {
        // With no ESM service, Collect returns at once and the script counts as unparsed.
        var esm = ServiceHost.GetService<ESMService>(true, false);
        var info = new ScriptEventInfo();
        try
        {
            // On an exception, whatever was merged before it is kept, so a partial result can
            // still be Parsed.
            Collect(esm, scriptName, info, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0);
        }
        catch (Exception ex)
        {
            Common.Logging.Write(Common.LogLevel.Debug,
                "PapyrusEventCatalog: {0} analysis failed: {1}", scriptName, ex.Message);
        }

        if (!info.Parsed)
            Common.Logging.Write(Common.LogLevel.Debug, "PapyrusEventCatalog: no PEX for {0} (treated non-passive)", scriptName);
        return info;
    }

    /// <summary>Walk the object and its parent chain, merging every object's function
    /// names and flags.</summary>
    private static void Collect(ESMService esm, string name, ScriptEventInfo info, HashSet<string> visited, int depth)
    {
        // Stops at depth 17, so the script plus at most 16 ancestors are read; visited stops
        // parent cycles.
        if (esm == null || string.IsNullOrWhiteSpace(name) || depth > 16 || !visited.Add(name))
            return;

        var pex = esm.LoadScriptPex(name);
        // If the named script's own pex is missing, its parents are never read and Parsed stays
        // false.
        if (pex == null) return;
        var file = PexFile.Parse(pex);
        if (file.Objects.Count == 0) return;
        // Set only when a pex yields objects; an empty one counts as unparsed.
        info.Parsed = true;

        foreach (var obj in file.Objects)
        {
            foreach (var state in obj.States)
            {
                foreach (var fn in state.Functions)
                {
                    if (string.IsNullOrEmpty(fn.Name)) continue;
                    info.Events.Add(fn.Name);
                    if (PapyrusEvents.PeriodicEvents.Contains(fn.Name)) info.NeedsUpdate = true;
                    if (PapyrusEvents.ContactEvents.Contains(fn.Name)) info.HasContactEvent = true;

                    // A registrar call anywhere in the body also means the script can be driven by an update.
                    if (!info.NeedsUpdate)
                    {
                        foreach (var ins in fn.Code)
                        {
                            // Only call instructions are checked; the called function's name
                            // appears among their identifier arguments.
                            if (ins.Op != "callmethod" && ins.Op != "callstatic") continue;
                            if (!MentionsRegistrar(ins)) continue;
                            info.NeedsUpdate = true;
                            break;
                        }
                    }
                }
            }

            // Ancestors merge into the same info, so an inherited OnTimer or OnHit also marks this
            // script.
            if (!string.IsNullOrEmpty(obj.Parent))
                Collect(esm, obj.Parent, info, visited, depth + 1);
        }
    }

    /// <summary>True when any identifier argument of the call names an update registrar.</summary>
    private static bool MentionsRegistrar(PexInstruction ins)
    {
        foreach (var a in ins.Args)
        {
            if (a.IsIdent && PapyrusEvents.UpdateRegistrars.Contains(a.Ident))
                return true;
        }

        return false;
    }
}
