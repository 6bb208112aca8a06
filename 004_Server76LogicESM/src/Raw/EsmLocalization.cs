using System;

namespace Server76.Logic.ESM.Raw
{
    /// <summary>
    /// Host-injected string-ID lookup for localized ESM string fields.
    /// </summary>
    public static class EsmLocalization
    {
        /// <summary>id -> text, or null if absent.</summary>
        public static Func<uint, string> Resolver;

        /// <summary>True once a <see cref="Resolver"/> has been injected.</summary>
        public static bool IsLoaded => Resolver != null;

        /// <summary>
        /// Resolve a string id via the injected resolver. Returns <c>null</c>
        /// when no resolver is set, the id is absent, or the resolver throws.
        /// </summary>
        public static string Resolve(uint id)
        {
            // Any exception from the host resolver is swallowed and returned as null, the same as
            // a missing ID.
            try { return Resolver?.Invoke(id); }
            catch { return null; }
        }
    }
}
