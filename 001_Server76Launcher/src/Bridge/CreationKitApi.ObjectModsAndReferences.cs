namespace Server76.Launcher.Bridge;

using System.Text;
using Server76.Logic.ESM.Raw;

/// <summary>
/// Deeper Creation-Kit work: Object Templates / Mods, Use Info and Form-ID replacement.
/// ESM rewrites use the PluginWriter.
/// </summary>
public partial class CreationKitApi : IBridgeApi
{
    // =====================================================================
    // Richer in-place loaders (independent of the generic editors).
    // =====================================================================
    private static object LoadFlor(byte[] body, Func<uint, string> resolve)
    {
        byte[]? fnam = FindFieldData(body, "FNAM");
        // Missing fields and fields under 4 bytes read as 0, which is shown as an empty id string;
        // resolve still receives the 0.
        uint U(string t) { var d = FindFieldData(body, t); return d != null && d.Length >= 4 ? BitConverter.ToUInt32(d, 0) : 0u; }
        var q = U("QSTI"); var p = U("PFIG"); var s = U("SNAM");
        // The 0L branch makes FlorFlags a long for both outcomes.
        return new
        {
            FlorFlags = fnam != null && fnam.Length >= 2 ? BitConverter.ToUInt16(fnam, 0) : 0L,
            FlorQuest = q == 0 ? "" : q.ToString("X8"), FlorQuestName = resolve(q),
            FlorIngredient = p == 0 ? "" : p.ToString("X8"), FlorIngredientName = resolve(p),
            FlorHarvestSound = s == 0 ? "" : s.ToString("X8"), FlorHarvestSoundName = resolve(s),
        };
    }

    private static object LoadValueWeight(byte[] body)
    {
        byte[]? d = FindFieldData(body, "DATA");
        // Value needs 4 bytes and Weight needs 8; a DATA of 4 to 7 bytes gives a value with weight
        // 0.
        return new
        {
            Value = d != null && d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0,
            Weight = d != null && d.Length >= 8 ? BitConverter.ToSingle(d, 4) : 0f,
        };
    }

    private static object LoadCmpo(byte[] body, Func<uint, string> resolve)
    {
        uint U(string t) { var d = FindFieldData(body, t); return d != null && d.Length >= 4 ? BitConverter.ToUInt32(d, 0) : 0u; }
        var m = U("MNAM"); var c = U("CUSD");
        return new { CmpoScrapItem = m == 0 ? "" : m.ToString("X8"), CmpoScrapItemName = resolve(m), CmpoCraftSound = c == 0 ? "" : c.ToString("X8"), CmpoCraftSoundName = resolve(c) };
    }

    private static object LoadTxst(byte[] body)
    {
        string S(string tag)
        {
            var d = FindFieldData(body, tag);
            // A missing field yields an empty path; trailing NUL terminators are trimmed from the
            // ASCII text.
            return d == null ? "" : Encoding.ASCII.GetString(d).TrimEnd('\0');
        }
        return new { TxstDiffuse = S("TX00"), TxstNormal = S("TX01"), TxstGlow = S("TX02"), TxstHeight = S("TX03"), TxstSpecular = S("TX08") };
    }

    private static object LoadMswp(byte[] body)
    {
        var items = new List<object>();
        string? baseP = null;
        foreach (var fl in EsmReader.ReadFields(body))
        {
            // A BNAM pairs only with the next SNAM; an SNAM with no pending BNAM is ignored, and a
            // second BNAM before any SNAM replaces the first. Clearing baseP stops one BNAM from
            // producing two pairs.
            if (fl.Tag == "BNAM") baseP = Encoding.ASCII.GetString(fl.Data).TrimEnd('\0');
            else if (fl.Tag == "SNAM" && baseP != null) { items.Add(new { Original = baseP, Replacement = Encoding.ASCII.GetString(fl.Data).TrimEnd('\0') }); baseP = null; }
        }
        return new { MswpSubs = items };
    }

