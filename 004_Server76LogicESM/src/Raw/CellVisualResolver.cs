/*
 * Builds a render plan for a CELL record by turning each placed reference into a CellVisualObject
 * that carries its transform plus the model paths, light data and material swaps of its base form,
 * all fetched through the injected form lookup. Both Resolve overloads share one path: FromCell
 * seeds the plan, each reference is copied, ApplyBaseObject fills the base-form data, and
 * ResolveObjectSwaps then reads the reference's XMSP swap and the base's MODS swap. Notes are
 * added when the input is not a CELL, when nothing was found, or when objects lack model paths.
 */
using System.Numerics;
using System.Text;

namespace Server76.Logic.ESM.Raw;

public sealed class CellVisualResolver
{
    /// <summary>
    /// Lookup from form id to form, used for base objects and MSWP forms; a null result leaves the
    /// matching fields empty.
    /// </summary>
    private readonly Func<uint, TESForm?> _getForm;

    public CellVisualResolver(Func<uint, TESForm?> getForm)
    {
        _getForm = getForm ?? throw new ArgumentNullException(nameof(getForm));
    }

    public CellVisualPlan Resolve(TESForm? cell, IEnumerable<EsmNode> records)
    {
        var plan = FromCell(cell);
        // A non-CELL input still returns a plan, carrying the identity FromCell copied plus an
        // explanatory note.
        if (cell == null || cell.Signature != "CELL")
        {
            plan.Notes.Add("Select a CELL record to build a cell visual plan.");
            return plan;
        }

        foreach (var node in records ?? Enumerable.Empty<EsmNode>())
        {
            if (node == null || node.IsGroup)
                continue;
            // The records are scanned flat, so only those whose parent object id equals the cell's
            // form id belong to this cell.
            if (node.ParentObjectFormId != cell.FormId)
                continue;
            if (!ReferenceTypes.Contains(node.Tag))
                continue;

            var refr = TESForm.Wrap(node) as TESObjectREFR;
            if (refr == null)
                continue;

            // A scale of zero or below becomes 1, so a reference with scale 0 is drawn at normal
            // size.
            var item = new CellVisualObject
            {
                ReferenceFormId = refr.FormId,
                ReferenceSignature = refr.Signature,
                ReferenceEditorId = refr.EditorId,
                BaseFormId = refr.BaseObjectFormId,
                Position = refr.Position,
                Rotation = refr.RotationDegrees,
                Scale = refr.Scale <= 0f ? 1f : refr.Scale,
            };

            // A base id of 0 skips the lookup; ApplyBaseObject then gets null and leaves every
            // base field null or 0.
            var source = refr.BaseObjectFormId == 0 ? null : _getForm(refr.BaseObjectFormId);
            ApplyBaseObject(item, source);
            item.ReferenceMaterialSwapId = refr.GetFormId("XMSP") ?? 0;
            // This has to run after ApplyBaseObject and the XMSP assignment, because it reads both
            // swap ids they set.
            ResolveObjectSwaps(item, _getForm);
            plan.Objects.Add(item);
        }

        if (plan.Objects.Count == 0)
            plan.Notes.Add("No placed references were found under this CELL in the loaded raw ESM tree.");
        // For example, 3 of 10 objects without paths gives the note "3 placed refs have no ...".
        var missing = plan.Objects.Count(o => o.ModelPaths.Count == 0);
        if (missing > 0)
            plan.Notes.Add($"{missing} placed refs have no directly resolved MODL/MOD2-MOD5 model path yet.");

        return plan;
    }

    /// <summary>
    /// Unlike the EsmNode overload, references here are not filtered by parent cell or reference
    /// tag; only null entries are skipped.
    /// </summary>
    public CellVisualPlan Resolve(TESForm? cell, IEnumerable<TESObjectREFR> references)
    {
        var plan = FromCell(cell);
        if (cell == null || cell.Signature != "CELL")
        {
            plan.Notes.Add("Select a CELL record to build a cell visual plan.");
            return plan;
        }

        foreach (var refr in references ?? Enumerable.Empty<TESObjectREFR>())
        {
            if (refr == null)
                continue;

            var item = new CellVisualObject
            {
                ReferenceFormId = refr.FormId,
                ReferenceSignature = refr.Signature,
                ReferenceEditorId = refr.EditorId,
                BaseFormId = refr.BaseObjectFormId,
                Position = refr.Position,
                Rotation = refr.RotationDegrees,
                Scale = refr.Scale <= 0f ? 1f : refr.Scale,
            };

            var source = refr.BaseObjectFormId == 0 ? null : _getForm(refr.BaseObjectFormId);
            ApplyBaseObject(item, source);
            item.ReferenceMaterialSwapId = refr.GetFormId("XMSP") ?? 0;
            ResolveObjectSwaps(item, _getForm);
            plan.Objects.Add(item);
        }

        if (plan.Objects.Count == 0)
            plan.Notes.Add("No placed references were found under this CELL in the loaded raw ESM tree.");
        var missing = plan.Objects.Count(o => o.ModelPaths.Count == 0);
        if (missing > 0)
            plan.Notes.Add($"{missing} placed refs have no directly resolved MODL/MOD2-MOD5 model path yet.");

        return plan;
    }

