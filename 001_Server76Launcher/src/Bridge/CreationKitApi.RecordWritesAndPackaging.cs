/*
 * Turns requests from the Creation Kit tab into plugin writes: new worldspace, layer and object
 * records, full-body overrides of existing object records, a layer listing, a form id lookup and a
 * packaged mod folder. Each writing method checks its input, calls ResolveSaveTarget for the
 * config and Data root, fills a writer from NewObjectWriter with new or override records, and
 * passes it to BuildAndWrite. After a write, the file is read back from disk and checked with
 * VerifyObjectRoundTrip for the record just written. Input and target failures come back as an
 * object carrying an Error string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Server76.Launcher.Bridge
{
    /// <summary>Backs the Creation Kit tab: ESM browsing and editing.</summary>
    public partial class CreationKitApi : IBridgeApi
    {
        // =================================================================================================
        // Bridge methods
        // =================================================================================================

        /// <summary>Create a WRLD skeleton in the active plugin.</summary>
        public object NewWorldspace(string editorId, string name)
        {
            // A null Editor ID becomes empty, so null and blank input both reach the error below.
            editorId = (editorId ?? "").Trim();
            if (editorId.Length == 0)
                return new { Error = "Enter an Editor ID for the new worldspace." };
            // The save target is resolved only after the Editor ID check, so a blank ID fails
            // without touching it.
            var (cfg, dataRoot, targetError) = ResolveSaveTarget(false);
            if (targetError != null)
                return new { Error = targetError };
            // 0xB8 sits where SaveObject and NewObject pass the template's form version, and false
            // where they pass its localized flag. A new worldspace has no template to take either
            // from.
            var writer = NewObjectWriter(cfg, dataRoot, 0xB8, false);
            // The display name falls back to the Editor ID when it is blank or whitespace.
            writer.NewRecords.Add(new Server76.Logic.ESM.Raw.PluginWriter.NewRecord
            {
                Signature = "WRLD",
                Body = Server76.Logic.ESM.Raw.PluginWriter.BuildWorldspaceBody(
                    editorId, string.IsNullOrWhiteSpace(name) ? editorId : name.Trim(), -2048f, 0f),
                EditorId = editorId,
            });
            var (ok, outPath, size, error) = BuildAndWrite(writer, cfg, dataRoot);
            if (!ok) return new { Error = error };
            // The writer assigned the FormID: the master count in the high byte (the active
            // plugin's own load index within its master list), the next free object id below it.
            // For example, 2 masters and an object id of 0x000801 give 0x02000801.
            uint formId = writer.NewRecords[0].AssignedFormId;
            // Verify reads the file back from disk, so it checks what was actually written rather
            // than the writer's in-memory state.
            return new
            {
                Ok = true, Path = outPath, Bytes = size, EditorId = editorId,
                FormId = formId.ToString("X8"),
                Verify = VerifyObjectRoundTrip(File.ReadAllBytes(outPath), "WRLD", formId),
                Status = $"Created worldspace '{editorId}' ({formId:X8}) in {cfg.ActiveFile}. Reload plugins to browse/edit it.",
            };
        }

        /// <summary>Create a layer record in the active plugin.</summary>
        public object NewLayer(string editorId, string colorHex = null)
        {
            editorId = (editorId ?? "").Trim();
            if (editorId.Length == 0)
                return new { Error = "Enter an editor id for the layer." };
            var (cfg, dataRoot, targetError) = ResolveSaveTarget(false);
            if (targetError != null)
                return new { Error = targetError };
            // -1 is kept when the color text is missing, shorter than six digits or not valid hex.
            int color = -1;
            if (!string.IsNullOrWhiteSpace(colorHex))
            {
                string hexText = colorHex.Trim().TrimStart('#');
                // Only the first six hex digits count. '#FF8000' gives 0xFF8000 (16744448), and
                // 'FF8000AA' gives the same value because its extra digits are ignored.
                if (hexText.Length >= 6 && uint.TryParse(hexText.Substring(0, 6), System.Globalization.NumberStyles.HexNumber, null, out uint rgb))
                    color = (int)rgb;
            }
            var writer = NewObjectWriter(cfg, dataRoot, 0xB8, false);
            writer.NewRecords.Add(new Server76.Logic.ESM.Raw.PluginWriter.NewRecord
            {
                Signature = "LAYR",
                Body = Server76.Logic.ESM.Raw.PluginWriter.BuildLayerBody(editorId, 0u, color),
                EditorId = editorId,
            });
            var (ok, outPath, size, error) = BuildAndWrite(writer, cfg, dataRoot);
            if (!ok) return new { Error = error };
            // The FormID the writer assigned, as in NewWorldspace.
            uint formId = writer.NewRecords[0].AssignedFormId;
            return new
            {
                Ok = true, Path = outPath, Bytes = size, EditorId = editorId,
                FormId = formId.ToString("X8"),
                Verify = VerifyObjectRoundTrip(File.ReadAllBytes(outPath), "LAYR", formId),
                Status = $"Created layer '{editorId}' ({formId:X8}) in {cfg.ActiveFile}. Assign refs to it with the cell-editor Batch → Set Layer.",
            };
        }

        /// <summary>Enumerate LAYR records.</summary>
        public object Layers(string filter = null)
        {
            // Total comes back from the query alongside the rows, so the client can tell when
            // DefaultRecordLimit has cut the list short of it.
            var (layers, total) = Esm().QueryRecords(Set("LAYR"), filter, DefaultRecordLimit);
            return new { Rows = layers, Total = total, Shown = layers.Count };
        }

        /// <summary>Package the active plugin plus its STRINGS files as a Belrolia mod with a mod.json.</summary>
        public object PackageMod(string modName, string author, string description, string version)
        {
            modName = (modName ?? "").Trim();
            if (modName.Length == 0)
                return new { Error = "Enter a mod name." };
            // A name containing a character that is not allowed in file names, such as '/', is
            // rejected because the name becomes a folder name below.
            if (modName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return new { Error = "The mod name has invalid characters." };
            var (cfg, dataRoot, targetError) = ResolveSaveTarget(false);
            if (targetError != null)
                return new { Error = targetError };
            // The plugin is copied as it is saved on disk, so edits not yet written are not
            // included in the package.
            string pluginPath = Path.Combine(dataRoot, cfg.ActiveFile);
            if (!File.Exists(pluginPath))
                return new { Error = "Active plugin '" + cfg.ActiveFile + "' not found — save your edits first." };
            // A missing Settings instance yields null here and lands in the same error as an empty
            // path.
            string serverData = Server76.Logic.Common.Settings.Instance?.ServerDataPath;
            if (string.IsNullOrEmpty(serverData))
                return new { Error = "ServerData path is not configured." };
            // An existing folder of the same name is reused, and the copies below overwrite files
            // already in it.
            string modDir = Path.Combine(serverData, "Mods", modName);
            try
            {
                Directory.CreateDirectory(modDir);
                File.Copy(pluginPath, Path.Combine(modDir, cfg.ActiveFile), true);
                // STRINGS files ride beside the plugin: whichever of
                // (plugin)_en.{STRINGS,DLSTRINGS,ILSTRINGS} exist under Data\Strings.
                var files = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { ["FileName"] = cfg.ActiveFile, ["SyncWithClient"] = true },
                };
                // For an active file MyMod.esp the stem is MyMod, so Strings\MyMod_en.STRINGS,
                // _en.DLSTRINGS and _en.ILSTRINGS are looked for, and missing ones are skipped.
                string stringsDir = Path.Combine(dataRoot, "Strings");
                string stem = Path.GetFileNameWithoutExtension(cfg.ActiveFile);
                foreach (var kind in new[] { "STRINGS", "DLSTRINGS", "ILSTRINGS" })
                {
                    string candidate = Path.Combine(stringsDir, stem + "_en." + kind);
                    if (File.Exists(candidate))
                    {
                        string destName = stem + "_en." + kind;
                        File.Copy(candidate, Path.Combine(modDir, destName), true);
                        // Only the strings entries get a TargetDir. The plugin entry carries none.
                        files.Add(new Dictionary<string, object>
                        {
                            ["FileName"] = destName, ["SyncWithClient"] = true, ["TargetDir"] = "Data\\Strings",
                        });
                    }
                }
                // EntryPoint and GameModes are serialized as JSON nulls. A blank author falls back
                // to BuilderAuthor, and a blank version falls back to 1.0.
                string manifest = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["$schema"] = "../mod.schema.json",
                    ["ModName"] = modName,
                    ["Author"] = string.IsNullOrWhiteSpace(author) ? BuilderAuthor : author.Trim(),
                    ["Description"] = description ?? "",
                    ["EntryPoint"] = null,
                    ["RequiresFSE"] = false,
                    ["Version"] = string.IsNullOrWhiteSpace(version) ? "1.0" : version.Trim(),
                    ["GameModes"] = null,
                    ["SyncedFiles"] = files,
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(Path.Combine(modDir, "mod.json"), manifest);
            }
            catch (Exception e)
            {
                // Files copied before the failure stay in the mod folder.
                return new { Error = "Could not package the mod: " + e.Message };
            }
            return new
            {
                Ok = true, ModName = modName, ModDir = modDir, Plugin = cfg.ActiveFile,
                Status = $"Packaged '{cfg.ActiveFile}' as Belrolia mod '{modName}'.\nFolder: {modDir}\nEnable it in the server's mod list; it installs into a client sTestFile slot and syncs to players.",
            };
        }

        /// <summary>Resolve a hex form id to its node id, signature and editor id.</summary>
        public object ResolveNode(string formId)
        {
            var esm = Esm();
            // Text that does not parse as hex, or that parses to zero, is rejected before any
            // lookup.
            if (!TryHex(formId, out uint fid) || fid == 0)
                return new { Error = "Enter a form id." };
            // Asks for at most one row, since a single form id is being resolved.
            var rows = esm.RowsForFormIds(new uint[] { fid }, 1);
            if (rows.Count == 0)
                return new { Error = "No loaded record has form id " + fid.ToString("X8") + "." };
            // The row's type is not known here, so its members are bound at run time and then cast
            // to the types returned.
            dynamic row = rows[0];
            return new { NodeId = (int)row.Id, Signature = (string)row.Signature, EditorId = (string)row.EditorId };
        }

        /// <summary>Write the edited object record as a full-body override into the active plugin.</summary>
        public object SaveObject(int nodeId, ObjectEditDto edit)
        {
            // Only signatures in ObjectEditSigs can be edited here, and any other node is turned
            // away before its data is read.
            if (!Esm().TryGetRecordNode(nodeId, out var node) || !ObjectEditSigs.Contains(node.Tag))
                return new { Error = "Select a Weapon / Armor / Ammo / Aid / Misc / Object-Mod record first." };
            byte[] data;
            // A failure to read the record data is reported as an Error object, and the save
            // target is not resolved.
            try { data = node.GetData(); }
            catch (Exception ex) { return new { Error = "Failed to read the record: " + ex.Message }; }
            var (cfg, dataRoot, targetError) = ResolveSaveTarget(false);
            if (targetError != null)
                return new { Error = targetError };
            // A null edit becomes a default dto, so the edit steps below always receive an object.
            var e = edit ?? new ObjectEditDto();
            var body = ApplyObjectEdits(node.Tag, data, node.FormVersion, e);
            // Localized text is applied after the field edits. It gets the record's localized
            // flag, the Data root and the active file name.
            body = ApplyLocalizedText(body, node.PluginLocalized, e, dataRoot, cfg.ActiveFile, null);
            // The writer takes the source record's form version and localized flag, so the body is
            // written in the same format it was read in.
            var writer = NewObjectWriter(cfg, dataRoot, node.FormVersion, node.PluginLocalized);
            // Reusing the source signature and FormId makes this an override of the loaded record,
            // not a new record.
            writer.OverrideRecords.Add(new Server76.Logic.ESM.Raw.PluginWriter.OverrideRecord
            {
                Signature = node.Tag, FormId = node.FormId, Body = body,
                Flags = HeaderFlagsFor(e, node.Flags),
            });
            var (ok, outPath, size, error) = BuildAndWrite(writer, cfg, dataRoot);
            if (!ok) return new { Error = error };
            // Masters reports the first item of each master entry in the config.
            return new
            {
                Ok = true, Path = outPath, Bytes = size, Signature = node.Tag,
                FormId = node.FormId.ToString("X8"),
                Verify = VerifyObjectRoundTrip(File.ReadAllBytes(outPath), node.Tag, node.FormId),
                Masters = cfg.Masters.Select(m => m.Item1).ToList(),
                Status = $"Wrote {node.Tag} {node.FormId:X8} override to {cfg.ActiveFile} ({size:N0} bytes).",
            };
        }

        /// <summary>Create a brand-new object record in the active plugin from the selected
        /// template record: next free object id, source Editor ID swapped for the new one, and the
        /// edits from the edit dto applied.</summary>
        public object NewObject(int templateNodeId, string editorId, ObjectEditDto edit)
        {
            // The template must be one of the editable object signatures, and the new record takes
            // its signature.
            if (!Esm().TryGetRecordNode(templateNodeId, out var node) || !ObjectEditSigs.Contains(node.Tag))
                return new { Error = "Pick a template record of the type you want to create first." };
            editorId = (editorId ?? "").Trim();
            if (editorId.Length == 0)
                return new { Error = "Enter an Editor ID for the new record." };
            byte[] data;
            try { data = node.GetData(); }
            catch (Exception e) { return new { Error = "Failed to read the template: " + e.Message }; }
            var (cfg, dataRoot, targetError) = ResolveSaveTarget(false);
            if (targetError != null)
                return new { Error = targetError };
            var edits = edit ?? new ObjectEditDto();
            // Ordinal keys match field signatures case-sensitively.
            var replacements = new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                ["EDID"] = Zstr(editorId),
            };
            // The EDID is swapped before the object edits, so those edits work on a body that
            // already carries the new Editor ID.
            var body = Server76.Logic.ESM.Raw.PluginWriter.PatchRecordFields(data, replacements);
            body = ApplyObjectEdits(node.Tag, body, node.FormVersion, edits);
            body = ApplyLocalizedText(body, node.PluginLocalized, edits, dataRoot, cfg.ActiveFile, null);
            // Form version and localized flag come from the template, so the new record keeps the
            // template's format.
            var writer = NewObjectWriter(cfg, dataRoot, node.FormVersion, node.PluginLocalized);
            // No FormId is given, so the writer assigns one when BuildAndWrite runs.
            writer.NewRecords.Add(new Server76.Logic.ESM.Raw.PluginWriter.NewRecord
            {
                Signature = node.Tag, Body = body, EditorId = editorId,
                Flags = HeaderFlagsFor(edits, node.Flags),
            });
            var (ok, outPath, size, error) = BuildAndWrite(writer, cfg, dataRoot);
            if (!ok) return new { Error = error };
            // The FormID the writer assigned, as in NewWorldspace.
            uint formId = writer.NewRecords[0].AssignedFormId;
            return new
            {
                Ok = true, Path = outPath, Bytes = size, Signature = node.Tag, EditorId = editorId,
                FormId = formId.ToString("X8"),
                Verify = VerifyObjectRoundTrip(File.ReadAllBytes(outPath), node.Tag, formId),
                Masters = cfg.Masters.Select(m => m.Item1).ToList(),
                Status = $"Created {node.Tag} '{editorId}' ({formId:X8}) in {cfg.ActiveFile} ({size:N0} bytes).",
            };
        }
    }
}