    // Rich OMOD loader: a real read-only property table via the shipped OMOD class
    // (decodes DATA typed properties — FormType-aware — + resolves value form ids),
    // with an empty property table if the engine can't decode it.
    private static object LoadOmod(dynamic node, byte[] body, Func<uint, string> resolve)
    {
        var f = FindFieldData(body, "NAM1");
        // Priority is the first NAM1 byte, and 0 when the field is missing or empty.
        int priority = f != null && f.Length >= 1 ? f[0] : 0;
        var props = new List<object>();
        string formTypeName = "";
        try
        {
            var omod = new Server76.Logic.ESM.Signatures.OMOD
            {
                Signature = "OMOD",
                FormID = (uint)node.FormId,
                FormVersion = (ushort)node.FormVersion,
                EditorId = (string)node.EditorId,
                ByteData = body,
            };
            // Length mirrors the body size and is set before Load() runs.
            omod.Length = (uint)body.Length;
            omod.Load();
            var data = omod.Data;
            if (data != null)
            {
                formTypeName = data.FormTypeSig.ToString();
                // A null property list is treated as empty.
                foreach (var p in data.Properties ?? [])
                {
                    string pname;
                    var ftsig = data.FormTypeSig;
                    if (ftsig == Server76.Logic.ESM.Signatures.OMOD.OModFormType.WEAP) pname = p.WeaponProperty.ToString();
                    else if (ftsig == Server76.Logic.ESM.Signatures.OMOD.OModFormType.ARMO) pname = p.ArmorProperty.ToString();
                    else if (ftsig == Server76.Logic.ESM.Signatures.OMOD.OModFormType.NPC_) pname = p.ActorProperty.ToString();
                    else pname = "Prop" + p.NoneProperty.ToString();
                    // Value1 can be a form id; resolve it so it reads as a real record, not raw 8-hex.
                    string val = p.Value1FormID != 0
                        ? resolve(p.Value1FormID) + (p.Value2 != 0 ? $" ({p.Value2:0.###})" : "")
                        : p.Value1.ToString("0.###") + (p.Value2 != 0 ? $" / {p.Value2:0.###}" : "");
                    props.Add(new
                    {
                        Name = pname,
                        Type = p.ValueType.ToString(),
                        Func = ((Server76.Logic.ESM.Signatures.OMOD.OmodFunctionTypeNumeric)p.FunctionType).ToString(),
                        Value = val,
                    });
                }
            }
        }
        catch { /* fall back: still return the editable bits */ }
        // Returned even when decoding throws; Properties is then empty and FormType has no name.
        // Priority comes from NAM1 alone and is kept either way.
        return new
        {
            Priority = priority,
            FormType = formTypeName,
            Properties = props,
            PropertyNote = "Property values are read-first (decoded from DATA); editing them is deferred. Priority + keywords are editable.",
        };
    }

    /// <summary>
    /// Related OMODs for a selected Weapon/Armor/NPC. Two levels:
    /// (1) OBTS object template — OMODs actually attached as mods → "OMODs attached via the object template".
    /// (2) Keyword match — the record's mod attach-point keywords (ma_/ap_*) identify its family → "Compatible OMODs"
    /// (all OMODs sharing those keywords). OMODs carry no backref to the base, so this is the most accurate
    /// universal answer (the same attach-point keywords both the base's OBTS and the OMODs' OBTS/OMTS use).
    /// </summary>
    public object RelatedObjectMods(int nodeId, int limit = 500)
    {
        var esm = Esm();
        if (!esm.TryGetRecordNode(nodeId, out var node) || (node.Tag != "WEAP" && node.Tag != "ARMO" && node.Tag != "NPC_"))
            return new { Error = "Select a Weapon, Armor or NPC to list its object mods." };

        byte[] body;
        try { body = node.GetData(); } catch (Exception ex) { return new { Error = "Failed to read the record: " + ex.Message }; }

        // 1) OBTS include targets (fully decoded; covers any record kind).
        var templateMods = ExtractObjectTemplateMods(body);
        // An OBTS with at least one non-zero include wins outright; keyword matching runs only
        // when there is none.
        if (templateMods.Count > 0)
        {
            // At most limit rows are returned, so Count can be lower than the number of template
            // includes.
            var rows = esm.RowsForFormIds(templateMods, limit);
            return new { Signature = node.Tag, Id = node.EditorId ?? node.FormId.ToString("X8"), Source = "object template", Mods = rows, Count = rows.Count };
        }