    public static void ResolveObjectSwaps(CellVisualObject item, Func<uint, TESForm?> getForm)
    {
        if (item == null || getForm == null)
            return;

        // Clearing first means a repeated call replaces the list instead of doubling it; the
        // reference's pairs come before the base's, and getForm is called even for an id of 0.
        item.MaterialSubstitutions.Clear();
        item.MaterialSubstitutions.AddRange(ReadMswpSubstitutions(getForm(item.ReferenceMaterialSwapId)));
        item.MaterialSubstitutions.AddRange(ReadMswpSubstitutions(getForm(item.BaseMaterialSwapId)));
    }

    public static List<(string Source, string Target)> ReadMswpSubstitutions(TESForm? mswp)
    {
        var result = new List<(string Source, string Target)>();
        if (mswp == null || !string.Equals(mswp.Signature, "MSWP", StringComparison.Ordinal))
            return result;

        // Each BNAM sets the pending source and the next SNAM pairs with it; a second BNAM
        // replaces it, an SNAM with no pending source is ignored, and pairs with a blank side are
        // dropped.
        string? pending = null;
        foreach (var field in mswp.Fields())
        {
            if (field.Tag == "BNAM")
            {
                pending = ReadZString(field.Data);
            }
            else if (field.Tag == "SNAM" && pending != null)
            {
                var target = ReadZString(field.Data);
                if (!string.IsNullOrWhiteSpace(pending) && !string.IsNullOrWhiteSpace(target))
                    result.Add((pending, target));
                pending = null;
            }
        }
        return result;
    }

    public static bool IsVisualReference(EsmNode? node)
    {
        return node != null && !node.IsGroup && ReferenceTypes.Contains(node.Tag);
    }

    public static void ApplyCellData(CellVisualPlan plan, TESForm? cell)
    {
        if (plan == null || cell == null)
            return;

        plan.CellFormId = cell.FormId;
        plan.CellSignature = cell.Signature;
        plan.CellEditorId = cell.EditorId;
        // The cell's parent object id is taken as its world space without further checks.
        plan.WorldSpaceFormId = cell.ParentObjectFormId;

        var xclc = cell.Field("XCLC");
        // XCLC holds grid X at offset 0 and Y at offset 4; a field shorter than 8 bytes leaves
        // CellX and CellY unchanged.
        if (xclc != null && xclc.Length >= 8)
        {
            plan.CellX = BitConverter.ToInt32(xclc, 0);
            plan.CellY = BitConverter.ToInt32(xclc, 4);
        }
    }

    public static CellVisualPlan FromCell(TESForm? cell)
    {
        return new CellVisualPlan
        {
            CellFormId = cell?.FormId ?? 0,
            CellSignature = cell?.Signature,
            CellEditorId = cell?.EditorId,
        };
    }

    public static void ApplyBaseObject(CellVisualObject item, TESForm? source)
    {
        item.BaseSignature = source?.Signature;
        item.BaseEditorId = source?.EditorId;
        item.BaseMaterialSwapId = source?.GetFormId("MODS") ?? 0;
        AddModelPaths(item, source);
        if (string.Equals(source?.Signature, "LIGH", StringComparison.Ordinal))
            ApplyLight(item, source!);
    }

    private static void ApplyLight(CellVisualObject item, TESForm source)
    {
        var data = source.Field("DATA");
        // DATA must reach byte 10: the radius is read at offset 4 and the colour bytes at 8 to 10,
        // so a byte of 255 maps to 1.0 and 128 to about 0.502.
        if (data == null || data.Length < 11)
            return;
        var radius = BitConverter.ToUInt32(data, 4);
        item.LightColor = new Vector3(data[8] / 255f, data[9] / 255f, data[10] / 255f);
        // The radius is unsigned, so this fallback applies only when it is exactly 0.
        item.LightRadius = radius <= 0 ? 800 : radius;
    }

    private static void AddModelPaths(CellVisualObject item, TESForm? source)
    {
        if (source == null)
            return;
        foreach (var field in source.Fields())
        {
            if (field.Tag is not ("MODL" or "MOD2" or "MOD3" or "MOD4" or "MOD5"))
                continue;
            var path = NormalizePath(ReadZString(field.Data));
            // Only .nif paths are kept, and duplicates are compared case-insensitively, so
            // "meshes\a.nif" after "Meshes\A.nif" is dropped.
            if (!string.IsNullOrWhiteSpace(path) && path.EndsWith(".nif", StringComparison.OrdinalIgnoreCase) && !item.ModelPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                item.ModelPaths.Add(path);
        }
    }

    private static string? ReadZString(byte[]? data)
    {
        if (data == null || data.Length == 0)
            return null;
        // Decoding stops at the first zero byte; with no terminator the whole array is decoded,
        // and an empty array gives null.
        var end = Array.IndexOf(data, (byte)0);
        if (end < 0)
            end = data.Length;
        return Encoding.UTF8.GetString(data, 0, end);
    }

    private static string? NormalizePath(string? path)
    {
        // For example, "/Meshes/Foo/Bar.nif" becomes "Meshes\Foo\Bar.nif".
        return path?.Replace('/', '\\').TrimStart('\\');
    }

    /// <summary>
    /// Record tags treated as placed references, compared case-sensitively by the EsmNode overload
    /// and IsVisualReference.
    /// </summary>
    private static readonly HashSet<string> ReferenceTypes = new(StringComparer.Ordinal)
    {
        "REFR", "ACHR", "PGRE", "PHZD", "PMIS", "PARW", "PBEA", "PFLA", "PCON", "PBAR", "PLYR",
    };
}
