/*
 * Holds the worked-out appearance of an NPC record: the related forms (NPC, appearance source,
 * template, race, skin, outfit), hair and body values, and lists of head parts, model and texture
 * candidates, references and notes. Each list on NpcVisualPlan is a readonly field created empty,
 * so callers fill it in place rather than replacing it. Summary and the small Describe helpers
 * turn the plan into readable text. Model, texture and reference entries reuse
 * NpcVisualPlan.Describe for their form text, so every form is printed the same way.
 */
using Server76.Logic.ESM.Raw;

namespace Server76.Logic.ESM.Raw;

public sealed class NpcVisualPlan
{
    public TESForm? Npc { get; set; }
    public TESForm? AppearanceSource { get; set; }
    public uint? TemplateFormId { get; set; }
    public TESForm? Template { get; set; }
    /// <summary>
    /// Starts as "M" until something assigns it. Summary prints it unconditionally, so a null value
    /// shows as an empty label.
    /// </summary>
    public string? AssumedGender { get; set; } = "M";
    public TESForm? Race { get; set; }
    public string? RaceSkeletonPath { get; set; }
    public TESForm? Skin { get; set; }
    public TESForm? DefaultOutfit { get; set; }
    public float? HairRemapIndex { get; set; }
    public uint? HairColorRgb { get; set; }
    public float? FacialHairRemapIndex { get; set; }
    public uint? FacialHairColorRgb { get; set; }
    public BodyMorphValues? BodyMorphs { get; set; }

    public readonly List<TESForm> HeadParts = new();
    public readonly List<TESForm> OutfitItems = new();
    public readonly List<TESForm> ArmorAddons = new();
    public readonly List<FaceMorph> FaceMorphs = new();
    public readonly List<NpcFaceTintLayer> FaceTintLayers = new();
    public readonly List<NpcVisualModelCandidate> Models = new();
    public readonly List<NpcVisualTextureCandidate> Textures = new();
    public readonly List<NpcVisualReference> References = new();
    public readonly List<string> Notes = new();
    public readonly List<(string Index, string Path)> MaterialSubstitutions = new();
    public readonly List<string> MaterialSwapSources = new();

    public string Summary
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"NPC: {Describe(Npc)}");
            // Printed only when it is a different form from Npc. If Npc is null, Npc?.FormId is
            // null, so any non-null source counts as different and is listed.
            if (AppearanceSource != null && AppearanceSource.FormId != Npc?.FormId)
                sb.AppendLine($"Appearance source: {Describe(AppearanceSource)}");
            if (Template != null)
                sb.AppendLine($"Template: {Describe(Template)}");
            if (Race != null)
                sb.AppendLine($"Race: {Describe(Race)}");
            if (Skin != null)
                sb.AppendLine($"Skin: {Describe(Skin)}");
            if (DefaultOutfit != null)
                sb.AppendLine($"Default outfit: {Describe(DefaultOutfit)}");
            sb.AppendLine($"Assumed gender: {AssumedGender}");
            sb.AppendLine($"Head parts: {HeadParts.Count}");
            sb.AppendLine($"Outfit items: {OutfitItems.Count}");
            sb.AppendLine($"Armor addons: {ArmorAddons.Count}");
            sb.AppendLine($"Model paths: {Models.Count}");
            sb.AppendLine($"Texture paths: {Textures.Count}");
            // The null-conditional plus "== true" skips both a missing BodyMorphs object and one
            // whose values are all zero.
            if (BodyMorphs?.HasValues == true)
                sb.AppendLine($"Body morphs: {BodyMorphs.Describe()}");
            if (FaceMorphs.Count > 0)
            {
                sb.AppendLine($"Face morphs: {FaceMorphs.Count}");
                foreach (var m in FaceMorphs)
                    sb.AppendLine($"  {m.Region}: {m.Describe()}");
            }
            if (FaceTintLayers.Count > 0)
            {
                sb.AppendLine($"Face tint layers: {FaceTintLayers.Count}");
                // Lists at most eight layers. For example, eleven layers give eight lines followed
                // by "+3 more".
                foreach (var layer in FaceTintLayers.Take(8))
                    sb.AppendLine($"  {layer.Describe()}");
                if (FaceTintLayers.Count > 8)
                    sb.AppendLine($"  +{FaceTintLayers.Count - 8} more");
            }
            // TrimEnd drops the newline left by the last AppendLine, so the text never ends with a
            // blank line.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// Returns "(none)" for null. Otherwise it returns the signature, the form id as eight
    /// uppercase hex digits, and the editor id in quotes only when it is non-empty. For example, id
    /// 0x1A2B with no editor id gives "... 0x00001A2B".
    /// </summary>
    public static string Describe(TESForm? form)
    {
        if (form == null)
            return "(none)";
        var id = string.IsNullOrEmpty(form.EditorId) ? "" : $" \"{form.EditorId}\"";
        return $"{form.Signature} 0x{form.FormId:X8}{id}";
    }
}