        // 2) Keyword match (no records store a back-pointer to a mod, so object-keyword
        // match IS the answer here). Prefer base-specific ma_<Base> keywords; fall back
        // to all object keywords, then all keywords.
        var baseEditor = node.EditorId ?? "";
        var kwSet = new HashSet<uint>(DecodeKeywords(body));
        var objKw = new HashSet<uint>();
        foreach (var kf in kwSet)
        {
            var kn = esm.LookupForm(kf)?.EditorId ?? "";
            // Keywords are classed by editor id prefix, ignoring case; a keyword whose editor id
            // cannot be resolved is never counted as an attach-point keyword.
            if (kn.StartsWith("ma_", StringComparison.OrdinalIgnoreCase) || kn.StartsWith("ap_", StringComparison.OrdinalIgnoreCase))
                objKw.Add(kf);
        }
        var specific = new HashSet<uint>();
        foreach (var kf in objKw)
        {
            var kn = esm.LookupForm(kf)?.EditorId ?? "";
            // The 3-character prefix is dropped and the rest is matched as a substring in either
            // direction; for example, "ma_Pipe" gives "Pipe", which appears in "PipeGun". Suffixes
            // under 2 characters are ignored so a one-letter tail cannot match almost any base.
            var suffix = kn.Length > 3 ? kn.Substring(3) : kn;
            if (suffix.Length >= 2 && (baseEditor.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       suffix.IndexOf(baseEditor, StringComparison.OrdinalIgnoreCase) >= 0))
                specific.Add(kf);
        }
        // The narrowest non-empty set wins: base-specific keywords, then all ma_/ap_ keywords,
        // then every keyword on the record.
        var chosen = specific.Count > 0 ? specific : (objKw.Count > 0 ? objKw : kwSet);

        var matched = esm.RelatedOmods(chosen, limit);
        return new
        {
            Signature = node.Tag,
            Id = node.EditorId ?? node.FormId.ToString("X8"),
            Source = "keyword match",
            MatchKeywords = chosen.Select(k => esm.LookupForm(k)?.EditorId ?? k.ToString("X8")).ToList(),
            Mods = matched,
            Count = matched.Count,
        };
    }

    /// <summary>FormIds referenced by a record's OBTS object-mod includes (each 7 bytes: formId u32, attach i8, min/max bytes). Empty = no OBTS template.</summary>
    private static List<uint> ExtractObjectTemplateMods(byte[] body)
    {
        var mods = new List<uint>();
        foreach (var f in EsmReader.ReadFields(body))
        {
            if (f.Tag != "OBTS") continue;
            var d = f.Data;
            // Fields under 16 bytes are skipped; a truncated include list stops at the last whole
            // 7-byte entry and keeps the ids read so far. Every OBTS field in the body is scanned.
            if (d.Length < 16) continue;
            uint inc = BitConverter.ToUInt32(d, 0);
            int kwNum = d[15];
            // Includes start after the keyword list plus 2 bytes; for example, 3 keywords put the
            // first include at 16 + 12 + 2 = 30.
            int p = 16 + kwNum * 4 + 2;
            for (uint k = 0; k < inc; k++)
            {
                if (p + 7 > d.Length) break;
                uint mod = BitConverter.ToUInt32(d, p);
                // Zero ids and repeats are dropped, and the order of first appearance is kept.
                if (mod != 0 && !mods.Contains(mod)) mods.Add(mod);
                p += 7;
            }
        }
        return mods;
    }

    /// <summary>References TO the selected record, with the referencing record resolved.</summary>
    public object UseInfo(int nodeId, int limit = 500)
    {
        var esm = Esm();
        if (!esm.TryGetRecordNode(nodeId, out var node)) return new { Error = "Select a record first." };
        // Capped reports whether the limit cut the list short.
        var (rows, truncated) = esm.ReferencesTo(node.FormId, limit);
        return new { Target = node.EditorId ?? node.FormId.ToString("X8"), Signature = node.Tag, FormId = node.FormId.ToString("X8"), Count = rows.Count, Capped = truncated, Rows = rows };
    }

