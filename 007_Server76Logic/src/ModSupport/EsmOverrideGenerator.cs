/*
 * Builds one plugin file from per-mod JSON definitions. Generate reads each definition in
 * case-insensitive mod-name order, picks which allowed masters are referenced, and hashes the
 * inputs together with master sizes and timestamps. It returns early when the meta file already
 * holds the same generator version and hash. Otherwise BuildRecords rebuilds overridden master
 * records, adds new or cloned records, then runs patches over everything built, and ComposePlugin
 * writes a TES4 header followed by top-level GRUP blocks. Subrecords move between ParseSubrecords,
 * ApplyEdit and SerializeSubrecords as ordered lists of Sub.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Raw;

namespace Server76.Logic.ModSupport
{
    /// <summary>
    /// Generates a real <c>.esm</c> out of the mods' <see cref="EsmDefinition"/> files (JSON at
    /// <c>&lt;Mod&gt;/GeneratedJson/*.json</c>, schema in <see cref="EsmDefinition"/>). The plugin is
    /// deterministic: per edited record, every definition's edits are applied in mod-name order,
    /// so a later mod's edit wins.<para/>
    ///
    /// The output is cached next to a meta file (cache key = generator version + hash over all
    /// input definitions + master sizes and last write times), so master file changes also
    /// invalidate. When inputs vanish or become invalid, the previously built <c>Server76Mods.esm</c>
    /// remains in place.
    /// </summary>
    public static class EsmOverrideGenerator
    {
        /// <summary>Mod name under which the client shows the generated plugin.</summary>
        public const string GeneratedModName = "GeneratedEsm";

        /// <summary>File name of the generated plugin inside the generator's output directory.</summary>
        public const string GeneratedEsmFileName = "Server76Mods.esm";

        /// <summary>
        /// Written next to the plugin; Generate compares its GeneratorVersion and Hash to decide
        /// whether a rebuild is needed.
        /// </summary>
        private const string MetaFileName = "Server76Mods.esm.meta.json";
        /// <summary>
        /// Fed into both the input hash and the meta file, so raising it forces a rebuild even when
        /// no definition or master changed.
        /// </summary>
        internal const int GeneratorVersion = 4;
        /// <summary>
        /// Written into the TES4 header and into bytes 20-21 of every brand-new record header;
        /// override and cloned records keep the form version of their source header.
        /// </summary>
        private const ushort DefaultFormVersion = 184;
        /// <summary>
        /// Order here fixes the MAST order and therefore each master's load-order index; the first
        /// entry is the default wherever a definition leaves Master unset. New records get index
        /// masters.Count, so with both masters in use the plugin's own slot is 0x02.
        /// </summary>
        private static readonly string[] AllowedMasters = { "SeventySix.esm", "NW.esm" };

        /// <summary>
        /// Record types that only occur nested inside groups (WRLD/CELL persistents, refs, dialogue)
        /// but have their own top-level group type. They are excluded from this generator: patching a
        /// top-level copy would orphan the nested records carrying real data, so such definitions are
        /// rejected at validation with a clear log line.
        /// </summary>
        private static readonly HashSet<string> NestedOnlyTypes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "CELL", "WRLD", "REFR", "ACHR", "LAND", "NAVM",
            "INFO", "PGRE", "PHZD", "PMIS", "PARW", "PBAR", "PBEA", "PCON", "PFLA"
        };

        /// <summary>
        /// One subrecord: Sig is the FourCC-packed signature and Data the payload without its
        /// 6-byte header. Lists of Sub keep file order, which Occurrence indexes and insert
        /// positions depend on.
        /// </summary>
        private sealed class Sub
        {
            public uint Sig;
            public byte[] Data;
        }

        private sealed class BuiltRecord
        {
            /// <summary>
            /// Always stored uppercased; ComposePlugin groups by it and ApplyPatches matches patch
            /// signatures against it.
            /// </summary>
            public string Signature;
            public uint FormId;
            public byte[] Header; // full record header (data size patched whenever the body is rebuilt)
            public byte[] Body;   // serialized subrecords
        }

        /// <summary>
        /// Sources is written for information only; the up-to-date check compares just
        /// GeneratorVersion and Hash.
        /// </summary>
        public sealed class MetaFile
        {
            public int GeneratorVersion { get; set; }
            public string Hash { get; set; }
            public List<string> Sources { get; set; }
        }

        /// <summary>
        /// Generates / refreshes <paramref name="outputDirectory"/>\<see cref="GeneratedEsmFileName"/>
        /// when any of the given definitions has changed. Returns true when a usable plugin exists in
        /// the output directory afterwards (fresh or cached), false when no valid definition/record
        /// bytes exist or masters/inputs cannot be read.
        /// </summary>
        /// <param name="sources">(modName, definitionFile) pairs.</param>
        /// <param name="masterPathResolver">Resolves a master file name to its on-disk path (default: configured game Data dir / ServerDataPath).</param>
        public static bool Generate(string outputDirectory, IReadOnlyList<(string ModName, string DefinitionFile)> sources, System.Func<string, string> masterPathResolver = null)
        {
            // A null or empty source list returns false at once, without looking at the output
            // directory.
            if (sources == null || sources.Count == 0) return false;
            masterPathResolver = masterPathResolver ?? DefaultMasterPath;

            // 1) parse every definition file (sorted by mod name) and drop invalid/empty ones.
            var ordered = sources.OrderBy(s => s.ModName, System.StringComparer.OrdinalIgnoreCase).ToList();
            // The raw bytes are kept so that the hash covers the exact file content, not the
            // deserialized object.
            var parsed = new List<(string Mod, EsmDefinition Def, byte[] Bytes)>();
            foreach (var (mod, path) in ordered)
            {
                byte[] bytes;
                // A read failure skips only this mod's file; the remaining definitions are still
                // processed.
                try { bytes = File.ReadAllBytes(path); }
                catch (System.Exception ex)
                {
                    Logging.Write(LogLevel.Warn, "Mod {0}: cannot read ESM definition '{1}': {2}", mod, Path.GetFileName(path), ex.Message);
                    continue;
                }
                var def = Json.Deserialize<EsmDefinition>(Encoding.UTF8.GetString(bytes));
                // A definition counts as empty when Overrides, Records and Patches are each null
                // or empty; such files are dropped before they can influence master selection or
                // the hash.
                if (def == null || ((def.Overrides?.Count ?? 0) == 0 && (def.Records?.Count ?? 0) == 0 && (def.Patches?.Count ?? 0) == 0))
                {
                    Logging.Write(LogLevel.Warn, "Mod {0}: ESM definition '{1}' is invalid or defines no overrides/records/patches - skipping.", mod, Path.GetFileName(path));
                    continue;
                }
                parsed.Add((mod, def, bytes));
            }
            // With no valid definition left, nothing is built and any earlier output stays as it
            // is.
            if (parsed.Count == 0) return false;

            // 2) decide which masters have to be referenced (keep only masters any record actually uses).
            var masters = new List<string>();
            // A master is kept when any definition lists it in Masters (a missing Masters list
            // counts as the first allowed master), or when any override or CopyFrom names it (null
            // Master also means the first). Walking AllowedMasters rather than the definitions
            // keeps the MAST order fixed.
            foreach (var allowed in AllowedMasters)
            {
                if (parsed.Any(p => (p.Def.Masters ?? new List<string> { AllowedMasters[0] }).Contains(allowed, System.StringComparer.OrdinalIgnoreCase)
                                    || (p.Def.Overrides ?? new List<EsmOverrideDef>()).Any(o => string.Equals(o.Master ?? AllowedMasters[0], allowed, System.StringComparison.OrdinalIgnoreCase))
                                    || (p.Def.Records ?? new List<EsmNewRecordDef>()).Any(r => r.CopyFrom != null && string.Equals(r.CopyFrom.Master ?? AllowedMasters[0], allowed, System.StringComparison.OrdinalIgnoreCase))))
                {
                    masters.Add(allowed);
                }
            }
            // Unsupported master names are only logged; they never enter the masters list, so
            // overrides naming them are dropped later in BuildRecords.
            foreach (var p in parsed)
            {
                foreach (var unsupported in (p.Def.Masters ?? new List<string>()).Where(m => !AllowedMasters.Contains(m, System.StringComparer.OrdinalIgnoreCase)))
                {
                    Logging.Write(LogLevel.Warn, "Mod {0}: master '{1}' is not supported (only {2}) - ignored.", p.Mod, unsupported, string.Join(", ", AllowedMasters));
                }
            }
            // Guarantees at least one MAST entry, e.g. when every definition lists only
            // unsupported masters and has no override or CopyFrom.
            if (masters.Count == 0) masters.Add(AllowedMasters[0]);

            // 3) hash the inputs and short-circuit when the existing output is still valid.
            var masterPaths = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // Every selected master must resolve to an existing file; one missing master aborts
            // generation before the cache check.
            foreach (var m in masters)
            {
                var path = masterPathResolver(m);
                // A null path from the resolver means no data directory is configured, and it is
                // treated the same as a missing file.
                if (path == null || !File.Exists(path))
                {
                    Logging.Write(LogLevel.Warn, "ESM generation: master '{0}' not found - cannot generate {1}.", m, GeneratedEsmFileName);
                    return false;
                }
                masterPaths[m] = path;
            }
            var outputPath = Path.Combine(outputDirectory, GeneratedEsmFileName);
            var metaPath = Path.Combine(outputDirectory, MetaFileName);
            // Hashing before building lets an unchanged set of inputs return without opening any
            // master file.
            var hash = ComputeInputHash(parsed, masters, masterPaths);
            // Both the plugin and its meta file must exist; if either is missing the plugin is
            // rebuilt.
            if (File.Exists(outputPath) && File.Exists(metaPath))
            {
                var meta = Json.Deserialize<MetaFile>(File.ReadAllText(metaPath));
                // A meta file that fails to deserialize yields null and forces a rebuild, just
                // like a version or hash mismatch.
                if (meta != null && meta.GeneratorVersion == GeneratorVersion && meta.Hash == hash)
                    return true; // up to date
            }

            Logging.Write(LogLevel.Info, "Generating {0} from {1} definition file(s): {2}", GeneratedEsmFileName, parsed.Count, string.Join(", ", parsed.Select(p => p.Mod).Distinct()));

            // 4) build records: overrides first (per-record merge across mods), then new records.
            var built = BuildRecords(parsed, masters, masterPaths);
            // An empty result means every override and new record was skipped; the previous plugin
            // is left in place.
            if (built.Count == 0)
            {
                Logging.Write(LogLevel.Warn, "ESM generation: no record could be built - {0} not written.", GeneratedEsmFileName);
                return false;
            }

            // 5) compose and write the plugin.
            var plugin = ComposePlugin(built, masters, parsed.Select(p => p.Mod).Distinct().ToList());
            // Created before the staged write because the output directory may not exist on the
            // first run.
            Directory.CreateDirectory(outputDirectory);
            // The random GUID keeps the staged name unique, so leftovers from an earlier run
            // cannot clash with this one.
            var staged = outputPath + "." + System.Guid.NewGuid().ToString("N") + ".new";
            try
            {
                File.WriteAllBytes(staged, plugin);
                ModManager.InstallStagedFile(staged, outputPath);
            }
            finally { ModManager.TryDelete(staged); }
            // The meta file is written only after the install step returns. If installation
            // throws, the old hash remains, and the next run does not mistake the old plugin for
            // the new inputs.
            File.WriteAllText(metaPath, Json.Serialize(new MetaFile { GeneratorVersion = GeneratorVersion, Hash = hash, Sources = parsed.Select(p => p.Mod).Distinct().ToList() }));
            Logging.Write(LogLevel.Info, "Wrote {0} ({1} record(s), {2} bytes).", outputPath, built.Count, plugin.Length);
            return true;
        }

        /// <summary>
        /// GameDirectory\Data takes precedence over ServerDataPath. When neither is set, null is
        /// returned and Generate reports the master as not found.
        /// </summary>
        private static string DefaultMasterPath(string masterName)
        {
            var dataDir = !string.IsNullOrEmpty(Settings.Instance?.GameDirectory)
                ? Path.Combine(Settings.Instance.GameDirectory, "Data") : Settings.Instance?.ServerDataPath;
            if (dataDir == null) return null;
            var p = Path.Combine(dataDir, masterName);
            // When a case-insensitive match exists, its real on-disk spelling is returned;
            // otherwise the combined path is returned unchanged and File.Exists in Generate
            // decides.
            return PathHelper.FileExistsCaseInsensitive(p) ? PathHelper.ResolveCaseInsensitive(p) : p;
        }

        /// <summary>Hash over everything the output depends on: generator version, input definition bytes, masters + their sizes/timestamps.</summary>
        private static string ComputeInputHash(List<(string Mod, EsmDefinition Def, byte[] Bytes)> parsed, List<string> masters, Dictionary<string, string> masterPaths)
        {
            // Any change to a definition's bytes, the master set, or a master's size or last write
            // time changes the digest.
            using (var sha = SHA256.Create())
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms);
                w.Write(GeneratorVersion);
                // The mod name is lowercased so a change only in name casing does not trigger a
                // rebuild. The explicit length prefix keeps the byte streams of consecutive files
                // from running together ambiguously.
                foreach (var p in parsed) { w.Write(p.Mod.ToLowerInvariant()); w.Write(p.Bytes.Length); w.Write(p.Bytes); }
                foreach (var m in masters)
                {
                    var fi = new FileInfo(masterPaths[m]);
                    // Size plus UTC ticks detects a replaced master cheaply, without reading its
                    // content.
                    w.Write(m.ToLowerInvariant()); w.Write(fi.Length); w.Write(fi.LastWriteTimeUtc.Ticks);
                }
                // The result is an uppercase hex string, compared with ordinal equality against
                // the stored meta hash.
                return System.Convert.ToHexString(sha.ComputeHash(ms.ToArray()));
            }
        }

        /// <summary>
        /// Runs in three phases: overrides of master records, then new records in the plugin's own
        /// slot, then patches over all built records. Patches therefore see the output of the first
        /// two phases.
        /// </summary>
        private static List<BuiltRecord> BuildRecords(List<(string Mod, EsmDefinition Def, byte[] Bytes)> parsed, List<string> masters, Dictionary<string, string> masterPaths)
        {
            // ------- overrides: group edits per FormId in definition order, rebuild in one pass per record -------
            var overridesByRecord = new Dictionary<uint, (string Sig, string Master, List<(string Mod, EsmOverrideDef Def)> Mods)>();
            foreach (var p in parsed)
            {
                foreach (var o in p.Def.Overrides ?? new List<EsmOverrideDef>())
                {
                    // ValidateSignature already logs its own message for nested-only types; this
                    // line adds the generic skip message.
                    if (!ValidateSignature(p.Mod, o.Signature) || !TryParseFormId(o.FormId, out var formId))
                    {
                        Logging.Write(LogLevel.Warn, "Mod {0}: override with invalid Signature/FormId ('{1}'/'{2}') - skipped.", p.Mod, o.Signature, o.FormId);
                        continue;
                    }
                    var master = o.Master ?? AllowedMasters[0];
                    // masterPaths only holds the selected masters, so an override naming an
                    // unsupported master is dropped here.
                    if (!masterPaths.ContainsKey(master)) { Logging.Write(LogLevel.Warn, "Mod {0}: override {1:X8} references unavailable master '{2}' - skipped.", p.Mod, formId, master); continue; }
                    // The first mod to claim a form id fixes its signature and master. A later mod
                    // that disagrees on either is skipped rather than merged, while matching
                    // claims are queued in mod-name order.
                    if (overridesByRecord.TryGetValue(formId, out var existing))
                    {
                        if (!string.Equals(existing.Sig, o.Signature, System.StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(existing.Master, master, System.StringComparison.OrdinalIgnoreCase))
                        {
                            Logging.Write(LogLevel.Warn, "Mod {0}: override {1:X8} conflicts with another mod's Signature/Master for the same record - skipped.", p.Mod, formId);
                            continue;
                        }
                        existing.Mods.Add((p.Mod, o));
                    }
                    else
                    {
                        // The signature is stored uppercased, so later comparisons and FourCC
                        // packing see one spelling.
                        overridesByRecord[formId] = (o.Signature.ToUpperInvariant(), master, new List<(string, EsmOverrideDef)> { (p.Mod, o) });
                    }
                }
            }

            var records = new List<BuiltRecord>();
            // Readers are opened lazily and cached per master, so a master that no override or
            // clone touches is never loaded even though it still gets a MAST entry.
            var readers = new Dictionary<string, EsmReader>(System.StringComparer.OrdinalIgnoreCase);
            EsmReader ReaderFor(string master)
            {
                if (readers.TryGetValue(master, out var r)) return r;
                Logging.Write(LogLevel.Debug, "ESM generation: loading master {0}..", master);
                return readers[master] = new EsmReader(masterPaths[master]);
            }

            // Overrides are built in ascending form id order; ComposePlugin sorts each group by
            // form id again anyway.
            foreach (var kv in overridesByRecord.OrderBy(kv => kv.Key))
            {
                var (formId, (sig, master, defs)) = (kv.Key, kv.Value);
                // A null result means the record was not found in the master; the warning is
                // logged inside BuildOverrideRecord.
                var rec = BuildOverrideRecord(ReaderFor(master), formId, sig, defs);
                if (rec != null) records.Add(rec);
            }

            // ------- new records (object ids in the plugin's own master-index slot). -------
            byte pluginIndex = (byte)masters.Count;
            // New records are numbered in the plugin's own index (masters.Count), so they cannot
            // share a form id with a master record.
            foreach (var p in parsed)
            {
                foreach (var nr in p.Def.Records ?? new List<EsmNewRecordDef>())
                {
                    // Object ids are limited to 24 bits because the top byte is replaced by the
                    // plugin index.
                    if (!ValidateSignature(p.Mod, nr.Signature) || !TryParseFormId(nr.FormId, out var objectId) || objectId > 0x00FFFFFF)
                    {
                        Logging.Write(LogLevel.Warn, "Mod {0}: new record with invalid Signature/FormId ('{1}'/'{2}', object id must be <= 6 hex digits) - skipped.", p.Mod, nr.Signature, nr.FormId);
                        continue;
                    }
                    // Example: with one master, pluginIndex is 1, so object id 0x000800 becomes
                    // form id 0x01000800.
                    var formId = objectId | ((uint)pluginIndex << 24);
                    // The first record to take a form id wins. This covers overrides and every
                    // record built so far, including earlier new records from any mod.
                    if (overridesByRecord.ContainsKey(formId) || records.Any(b => b.FormId == formId))
                    {
                        Logging.Write(LogLevel.Warn, "Mod {0}: new record {1:X8} collides with an existing record in the generated plugin - skipped.", p.Mod, formId);
                        continue;
                    }
                    BuiltRecord rec;
                    if (nr.CopyFrom != null)
                    {
                        // A null CopyFrom.Master means the first allowed master; an unselected
                        // master is rejected on the next line.
                        var master = nr.CopyFrom.Master ?? AllowedMasters[0];
                        if (!masterPaths.ContainsKey(master)) { Logging.Write(LogLevel.Warn, "Mod {0}: new record {1:X8} copies from unavailable master '{2}' - skipped.", p.Mod, formId, master); continue; }
                        rec = BuildClonedRecord(p.Mod, nr, formId, ReaderFor(master), master);
                    }
                    else
                    {
                        rec = BuildNewRecord(p.Mod, nr, formId);
                    }
                    if (rec != null) records.Add(rec);
                }
            }

            // ------- patches: generic edits applied AFTER overrides/new records, across mods, in definition order. -------
            ApplyPatches(parsed, records);
            // The patches have modified the records in place, so the list returned here is final.
            return records;
        }

        /// <summary>
        /// Applies every definition's patches to the built records of the generated plugin:
        /// every built record whose Signature matches gets the edits applied, but only when all
        /// signatures in the patch's Requires exist in that record. Records are rebuilt afterwards
        /// (their record headers carry the body size).
        /// </summary>
        private static void ApplyPatches(List<(string Mod, EsmDefinition Def, byte[] Bytes)> parsed, List<BuiltRecord> built)
        {
            // Patches run per mod in mod-name order. A record's body is re-serialized after each
            // patch, so a later patch sees the edits of earlier ones.
            foreach (var p in parsed)
            {
                foreach (var patch in p.Def.Patches ?? new List<EsmPatchDef>())
                {
                    if (!ValidateSignature(p.Mod, patch.Signature)) { Logging.Write(LogLevel.Warn, "Mod {0}: patch with invalid Signature '{1}' - skipped.", p.Mod, patch.Signature); continue; }
                    if ((patch.Edits?.Count ?? 0) == 0) { Logging.Write(LogLevel.Warn, "Mod {0}: patch on {1} has no Edits - skipped.", p.Mod, patch.Signature.ToUpperInvariant()); continue; }
                    // A single invalid Requires entry cancels the whole patch; requires is set to
                    // null to carry that decision out of the loop.
                    var requires = new List<uint>();
                    foreach (var r in patch.Requires ?? new List<string>())
                    {
                        if (r == null || r.Length != 4) { Logging.Write(LogLevel.Warn, "Mod {0}: patch on {1} has an invalid Requires entry '{2}' - skipped.", p.Mod, patch.Signature.ToUpperInvariant(), r); requires = null; break; }
                        // FourCC uppercases, so Requires entries match regardless of case.
                        requires.Add(FourCC(r));
                    }
                    if (requires == null) continue;
                    int applied = 0;
                    foreach (var b in built)
                    {
                        // Only records with the patch's signature are considered; the comparison
                        // ignores case.
                        if (!string.Equals(b.Signature, patch.Signature, System.StringComparison.OrdinalIgnoreCase)) continue;
                        var fields = ParseSubrecords(b.Body);
                        // With an empty Requires list, All returns true, so every record with a
                        // matching signature is patched.
                        if (!requires.All(r => fields.Any(f => f.Sig == r))) continue;
                        foreach (var edit in patch.Edits) ApplyEdit(p.Mod, b.Signature, b.FormId, fields, edit);
                        // The header's data-size field at offset 4 must follow the new body
                        // length, otherwise readers would misplace every later record.
                        b.Body = SerializeSubrecords(fields);
                        System.BitConverter.GetBytes((uint)b.Body.Length).CopyTo(b.Header, 4);
                        applied++;
                    }
                    // The patch still counts as processed when nothing matched; only a warning is
                    // logged.
                    if (applied == 0) Logging.Write(LogLevel.Warn, "Mod {0}: patch on {1}{2} matched no record in the generated plugin - nothing applied.", p.Mod, patch.Signature.ToUpperInvariant(), requires.Count > 0 ? " requiring " + string.Join("+", patch.Requires) : "");
                    else Logging.Write(LogLevel.Info, "Mod {0}: patch on {1} applied to {2} record(s).", p.Mod, patch.Signature.ToUpperInvariant(), applied);
                }
            }
        }

        /// <summary>
        /// Accepts exactly four printable ASCII characters (space to tilde). Nested-only types are
        /// rejected regardless of case and log their own reason.
        /// </summary>
        private static bool ValidateSignature(string modName, string signature)
        {
            if (signature == null || signature.Length != 4 || signature.Any(c => c < ' ' || c > '~')) return false;
            if (NestedOnlyTypes.Contains(signature))
            {
                Logging.Write(LogLevel.Warn, "Mod {0}: record type {1} lives inside nested groups (world/cell/dialogue children) and is not supported by the ESM generator.", modName, signature.ToUpperInvariant());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the master's copy of the record and applies every mod's edits to one subrecord
        /// list, in mod-name order, so a later mod's edit of the same field wins. The result is one
        /// record with a fresh size and an uncompressed body.
        /// </summary>
        private static BuiltRecord BuildOverrideRecord(EsmReader reader, uint formId, string signature, List<(string Mod, EsmOverrideDef Def)> defs)
        {
            uint sigInt = FourCC(signature);
            var node = reader.FindRecord(sigInt, formId);
            if (node == null)
            {
                // Only the first mod that claimed the record is named, although every queued mod's
                // edits are lost.
                Logging.Write(LogLevel.Warn, "Mod {0}: {1} {2:X8} not found in {3} - override skipped.", defs[0].Mod, signature, formId, Path.GetFileName(reader.Path));
                return null;
            }
            // The edits operate on the master record's parsed subrecords, in their original order.
            var fields = ParseSubrecords(node.GetData());
            foreach (var (mod, o) in defs)
            {
                // The EditorId guard is checked per mod: a mismatch skips only that mod's edits,
                // and the other mods' edits still apply. TrimEnd removes the EDID's zero
                // terminator before comparing.
                if (!string.IsNullOrEmpty(o.EditorId))
                {
                    var edid = fields.FirstOrDefault(f => f.Sig == EsmSig.EDID);
                    var actual = edid == null ? null : Encoding.UTF8.GetString(edid.Data).TrimEnd('\0');
                    if (!string.Equals(actual, o.EditorId, System.StringComparison.Ordinal))
                    {
                        Logging.Write(LogLevel.Warn, "Mod {0}: {1} {2:X8} EDID mismatch (expected '{3}', got '{4}') - this mod's edits skipped.", mod, signature, formId, o.EditorId, actual);
                        continue;
                    }
                }
                foreach (var edit in o.Edits ?? new List<EsmEditDef>())
                    ApplyEdit(mod, signature, formId, fields, edit);
            }
            var body = SerializeSubrecords(fields);
            // The master header is reused, so form id, version fields and any other header bytes
            // carry over; only size and flags are rewritten below.
            var header = node.GetHeaderBytes();
            // Offset 4 holds the data size, which changes whenever edits grow or shrink the body.
            System.BitConverter.GetBytes((uint)body.Length).CopyTo(header, 4);
            // clear the compressed (0x40000) flag: the body is written uncompressed.
            System.BitConverter.GetBytes(node.Flags & ~EsmSig.RecordFlagCompressed).CopyTo(header, 8);
            return new BuiltRecord { Signature = signature.ToUpperInvariant(), FormId = formId, Header = header, Body = body };
        }

        /// <summary>
        /// New record copied from an existing master record ("copy as new record"): the
        /// whole subrecord body + flags are carried over, then EditorId/Fields/Edits from the new
        /// definition are applied on top. FormId = the definition's object id in the plugin's own index.
        /// </summary>
        private static BuiltRecord BuildClonedRecord(string modName, EsmNewRecordDef def, uint formId, EsmReader reader, string master)
        {
            var src = def.CopyFrom;
            // CopyFrom.Signature falls back to the new record's own signature; when it is set, the
            // source may be of a different type than the new record.
            var sourceSignature = string.IsNullOrEmpty(src.Signature) ? def.Signature : src.Signature;
            // FourCC reads the first four characters, so a shorter signature would throw there; it
            // is rejected here instead.
            if (sourceSignature.Length < 4) { Logging.Write(LogLevel.Warn, "Mod {0}: new record {1:X8} has an invalid CopyFrom.Signature '{2}' - skipped.", modName, formId, src.Signature); return null; }
            if (!TryParseFormId(src.FormId, out var sourceId)) { Logging.Write(LogLevel.Warn, "Mod {0}: new record {1:X8} has an invalid CopyFrom.FormId '{2}' - skipped.", modName, formId, src.FormId); return null; }
            var node = reader.FindRecord(FourCC(sourceSignature), sourceId);
            if (node == null) { Logging.Write(LogLevel.Warn, "Mod {0}: CopyFrom source {1} {2:X8} not found in {3} - new record {4:X8} skipped.", modName, sourceSignature.ToUpperInvariant(), sourceId, master, formId); return null; }
            var fields = ParseSubrecords(node.GetData());
            // Unlike overrides, an EDID mismatch on the source drops the whole new record, because
            // there is no other mod's edit to fall back to.
            if (!string.IsNullOrEmpty(src.EditorId))
            {
                var edid = fields.FirstOrDefault(f => f.Sig == EsmSig.EDID);
                var actual = edid == null ? null : Encoding.UTF8.GetString(edid.Data).TrimEnd('\0');
                if (!string.Equals(actual, src.EditorId, System.StringComparison.Ordinal)) { Logging.Write(LogLevel.Warn, "Mod {0}: CopyFrom {1} {2:X8} EDID mismatch (expected '{3}', got '{4}') - new record {5:X8} skipped.", modName, sourceSignature.ToUpperInvariant(), sourceId, src.EditorId, actual, formId); return null; }
            }
            // The new EditorId replaces the copied EDID, or is inserted at index 0 when the source
            // had none.
            if (!string.IsNullOrEmpty(def.EditorId))
            {
                var edid = fields.FirstOrDefault(f => f.Sig == EsmSig.EDID);
                if (edid != null) edid.Data = ZString(def.EditorId); else fields.Insert(0, new Sub { Sig = EsmSig.EDID, Data = ZString(def.EditorId) });
            }
            // Fields are appended after all copied subrecords and never replace them; replacing a
            // copied value takes a SetField edit.
            foreach (var f in def.Fields ?? new List<EsmFieldDef>())
            {
                // One malformed field drops the whole record, so no half-built clone is emitted.
                if (f.Sig == null || f.Sig.Length != 4) { Logging.Write(LogLevel.Warn, "Mod {0}: new record {1:X8} has a field with invalid Sig '{2}' - record skipped.", modName, formId, f.Sig); return null; }
                var payload = BuildPayload(f.Float, f.Int, f.String, f.Hex);
                if (payload == null) { Logging.Write(LogLevel.Warn, "Mod {0}: new record {1:X8} field {2} needs exactly one of Float/Int/String/Hex - record skipped.", modName, formId, f.Sig); return null; }
                fields.Add(new Sub { Sig = FourCC(f.Sig), Data = payload });
            }
            // Edits run last, so they can address both copied subrecords and fields added just
            // above.
            foreach (var edit in def.Edits ?? new List<EsmEditDef>()) ApplyEdit(modName, def.Signature, formId, fields, edit);
            var body = SerializeSubrecords(fields);
            var header = node.GetHeaderBytes(); // start from the SOURCE record's header: carries flags and any tail bytes
            // The signature is overwritten with the new definition's signature, which may differ
            // from the source's.
            System.BitConverter.GetBytes(FourCC(def.Signature)).CopyTo(header, 0);
            System.BitConverter.GetBytes((uint)body.Length).CopyTo(header, 4);
            // Source flags minus the compressed bit, ORed with def.Flags; a definition can add
            // flags but cannot clear ones the source has.
            System.BitConverter.GetBytes((node.Flags & ~EsmSig.RecordFlagCompressed) | def.Flags).CopyTo(header, 8);
            // The new form id lives in the plugin's own index; the source's form id is replaced.
            System.BitConverter.GetBytes(formId).CopyTo(header, 12);
            return new BuiltRecord { Signature = def.Signature.ToUpperInvariant(), FormId = formId, Header = header, Body = body };
        }

        /// <summary>
        /// Builds a record from nothing: an optional EDID, then the listed fields in order. The
        /// 24-byte header has signature at 0, size at 4, flags at 8, form id at 12, zeros at 16 and
        /// 22, and the form version at 20.
        /// </summary>
        private static BuiltRecord BuildNewRecord(string modName, EsmNewRecordDef def, uint formId)
        {
            var fields = new List<Sub>();
            // EDID is placed first when an EditorId is given.
            if (!string.IsNullOrEmpty(def.EditorId)) fields.Add(new Sub { Sig = EsmSig.EDID, Data = ZString(def.EditorId) });
            foreach (var f in def.Fields ?? new List<EsmFieldDef>())
            {
                if (f.Sig == null || f.Sig.Length != 4) { Logging.Write(LogLevel.Warn, "Mod {0}: new record {1:X8} has a field with invalid Sig '{2}' - record skipped.", modName, formId, f.Sig); return null; }
                var payload = BuildPayload(f.Float, f.Int, f.String, f.Hex);
                if (payload == null) { Logging.Write(LogLevel.Warn, "Mod {0}: new record {1:X8} field {2} needs exactly one of Float/Int/String/Hex - record skipped.", modName, formId, f.Sig); return null; }
                fields.Add(new Sub { Sig = FourCC(f.Sig), Data = payload });
            }
            var body = SerializeSubrecords(fields);
            var header = new byte[24];
            System.BitConverter.GetBytes(FourCC(def.Signature)).CopyTo(header, 0);
            System.BitConverter.GetBytes((uint)body.Length).CopyTo(header, 4);
            // The compressed bit is stripped from the definition's flags because the body is
            // always written uncompressed.
            System.BitConverter.GetBytes(def.Flags & ~EsmSig.RecordFlagCompressed).CopyTo(header, 8);
            System.BitConverter.GetBytes(formId).CopyTo(header, 12);
            System.BitConverter.GetBytes(DefaultFormVersion).CopyTo(header, 20);
            return new BuiltRecord { Signature = def.Signature.ToUpperInvariant(), FormId = formId, Header = header, Body = body };
        }

        /// <summary>
        /// Applies one edit to a subrecord list in place. A malformed or unmatched edit logs a
        /// warning and makes no change, and later edits still run. Op is matched
        /// case-insensitively.
        /// </summary>
        private static void ApplyEdit(string modName, string signature, uint formId, List<Sub> fields, EsmEditDef edit)
        {
            var where = $"Mod {modName}: {signature} {formId:X8}";
            // A null Op falls through to the default branch and is reported as unknown.
            switch (edit.Op?.ToLowerInvariant())
            {
                case "setproperty":
                {
                    // PRPS = array of (avFormId uint32 + value float32) pairs.
                    if (!TryParseFormId(edit.ActorValue, out var avId) || edit.Value == null) { Logging.Write(LogLevel.Warn, "{0}: SetProperty needs ActorValue (hex) and Value - skipped.", where); break; }
                    // Only the first PRPS subrecord is edited.
                    var prps = fields.FirstOrDefault(f => f.Sig == FourCC("PRPS"));
                    // A missing PRPS is created empty and appended, so the value below is added as
                    // its first entry.
                    if (prps == null) { prps = new Sub { Sig = FourCC("PRPS"), Data = System.Array.Empty<byte>() }; fields.Add(prps); }
                    // Entries are scanned in 12-byte steps, with the id at offset 0 and the value
                    // at offset 4; trailing bytes shorter than 12 are not visited.
                    for (int i = 0; i + 12 <= prps.Data.Length; i += 12)
                    {
                        if (System.BitConverter.ToUInt32(prps.Data, i) == avId)
                        {
                            System.BitConverter.GetBytes((float)edit.Value.Value).CopyTo(prps.Data, i + 4);
                            // The first matching id is updated in place and the method returns, so
                            // nothing is appended.
                            return;
                        }
                    }
                    // Appends one 12-byte entry whose last four bytes stay zero. Example: a
                    // 24-byte PRPS grows to 36 bytes, with the id at 24 and the value at 28.
                    var np = new byte[prps.Data.Length + 12];
                    prps.Data.CopyTo(np, 0);
                    System.BitConverter.GetBytes(avId).CopyTo(np, prps.Data.Length);
                    System.BitConverter.GetBytes((float)edit.Value.Value).CopyTo(np, prps.Data.Length + 4);
                    prps.Data = np;
                    break;
                }
                case "setfield":
                {
                    // Occurrence is zero-based among subrecords with the same signature.
                    var f = FindField(fields, edit.Field, edit.Occurrence);
                    var payload = BuildPayload(edit.Float, edit.Int, edit.String, edit.Hex);
                    if (f == null || payload == null) { Logging.Write(LogLevel.Warn, "{0}: SetField {1}#{2} - field not found or payload missing (exactly one of Float/Int/String/Hex) - skipped.", where, edit.Field, edit.Occurrence); break; }
                    // With Offset, the payload overwrites bytes inside the existing data and its
                    // size is unchanged. Example: a 4-byte float at offset 8 fits 12-byte data,
                    // while offset 10 fails because 10+4 > 12. Without Offset, the payload
                    // replaces the whole data and may change its size.
                    if (edit.Offset != null)
                    {
                        int off = edit.Offset.Value;
                        if (off < 0 || off + payload.Length > f.Data.Length) { Logging.Write(LogLevel.Warn, "{0}: SetField {1} offset {2}+{3} exceeds subrecord size {4} - skipped.", where, edit.Field, off, payload.Length, f.Data.Length); break; }
                        payload.CopyTo(f.Data, off);
                    }
                    else f.Data = payload;
                    break;
                }
                case "addfield":
                {
                    var payload = BuildPayload(edit.Float, edit.Int, edit.String, edit.Hex);
                    if (edit.Field == null || edit.Field.Length != 4 || payload == null) { Logging.Write(LogLevel.Warn, "{0}: AddField needs a 4-char Field and exactly one payload - skipped.", where); break; }
                    // after the last occurrence of the same signature (or at record end).
                    var sub = new Sub { Sig = FourCC(edit.Field), Data = payload };
                    // Inserting after the last same-signature subrecord keeps repeated subrecords
                    // contiguous.
                    int last = fields.FindLastIndex(f => f.Sig == sub.Sig);
                    if (last >= 0) fields.Insert(last + 1, sub);
                    else fields.Add(sub);
                    break;
                }
                case "insertfields":
                {
                    if (edit.Fields == null || edit.Fields.Count == 0) { Logging.Write(LogLevel.Warn, "{0}: InsertFields needs a non-empty Fields list - skipped.", where); break; }
                    var built = new List<Sub>(edit.Fields.Count);
                    foreach (var f in edit.Fields)
                    {
                        // Each entry needs a 4-character Sig and exactly one payload value.
                        var pl = f.Sig != null && f.Sig.Length == 4 ? BuildPayload(f.Float, f.Int, f.String, f.Hex) : null;
                        // This break leaves only the inner loop; the count check below then
                        // abandons the whole block.
                        if (pl == null) { Logging.Write(LogLevel.Warn, "{0}: InsertFields entry '{1}' needs a 4-char Sig and exactly one payload - whole block skipped.", where, f.Sig); break; }
                        built.Add(new Sub { Sig = FourCC(f.Sig), Data = pl });
                    }
                    if (built.Count != edit.Fields.Count) break; // a malformed entry invalidates the whole block
                    // Without an anchor Field, the block is appended at the end of the record.
                    int at = fields.Count;
                    if (!string.IsNullOrEmpty(edit.Field))
                    {
                        var anchor = FindField(fields, edit.Field, edit.Occurrence);
                        if (anchor == null) { Logging.Write(LogLevel.Warn, "{0}: InsertFields anchor {1}#{2} not found - skipped.", where, edit.Field, edit.Occurrence); break; }
                        // The block goes directly after the anchor. Example: an anchor at index 3
                        // places the first inserted field at index 4, keeping the block's own
                        // order.
                        at = fields.IndexOf(anchor) + 1;
                    }
                    fields.InsertRange(at, built);
                    break;
                }
                case "removefield":
                {
                    // With All, every match from the Occurrence-th onward is removed; otherwise
                    // only that single occurrence is removed.
                    if (edit.All)
                    {
                        if (edit.Field == null || edit.Field.Length != 4) { Logging.Write(LogLevel.Warn, "{0}: RemoveField needs a 4-char Field - skipped.", where); break; }
                        uint sig = FourCC(edit.Field);
                        int seen = 0, removed = 0;
                        for (int i = 0; i < fields.Count; )
                        {
                            // seen counts every match, including kept ones, and i only advances
                            // when nothing is removed. Example: with three matches and Occurrence
                            // 1, the first is kept and the second and third are removed.
                            if (fields[i].Sig == sig && seen++ >= edit.Occurrence) { fields.RemoveAt(i); removed++; }
                            else i++;
                        }
                        if (removed == 0) Logging.Write(LogLevel.Warn, "{0}: RemoveField {1}#{2}+ (All) matched nothing - skipped.", where, edit.Field, edit.Occurrence);
                    }
                    else
                    {
                        var f = FindField(fields, edit.Field, edit.Occurrence); if (f == null) { Logging.Write(LogLevel.Warn, "{0}: RemoveField {1}#{2} - field not found - skipped.", where, edit.Field, edit.Occurrence); break; }
                        fields.Remove(f);
                    }
                    break;
                }
                default:
                    Logging.Write(LogLevel.Warn, "{0}: unknown edit op '{1}' - skipped.", where, edit.Op);
                    break;
            }
        }

        /// <summary>
        /// Returns the occurrence-th (zero-based) subrecord with the given signature. An invalid
        /// signature, or an occurrence that is negative or beyond the match count, yields null.
        /// </summary>
        private static Sub FindField(List<Sub> fields, string sig, int occurrence)
        {
            if (sig == null || sig.Length != 4) return null;
            uint fourcc = FourCC(sig);
            int seen = 0;
            foreach (var f in fields) if (f.Sig == fourcc && seen++ == occurrence) return f;
            return null;
        }

        /// <summary>
        /// Exactly one of the four inputs must be set, otherwise null. Float is narrowed to 4
        /// bytes; Int keeps the low 32 bits of the long, so -1 becomes FF FF FF FF and 5 becomes 05
        /// 00 00 00. String becomes zero-terminated UTF-8; Hex has spaces removed and returns null
        /// when it is not valid hex.
        /// </summary>
        private static byte[] BuildPayload(double? flt, long? i32, string str, string hex)
        {
            int set = (flt != null ? 1 : 0) + (i32 != null ? 1 : 0) + (str != null ? 1 : 0) + (hex != null ? 1 : 0);
            if (set != 1) return null;
            if (flt != null) return System.BitConverter.GetBytes((float)flt.Value);
            if (i32 != null) return System.BitConverter.GetBytes((uint)i32.Value);
            if (str != null) return ZString(str);
            try { return System.Convert.FromHexString(hex.Replace(" ", "")); }
            catch { return null; }
        }

        /// <summary>
        /// Converts EsmReader's field list into mutable Sub entries, preserving their order.
        /// </summary>
        private static List<Sub> ParseSubrecords(byte[] body)
        {
            return EsmReader.ReadFields(body).Select(f => new Sub { Sig = f.Type, Data = f.Data }).ToList();
        }

        /// <summary>
        /// Writes each subrecord as a 4-byte signature, a 16-bit size and the data.
        /// </summary>
        private static byte[] SerializeSubrecords(List<Sub> fields)
        {
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms);
                foreach (var f in fields)
                {
                    // Example: 70000 bytes of data is written as XXXX, size 4, the value 70000,
                    // then the real signature with size 0, then the 70000 data bytes.
                    if (f.Data.Length > ushort.MaxValue)
                    {
                        // XXXX oversized-subrecord marker: real size stored in a preceding XXXX field.
                        w.Write(EsmSig.XXXX); w.Write((ushort)4); w.Write((uint)f.Data.Length); w.Write(f.Sig); w.Write((ushort)0);
                    }
                    else { w.Write(f.Sig); w.Write((ushort)f.Data.Length); }
                    w.Write(f.Data);
                }
                return ms.ToArray();
            }
        }

        // ------------------------------------------------------------- plugin composition --

        private static byte[] ComposePlugin(List<BuiltRecord> records, List<string> masters, List<string> contributingMods)
        {
            // The TES4 body is written to its own stream first because the record header in front
            // of it needs its length.
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms);
                // TES4 header record.
                // HEDR: version 68.0f, numRecords, nextObjectId.
                WriteSub(w, "HEDR", (b) => { b.Write(68.0f); b.Write((uint)records.Count); b.Write((uint)0x00000800); });
                // CNAM and SNAM are zero-terminated; SNAM lists the contributing mods in mod-name
                // order.
                WriteSub(w, "CNAM", (b) => b.Write(ZString("Server76")));
                WriteSub(w, "SNAM", (b) => b.Write(ZString("Generated from mod ESM definitions: " + string.Join(", ", contributingMods))));
                // Each MAST is followed by an 8-byte zeroed DATA subrecord, in the fixed
                // AllowedMasters order.
                foreach (var m in masters)
                {
                    WriteSub(w, "MAST", (b) => b.Write(ZString(m)));
                    WriteSub(w, "DATA", (b) => b.Write(new byte[8]));
                }
                var headerBody = ms.ToArray();
                using var outMs = new MemoryStream();
                var ow = new BinaryWriter(outMs);
                ow.Write(Encoding.ASCII.GetBytes("TES4"));
                ow.Write((uint)headerBody.Length);
                ow.Write(1u); // flags: ESM
                ow.Write(0u); ow.Write(0u); // form id, VCS1
                // These two 16-bit values complete the 24-byte record header.
                ow.Write(DefaultFormVersion); ow.Write((ushort)0); // FormVersion, Unknown
                ow.Write(headerBody);

                // top-level groups grouped by signature, in a stable (group tag) order.
                foreach (var g in records.GroupBy(r => r.Signature).OrderBy(g => GroupRank(g.Key)).ThenBy(g => g.Key, System.StringComparer.Ordinal))
                {
                    // Records inside a group are written in ascending form id order.
                    var recs = g.OrderBy(r => r.FormId).ToList();
                    // Group size includes the group's own 24-byte header. Example: two records
                    // with 24-byte headers and 100-byte bodies give 24 + 248 = 272.
                    uint groupSize = 24 + (uint)recs.Sum(r => r.Header.Length + r.Body.Length);
                    ow.Write(Encoding.ASCII.GetBytes("GRUP"));
                    ow.Write(groupSize);
                    // The group label is the record signature, which is uppercase and four
                    // characters long after validation.
                    ow.Write(Encoding.ASCII.GetBytes(g.Key));
                    ow.Write(0u); // group type: top
                    ow.Write(new byte[8]); // stamp + unknown
                    foreach (var rec in recs)
                    {
                        ow.Write(rec.Header);
                        ow.Write(rec.Body);
                    }
                }
                // Only outMs becomes the plugin; ms served solely to measure the TES4 body.
                return outMs.ToArray();
            }
        }

        /// <summary>
        /// Top-level group order used when composing the plugin. Tags not listed here sort after
        /// these, by ordinal name (see the caller).
        /// </summary>
        private static readonly string[] CanonicalGroupOrder = new[]
        {
            "GMST",
            "KYWD", "ENTM", "COEN", "CSEN", "ECAT", "EMOT", "AVTR", "CPRD", "LCRT", "AACT", "TRNS", "CMPO", "TXST", "GLOB", "DMGT", "CLAS", "FACT", "HDPT", "RACE", "SOUN", "SECH", "ASPC", "RESO", "MGEF", "LTEX", "ENCH", "SPEL", "ACTI", "TACT", "CURV", "ARMO", "BOOK", "CONT", "DOOR", "INGR", "LIGH", "MISC", "MSCS", "CNCY", "STAT", "SCOL", "MSTT", "GRAS", "TREE", "FLOR", "FURN", "WEAP", "AMMO", "NPC_", "LVLN", "LVLP", "KEYM", "ALCH", "UTIL", "IDLM", "NOTE", "PROJ", "HAZD", "BNDS", "TERM", "PPAK", "PACH", "LVLI", "WTHR", "CLMT", "SPGD", "RFCT", "REGN", "NAVI", "CELL", "WRLD", "QUST", "IDLE", "PACK", "CSTY", "LSCR", "ANIO", "WATR", "EFSH", "EXPL", "DEBR", "IMGS", "IMAD", "FLST", "PERK", "PCRD", "LVPC", "BPTD", "ADDN", "AVIF", "CAMS", "CPTH", "VTYP", "MATT", "IPCT", "IPDS", "ARMA", "LCTN", "MESG", "DOBJ", "DFOB", "LGTM", "MUSC", "FSTP", "FSTS", "SMBN", "SMQN", "SMEN", "MUST", "DLVW", "EQUP", "RELA", "ASTP", "OTFT", "ARTO", "MATO", "MOVT", "SNDR", "SNCT", "SOPM", "COLL", "CLFM", "REVB", "PKIN", "RFGP", "AMDL", "LAYR", "COBJ", "OMOD", "MSWP", "MDSP", "ZOOM", "INNR", "KSSM", "AECH", "SCCO", "AORU", "SCSN", "STAG", "NOCM", "LENS", "GDRY", "OVIS", "STND", "STMP", "GCVR", "STHD", "VOLI", "WSPR", "WAVE", "AAPD", "PMFT", "CHAL", "CNDF", "AUVF", "LGDI"
        };

        /// <summary>
        /// Tag lookup ignores case; each tag maps to its position in CanonicalGroupOrder.
        /// </summary>
        private static readonly Dictionary<string, int> CanonicalGroupRank = CanonicalGroupOrder.Select((tag, i) => (tag, i)).ToDictionary(e => e.tag, e => e.i, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Build rank of a top-level group signature; unknown tags fall back to int.MaxValue,
        /// i.e. ordinal name order at the end.
        /// </summary>
        private static int GroupRank(string signature) => CanonicalGroupRank.TryGetValue(signature, out var rank) ? rank : int.MaxValue;

        /// <summary>
        /// The body is rendered into a temporary stream so its length can be written as the 16-bit
        /// size ahead of it.
        /// </summary>
        private static void WriteSub(BinaryWriter w, string sig, System.Action<BinaryWriter> body)
        {
            using (var ms = new MemoryStream())
            {
                var bw = new BinaryWriter(ms);
                body(bw);
                w.Write(Encoding.ASCII.GetBytes(sig));
                w.Write((ushort)ms.Length);
                w.Write(ms.ToArray());
            }
        }

        /// <summary>
        /// Encodes the string as UTF-8 followed by one zero byte; an empty string yields the single
        /// byte 0.
        /// </summary>
        private static byte[] ZString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            var z = new byte[bytes.Length + 1];
            bytes.CopyTo(z, 0);
            return z;
        }

        /// <summary>
        /// The caller must pass at least four characters; only the first four are packed.
        /// </summary>
        private static uint FourCC(string sig)
        {
            sig = sig.ToUpperInvariant();
            // Little-endian packing with the first character in the low byte: "EDID" gives
            // 0x44494445, EsmSig.EDID. Uppercasing makes "edid" and "EDID" identical.
            return (uint)(sig[0] | (sig[1] << 8) | (sig[2] << 16) | (sig[3] << 24));
        }

        /// <summary>
        /// Accepts hex with optional surrounding whitespace and an optional 0x prefix. Example: "
        /// 0x0001A2B3 " gives 0x0001A2B3. Values too large for 32 bits, or any non-hex character,
        /// return false.
        /// </summary>
        private static bool TryParseFormId(string hex, out uint value)
        {
            value = 0;
            // Null, empty or blank input fails with value left at 0.
            if (string.IsNullOrWhiteSpace(hex)) return false;
            hex = hex.Trim();
            if (hex.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
            return uint.TryParse(hex, NumberStyles.HexNumber, null, out value);
        }
    }
}
