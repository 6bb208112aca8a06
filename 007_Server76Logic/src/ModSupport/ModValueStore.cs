/*
 * Keeps each mod's small key/value data in memory and moves it to and from saved state. Writes go
 * through Set and Remove, which check keys, apply a per-mod key cap and raise Dirty. ToEntries
 * copies the maps out for saving. LoadFrom rebuilds them from saved entries and passes every value
 * through Normalize, so loaded data is limited to strings, bools, doubles, string-keyed maps and
 * lists. Each instance method does its map work under the one gate lock, so the maps stay
 * consistent when methods run concurrently.
 */
using System.Collections;
using System.Text.Json;

using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;

namespace Server76.Logic.ModSupport
{
    /// <summary>
    /// Per-mod value store held in server memory. Each mod has its own flat key -> value map, so one
    /// mod's keys never see another's. ToEntries()/LoadFrom() move the maps in and out of saved state
    /// as ModStateEntry records.
    /// All operations are guarded by one coarse lock.
    /// </summary>
    public sealed class ModValueStore
    {
        /// <summary>
        /// Set refuses a new key once a mod holds this many, but it still overwrites an existing
        /// key. LoadFrom keeps only the first 512 keys of each entry whose values normalize to
        /// non-null.
        /// </summary>
        public const int MaxKeysPerMod = 512;
        /// <summary>
        /// Only Set checks this limit; a longer key is logged and refused.
        /// </summary>
        public const int MaxKeyLength = 128;

        /// <summary>
        /// Normalize and FromJson treat the top value as depth 0 and return null past depth 8, so
        /// nine levels of nesting survive.
        /// </summary>
        private const int MaxValueDepth = 8;

        /// <summary>
        /// Mod names are compared ignoring case, so "ModA" and "moda" share one map. Each inner map
        /// compares keys ordinally, so the case of a key matters.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> byMod =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        private readonly object gate = new object();

        /// <summary>True once anything changed since the last ToEntries(clearDirty:true) or LoadFrom.</summary>
        public bool Dirty { get; private set; }

        /// <summary>
        /// Returns null when mod or key is empty, the mod has no map, or the key is absent. Set
        /// turns a null write into Remove, so a null result never means a stored null.
        /// </summary>
        public object Get(string mod, string key)
        {
            if (string.IsNullOrEmpty(mod) || string.IsNullOrEmpty(key))
                return null;
            lock (gate)
            {
                return byMod.TryGetValue(mod, out var values) && values.TryGetValue(key, out var value)
                    ? value
                    : null;
            }
        }

        public bool Has(string mod, string key)
        {
            if (string.IsNullOrEmpty(mod) || string.IsNullOrEmpty(key))
                return false;
            lock (gate)
                return byMod.TryGetValue(mod, out var values) && values.ContainsKey(key);
        }

        /// <summary>Store a value under a mod's key. A null value deletes the key (same as Remove).
        /// False when the key is invalid or the mod is at its key cap - the write is then dropped.</summary>
        public bool Set(string mod, string key, object value)
        {
            if (string.IsNullOrEmpty(mod))
                return false;
            // Validation runs before taking the lock. An empty mod name fails silently, while a
            // bad key is logged.
            if (string.IsNullOrEmpty(key) || key.Length > MaxKeyLength)
            {
                Logging.Write(LogLevel.WARNING, "Mod [{0}]: value key must be 1..{1} characters - write ignored.", mod, MaxKeyLength);
                return false;
            }
            // A null write is a delete, which is why no stored value is ever null.
            if (value == null)
                return Remove(mod, key);

            lock (gate)
            {
                // The map is created before the cap check, but a new map has zero keys and so
                // always passes it.
                if (!byMod.TryGetValue(mod, out var values))
                    byMod[mod] = values = new Dictionary<string, object>(StringComparer.Ordinal);

                // With 512 keys stored, Set(mod, "newKey", 1) is refused, while overwriting an
                // existing key returns true because the count does not grow.
                if (values.Count >= MaxKeysPerMod && !values.ContainsKey(key))
                {
                    Logging.Write(LogLevel.WARNING, "Mod [{0}]: value key limit ({1}) reached - '{2}' not stored.", mod, MaxKeysPerMod, key);
                    return false;
                }

                // The value is stored as passed; only LoadFrom runs values through Normalize.
                values[key] = value;
                Dirty = true;
            }
            return true;
        }

        public bool Remove(string mod, string key)
        {
            if (string.IsNullOrEmpty(mod) || string.IsNullOrEmpty(key))
                return false;
            lock (gate)
            {
                // Nothing removed means false is returned and Dirty is left untouched.
                if (!byMod.TryGetValue(mod, out var values) || !values.Remove(key))
                    return false;
                // Dropping an emptied map keeps byMod free of empty entries. A later Set recreates
                // the map, and Keys takes its not-found path.
                if (values.Count == 0)
                    byMod.Remove(mod);
                Dirty = true;
                return true;
            }
        }

        public string[] Keys(string mod)
        {
            if (string.IsNullOrEmpty(mod))
                return Array.Empty<string>();
            lock (gate)
            {
                if (!byMod.TryGetValue(mod, out var values))
                    return Array.Empty<string>();
                // The keys are copied into a fresh array inside the lock, so callers can walk the
                // result while other calls write.
                var keys = new string[values.Count];
                values.Keys.CopyTo(keys, 0);
                return keys;
            }
        }

        /// <summary>Forget everything.</summary>
        public void Clear()
        {
            lock (gate)
            {
                // Clearing an already empty store leaves Dirty as it was.
                if (byMod.Count == 0)
                    return;
                byMod.Clear();
                Dirty = true;
            }
        }