    /// <summary>Retarget every reference to one form id across top-level GRUPs, into the
    /// active Mod Builder plugin. Dry-run first (reports occurrences by record); applying
    /// rewrites the file and re-parses it.
    /// </summary>
    public object FindReplaceFormId(string oldFormId, string newFormId, bool apply)
    {
        // Zero is rejected for both ids, and equal ids are rejected, so an applied replace always
        // changes something.
        if (!TryHex(oldFormId, out var oldId) || oldId == 0) return new { Error = "Enter the form id to find (hex)." };
        if (!TryHex(newFormId, out var newId) || newId == 0) return new { Error = "Enter the replacement form id (hex)." };
        if (oldId == newId) return new { Error = "The find and replace form ids are the same." };

        var (config, dataRoot, inspectionFailure) = ResolveSaveTarget(false, null);
        if (inspectionFailure != null) return new { Error = inspectionFailure };
        var filePath = Path.Combine(dataRoot!, config.ActiveFile);
        if (!File.Exists(filePath))
            return new { Error = $"Active plugin '{config.ActiveFile}' not found — save an edit first." };
        // Only plugins the Mod Builder created are rewritten; any other active plugin is refused
        // before it is read.
        if (!IsBuilderPlugin(filePath))
            return new { Error = $"'{config.ActiveFile}' was not created by the Mod Builder." };

        byte[] fileBytes;
        PluginFormIdReplacer.Result result;
        try
        {
            fileBytes = File.ReadAllBytes(filePath);
        }
        catch (Exception ex) { return new { Error = "Could not read the plugin: " + ex.Message }; }
        // Dry run and apply go through the same Replace call, so both report counts from one scan
        // of the bytes just read.
        result = PluginFormIdReplacer.Replace(fileBytes, oldId, newId, dryRun: !apply);

        if (!apply)
            return new
            {
                Ok = true, DryRun = true,
                RecordsAffected = result.RecordsAffected,
                Occurrences = result.Occurrences,
                Records = result.AffectedRecords,
                Message = result.Occurrences == 0
                    ? $"No references to {oldId:X8} found in {config.ActiveFile}."
                    : $"{result.Occurrences} reference(s) in {result.RecordsAffected} record(s) would be retargeted {oldId:X8} → {newId:X8}. Review, then Replace.",
            };

        // Nothing is written when no reference was found, so the file on disk stays as it was.
        if (result.Occurrences == 0)
            return new { Ok = true, DryRun = false, RecordsAffected = result.RecordsAffected, Occurrences = result.Occurrences, Message = $"No references to {oldId:X8} to replace." };

        // The file is written before it is re-parsed; a reader failure does not undo the write, it
        // is only reported in Verify while Ok stays true.
        try { WritePluginBytes(filePath, result.Output!); }
        catch (Exception ex) { return new { Error = "Could not write the plugin: " + ex.Message }; }

        string reparseOk;
        try { new EsmReader(result.Output!, null).BuildTree(); reparseOk = "re-parsed OK"; }
        catch (Exception ex) { reparseOk = "reader rejected the output: " + ex.Message; }

        return new
        {
            Ok = true, DryRun = false,
            RecordsAffected = result.RecordsAffected,
            Occurrences = result.Occurrences,
            Records = result.AffectedRecords,
            Verify = reparseOk,
            Status = $"Retargeted {result.Occurrences} reference(s) in {result.RecordsAffected} record(s) ({oldId:X8} → {newId:X8}) in {config.ActiveFile}.",
        };
    }

