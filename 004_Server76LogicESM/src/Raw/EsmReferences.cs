using System;

namespace Server76.Logic.ESM.Raw;

/// <summary>
/// Optional cross-plugin name resolver, wired up by the layer that owns the loaded plugins.
/// It takes an ALREADY-GLOBAL FormID (convert the raw plugin-local id at the call site,
/// where the plugin's master list is in hand) and returns the EditorID string.
///
/// Returns null (not throws) when nothing is wired, the id is 0, or the resolver fails -
/// callers keep their own fallback (usually the hex string / raw id).
/// </summary>
public static class EsmReferences
{
    /// <summary>
    /// One resolver serves the whole process. Assigning null turns resolution off.
    /// </summary>
    public static Func<uint, string> Resolver;

    public static bool IsLoaded => Resolver != null;

    public static string Resolve(uint formId)
    {
        if (formId == 0) return null;
        // Exceptions thrown by the resolver are swallowed and returned as null.
        try { return Resolver?.Invoke(formId); } catch { return null; }
    }
}