public sealed class BodyMorphValues
{
    public float Head { get; set; }
    public float UpperTorso { get; set; }
    public float Arms { get; set; }
    public float LowerTorso { get; set; }
    public float Legs { get; set; }

    /// <summary>
    /// True if any of the five values is non-zero. An all-zero set is treated as having no morphs
    /// and is left out of Summary.
    /// </summary>
    public bool HasValues =>
        Head != 0f || UpperTorso != 0f || Arms != 0f || LowerTorso != 0f || Legs != 0f;

    public string Describe() =>
        $"Head {Head:0.###}, Upper {UpperTorso:0.###}, Arms {Arms:0.###}, Lower {LowerTorso:0.###}, Legs {Legs:0.###}";
}

public sealed class FaceMorph
{
    public uint Index { get; set; }
    public string? Region { get; set; }
    public float[]? Values { get; set; }

    /// <summary>
    /// Values is read positionally: 0–2 are translation, 3–5 rotation and 6 scale. Each group falls
    /// back to zeros when the array is too short. For example, a four-element array yields a
    /// translation but a zero rotation.
    /// </summary>
    public (float Tx, float Ty, float Tz) Translation => Values is { Length: >= 3 }
        ? (Values[0], Values[1], Values[2])
        : (0f, 0f, 0f);

    public (float Rx, float Ry, float Rz) Rotation => Values is { Length: >= 6 }
        ? (Values[3], Values[4], Values[5])
        : (0f, 0f, 0f);

    /// <summary>
    /// Falls back to 0, not 1, when fewer than seven values exist.
    /// </summary>
    public float Scale => Values is { Length: >= 7 } ? Values[6] : 0f;

    /// <summary>
    /// Lists every value, even beyond the seventh. A null array gives an empty string.
    /// </summary>
    public string Describe() => Values != null ? string.Join(", ", Values.Select(v => v.ToString("0.###"))) : "";
}

public sealed class NpcFaceTintLayer
{
    public short DataType { get; set; }
    public ushort Index { get; set; }
    public float Value { get; set; }
    public bool HasData { get; set; }
    public bool HasColor { get; set; }
    public byte Red { get; set; }
    public byte Green { get; set; }
    public byte Blue { get; set; }
    public byte Alpha { get; set; }
    public short? TemplateColorIndex { get; set; }

    /// <summary>
    /// Only codes 0, 1 and 2 have names. Any other DataType shows as "Unknown".
    /// </summary>
    public string DataTypeText => DataType switch
    {
        0 => "Value",
        1 => "Color",
        2 => "Value/Color",
        _ => "Unknown"
    };

    /// <summary>
    /// Packs the colour as 0xRRGGBB and leaves Alpha out. For example, Red 255, Green 128, Blue 0
    /// gives 0xFF8000.
    /// </summary>
    public uint Rgb => ((uint)Red << 16) | ((uint)Green << 8) | Blue;

    /// <summary>
    /// The value, colour and template parts are each added only when their flag or index is
    /// present. For example, a colour-only layer prints "3 (Color) RGB(10, 20, 30)".
    /// </summary>
    public string Describe()
    {
        var value = HasData ? $" value {Value:0.###}" : "";
        var color = HasColor ? $" RGB({Red}, {Green}, {Blue})" : "";
        var template = TemplateColorIndex is { } t ? $" template {t}" : "";
        return $"{Index} ({DataTypeText}){value}{color}{template}";
    }
}

public sealed class NpcVisualModelCandidate
{
    public string Part { get; set; }
    public TESForm? Source { get; set; }
    public string Field { get; set; }
    public string? Gender { get; set; }
    public string Path { get; set; }
    public string Status { get; set; }
    public float? GrayscaleRemap { get; set; }
    public uint? TintRgb { get; set; }
    /// <summary>
    /// Holds -1 until a caller assigns an index.
    /// </summary>
    public int AttachIndex { get; set; } = -1;
    public bool ApplyFaceMorphs { get; set; }
    public bool ApplyFaceTint { get; set; }

    public string SourceText => NpcVisualPlan.Describe(Source);
}

public sealed class NpcVisualReference
{
    public string Role { get; set; }
    public uint FormId { get; set; }
    public TESForm? Form { get; set; }
    /// <summary>
    /// When Form is null, it shows the raw id marked "(unresolved)" instead of the formatted form.
    /// </summary>
    public string TargetText => Form == null
        ? $"0x{FormId:X8} (unresolved)"
        : NpcVisualPlan.Describe(Form);
}

public sealed class NpcVisualTextureCandidate
{
    public string Role { get; set; }
    public TESForm? Source { get; set; }
    public string Field { get; set; }
    public string Path { get; set; }

    public string SourceText => NpcVisualPlan.Describe(Source);
}