    // =====================================================================
    // Object template / mods editing (OBTS). OMODs themselves are
    // shown read-first (no safe full OMOD editing yet — deferred).
    // OBTS layout as read here: u32 IncludeCount at 0, u8 KeywordCount at 15,
    // then KeywordCount keyword FormIDs from byte 16, then 2 bytes;
    // then IncludeCount x 7 bytes (formId u32, attach i8, minlevel u8, maxlevel u8);
    // then the property entries, kept as an opaque tail.
    // The keyword FormIDs are the attach-point keywords (ma_/ap_*).
    // =====================================================================
    private static bool TryParseObts(byte[] body, out ObtsView view)
    {
        view = null!;
        var f = FindFieldData(body, "OBTS");
        if (f == null || f.Length < 16) return false;
        uint inc = BitConverter.ToUInt32(f, 0);
        int kwNum = f[15];                       // keyword count (8-bit)
        int kwStart = 16;
        // For example, 2 keywords occupy bytes 16..23, so incStart is 24 and includes begin at 26;
        // with 3 includes, need is 26 + 21 = 47 bytes.
        int incStart = kwStart + kwNum * 4;      // end of the keywords
        if (incStart + 2 > f.Length) return false;
        int cur = incStart + 2;                  // + 2 bytes before the includes
        // Computed in long so a huge IncludeCount cannot overflow int; for example, 0xFFFFFFFF
        // includes need about 30 GB and fail this check instead of wrapping to a small size.
        long need = cur + (long)inc * 7;
        if (need > f.Length) return false;
        // Header keeps the IncludeCount, the keyword count, the keywords and the 2 bytes after
        // them, so BuildObts can write them back byte for byte.
        view = new ObtsView { Header = f[..cur] };   // everything up to (not incl.) the includes
        for (int i = kwStart; i + 4 <= incStart; i += 4) view.Keywords.Add(BitConverter.ToUInt32(f, i));
        for (uint k = 0; k < inc; k++)
        {
            view.Includes.Add((BitConverter.ToUInt32(f, cur), (sbyte)f[cur + 4], f[cur + 5], f[cur + 6]));
            cur += 7;
        }
        view.PropertyTail = f[cur..]; // Properties are preserved unchanged
        return true;
    }

    private static byte[] BuildObts(ObtsView v)
    {
        var o = new List<byte>();
        var header = (byte[])v.Header.Clone();
        // Works on a copy so the parsed view is left alone; IncludeCount is refreshed from the
        // list so adds and removals stay consistent, while the keyword count and keywords go back
        // unchanged.
        BitConverter.GetBytes((uint)v.Includes.Count).CopyTo(header, 0);  // refresh IncludeCount in place
        o.AddRange(header);
        foreach (var (mod, attach, min, max) in v.Includes)
        {
            o.AddRange(BitConverter.GetBytes(mod));
            // Casting the sbyte attach back to byte keeps its bit pattern, so -1 is written as
            // 0xFF.
            o.Add((byte)attach); o.Add(min); o.Add(max);
        }
        o.AddRange(v.PropertyTail);
        return o.ToArray();
    }

    public object ObjectTemplate(int nodeId)
    {
        var esm = Esm();
        if (!esm.TryGetRecordNode(nodeId, out var node) || (node.Tag != "WEAP" && node.Tag != "ARMO" && node.Tag != "NPC_"))
            return new { Error = "Select a Weapon, Armor or NPC." };
        byte[] body;
        try { body = node.GetData(); } catch (Exception ex) { return new { Error = ex.Message }; }
        if (!TryParseObts(body, out var view))
            return new { HasTemplate = false, Signature = node.Tag };

        // include mods + keywords via the shared index; each row carries its index so attach points can pair off
        var idByForm = new Dictionary<uint, int>();
        // Zero and duplicate ids are not looked up, and at most 500 rows come back; an include
        // without a returned row gets modId 0.
        foreach (var row in esm.RowsForFormIds(view.Includes.Select(i => i.Item1).Where(m => m != 0).Distinct().ToList(), 500))
        {
            var r = (dynamic)row;
            // Rows are keyed by their parsed hex FormId so each include can find its drill-down
            // id.
            if (TryHex((string)r.FormId, out var f)) idByForm[f] = (int)r.Id;
        }
        return new
        {
            HasTemplate = true,
            Signature = node.Tag,
            Id = node.EditorId ?? node.FormId.ToString("X8"),
            AttachPoints = view.Keywords.Select((k, i) => new { i, fid = k.ToString("X8"), ed = RefName(esm, k) }).ToList(),
            Includes = view.Includes.Select((m, i) => new
            {
                i,
                modFid = m.Item1.ToString("X8"),
                mod = RefName(esm, m.Item1),
                modId = idByForm.TryGetValue(m.Item1, out var id) ? id : 0,   // grb id for the OMOD drill-down
                attach = AttachLabel(view, m.Item2),
                min = m.Item3, max = m.Item4,
            }).ToList(),
        };
    }