        /// <summary>Snapshot-able view - shallow copies of each non-empty mod dictionary. clearDirty resets
        /// the change flag.</summary>
        public List<ModStateEntry> ToEntries(bool clearDirty = false)
        {
            lock (gate)
            {
                var entries = new List<ModStateEntry>(byMod.Count);
                // Each inner map is copied, so later Set or Remove calls do not change the
                // returned entries. The value objects themselves are shared, not copied.
                foreach (var (mod, values) in byMod)
                    if (values.Count > 0)
                        entries.Add(new ModStateEntry
                        {
                            Mod = mod,
                            Values = new Dictionary<string, object>(values, StringComparer.Ordinal)
                        });
                // Because the reset happens under the same lock as the copy, no write can land
                // between the snapshot and the reset and be lost from Dirty.
                if (clearDirty)
                    Dirty = false;
                return entries;
            }
        }

        /// <summary>Wholesale replace from saved entries. Loaded values pass back through Normalize, and
        /// the per-mod key cap applies the same way Set does.</summary>
        public void LoadFrom(IEnumerable<ModStateEntry> entries)
        {
            lock (gate)
            {
                // Existing data is dropped first, so only what the entries supply remains; a null
                // sequence simply empties the store.
                byMod.Clear();
                foreach (var entry in entries ?? Array.Empty<ModStateEntry>())
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.Mod) || entry.Values == null)
                        continue;
                    var restored = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var (key, raw) in entry.Values)
                    {
                        // The cap counts only kept values, so keys whose value normalizes to null
                        // use up no slots.
                        if (string.IsNullOrEmpty(key) || restored.Count >= MaxKeysPerMod)
                            continue;
                        var normalized = Normalize(raw);
                        if (normalized != null)
                            restored[key] = normalized;
                    }
                    // An entry with no surviving values creates no map. Two entries whose mod
                    // names differ only in case share one slot, and the later entry replaces the
                    // earlier.
                    if (restored.Count > 0)
                        byMod[entry.Mod] = restored;
                }
                // Dirty is cleared even when entries or values were dropped during the load.
                Dirty = false;
            }
        }

        /// <summary>Bring an arbitrary value down to the safe set: null, string, bool,
        /// double, string-keyed dictionary, list. Containers recurse up to MaxValueDepth; whatever can't
        /// be represented becomes null (dropped from dictionaries).</summary>
        public static object Normalize(object value, int depth = 0)
        {
            // Past MaxValueDepth the whole subtree collapses to null.
            if (value == null || depth > MaxValueDepth)
                return null;

            switch (value)
            {
                case string s:
                    return s;
                case bool:
                case double:
                    return value;
                // Every numeric type is widened to double, so int 42 becomes 42.0 and float 1.5f
                // becomes 1.5.
                case float f:
                    return (double)f;
                case decimal dec:
                    return (double)dec;
                case sbyte:
                case byte:
                case short:
                case ushort:
                case int:
                case uint:
                case long:
                case ulong:
                    return Convert.ToDouble(value);
                // A DateTime becomes its round-trip ISO 8601 text and is read back later as a
                // string.
                case DateTime dt:
                    return dt.ToString("o");
                // JsonElement values, which System.Text.Json produces when deserializing into
                // object, are converted by FromJson at the same depth.
                case JsonElement json:
                    return FromJson(json, depth);
            }

            // String-keyed dictionaries before the non-generic IDictionary case, and both before the
            // IEnumerable case below, so maps stay maps.
            if (value is IDictionary<string, object> objectMap)
            {
                var copy = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var (key, inner) in objectMap)
                {
                    // Entries that normalize to null, including ones nested too deep, are left out
                    // of the copy.
                    var normalized = Normalize(inner, depth + 1);
                    if (normalized != null)
                        copy[key] = normalized;
                }
                return copy;
            }

            if (value is IDictionary map)
            {
                var copy = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (DictionaryEntry entry in map)
                {
                    // Non-string keys become text through ToString. Null or empty keys are
                    // skipped, and keys that produce the same text keep the last value.
                    var key = entry.Key?.ToString();
                    if (string.IsNullOrEmpty(key))
                        continue;
                    var normalized = Normalize(entry.Value, depth + 1);
                    if (normalized != null)
                        copy[key] = normalized;
                }
                return copy;
            }

            // Strings are handled by the switch above, so only real sequences reach this point.
            if (value is IEnumerable sequence)
            {
                var copy = new List<object>();
                // Unlike the map cases, list items that normalize to null are kept as null
                // entries, so positions stay aligned.
                foreach (var item in sequence)
                    copy.Add(Normalize(item, depth + 1));
                return copy;
            }

            // Any other object type cannot be represented and is dropped.
            return null;
        }

        /// <summary>
        /// Mirrors Normalize for parsed JSON. Numbers come back as double, and JSON null and other
        /// kinds become null. Arrays keep null items, while objects drop null properties.
        /// </summary>
        private static object FromJson(JsonElement element, int depth)
        {
            // FromJson recurses into itself rather than back through Normalize, so it repeats the
            // depth check.
            if (depth > MaxValueDepth)
                return null;

            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // GetDouble reads any JSON number, so 3 and 3.0 both come out as 3.0.
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in element.EnumerateArray())
                        list.Add(FromJson(item, depth + 1));
                    return list;
                case JsonValueKind.Object:
                    var map = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var prop in element.EnumerateObject())
                    {
                        var normalized = FromJson(prop.Value, depth + 1);
                        if (normalized != null)
                            map[prop.Name] = normalized;
                    }
                    return map;
                default:
                    return null;
            }
        }
    }
}