    public object AddTemplateMod(int nodeId, string omodFormId, int attachIndex) =>
        TryHex(omodFormId, out var mod) && mod != 0
            ? EditObts(nodeId, v =>
            {
                // attachIndex is a position in the attach-point keyword list and must lie inside
                // it; a new include starts with min and max level 0.
                if (attachIndex < 0 || attachIndex >= v.Keywords.Count) return "Pick a valid attach point.";
                v.Includes.Add((mod, (sbyte)attachIndex, 0, 0));
                return null;
            })
            : new { Error = "Pick an OMOD to add." };

    public object RemoveTemplateMod(int nodeId, int includeIndex) =>
        EditObts(nodeId, v =>
        {
            // The index is checked against the template as read now, since the record may have
            // changed after it was listed.
            if (includeIndex < 0 || includeIndex >= v.Includes.Count) return "That include no longer exists.";
            v.Includes.RemoveAt(includeIndex);
            return null;
        });

    /// <summary>Apply an OBTS mutation to a record, write one plugin, verify by re-parse. The record body is patched
    /// in place (PluginWriter.PatchRecordFields) so Properties, ROBTS and everything else survive unchanged.</summary>
    private object EditObts(int nodeId, Func<ObtsView, string?> mutate)
    {
        var esm = Esm();
        if (!esm.TryGetRecordNode(nodeId, out var node) || (node.Tag != "WEAP" && node.Tag != "ARMO" && node.Tag != "NPC_"))
            return new { Error = "Select a Weapon, Armor or NPC." };
        byte[] body;
        try { body = node.GetData(); } catch (Exception ex) { return new { Error = ex.Message }; }
        if (!TryParseObts(body, out var view))
            return new { Error = "This record has no object template (OBTS) to edit." };
        // The mutation runs on the parsed view before any save target is resolved; when it returns
        // an error, nothing is written.
        var mutErr = mutate(view);
        if (mutErr != null) return new { Error = mutErr };

        var (config, dataRoot, inspectionFailure) = ResolveSaveTarget(false, null);
        if (inspectionFailure != null) return new { Error = inspectionFailure };
        // Only the OBTS field is replaced; every other field of the body passes through.
        var newBody = PluginWriter.PatchRecordFields(body, new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["OBTS"] = BuildObts(view),
        });
        var writer = NewObjectWriter(config, dataRoot!, node.FormVersion, node.PluginLocalized);
        // Written as an override that keeps the record's signature and form id.
        writer.OverrideRecords.Add(new PluginWriter.OverrideRecord { Signature = node.Tag, FormId = node.FormId, Body = newBody });
        var (ok, path, bytes, message) = BuildAndWrite(writer, config, dataRoot!);
        if (!ok) return new { Error = message };
        // Verification reads back the file just written, not the in-memory bytes.
        var verified = VerifyObjectRoundTrip(File.ReadAllBytes(path!), node.Tag, node.FormId);
        return new { Ok = true, Path = path, Bytes = bytes, IncludeCount = view.Includes.Count, Verify = verified,
            Status = $"Wrote {node.Tag} {node.FormId:X8} object-template update to {config.ActiveFile} ({view.Includes.Count} mod include(s))." };
    }

    /// <summary>The "Show Mods" flow: starting from a record USING mods (weapon/armor/NPC/movable static), find
    /// ALL OMODs whose FormType matches the record's kind.</summary>
    public object OmodsForRecord(int nodeId, int limit = 4000)
    {
        var esm = Esm();
        if (!esm.TryGetRecordNode(nodeId, out var node)) return new { Error = "Select a record first." };
        // An OMOD's FormType is the (little-endian) signature of the record kind it applies to.
        uint formType = node.Tag switch
        {
            "WEAP" => 0x50414557u,
            "ARMO" => 0x4F4D5241u,
            "NPC_" => 0x5F43504Eu,
            "MSTT" => 0x5454534Du,
            _ => 0u,
        };
        // For example, "WEAP" is the bytes 57 45 41 50, which read little-endian as 0x50414557.
        // Kinds outside the four mapped signatures return an empty list without a lookup.
        if (formType == 0) return new { Signature = node.Tag, Omods = new List<object>(), Count = 0 };
        var omods = esm.OmodsByFormType(formType, limit);
        return new { Signature = node.Tag, FormType = formType.ToString("X8"), Omods = omods, Count = omods.Count };
    }
}
