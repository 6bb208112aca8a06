/*
 * Plain data shapes for a plugin definition: a list of masters, overrides that carry a signature,
 * form id, master and editor id plus edits, new records built from fields or a copy source and
 * then edited, and patches that pair a signature and its requirements with edits. No behaviour
 * lives here, so consumers decide how these objects are read and applied.
 */
namespace Server76.Logic.ModSupport;

public class EsmDefinition
{
    public List<string>? Masters { get; set; }
    public List<EsmOverrideDef>? Overrides { get; set; }
    public List<EsmNewRecordDef>? Records { get; set; }
    public List<EsmPatchDef>? Patches { get; set; }
}

public class EsmPatchDef
{
    public string? Signature { get; set; }
    public List<string>? Requires { get; set; }
    public List<EsmEditDef>? Edits { get; set; }
}

public class EsmOverrideDef
{
    public string? Signature { get; set; }
    public string? FormId { get; set; }
    public string? Master { get; set; }
    public string? EditorId { get; set; }
    public List<EsmEditDef>? Edits { get; set; }
}

public class EsmEditDef
{
    /// <summary>
    /// Op is an unchecked string, and the remaining properties are optional operands. Occurrence
    /// and All fall back to 0 and false when not set.
    /// </summary>
    public string? Op { get; set; }

    public string? Field { get; set; }
    public int Occurrence { get; set; }
    public bool All { get; set; }
    public List<EsmFieldDef>? Fields { get; set; }

    public string? ActorValue { get; set; }
    public double? Value { get; set; }

    public double? Float { get; set; }
    public long? Int { get; set; }
    public string? String { get; set; }
    public string? Hex { get; set; }
    public int? Offset { get; set; }
}

public class EsmNewRecordDef
{
    public string? Signature { get; set; }
    public string? FormId { get; set; }
    public string? EditorId { get; set; }
    public uint Flags { get; set; }
    public List<EsmFieldDef>? Fields { get; set; }
    public EsmCopySourceDef? CopyFrom { get; set; }
    public List<EsmEditDef>? Edits { get; set; }
}

public class EsmCopySourceDef
{
    public string? Signature { get; set; }
    public string? FormId { get; set; }
    public string? Master { get; set; }
    public string? EditorId { get; set; }
}

/// <summary>
/// Float, Int, String and Hex are independent nullable slots, and nothing in this type stops more
/// than one being set.
/// </summary>
public class EsmFieldDef
{
    public string? Sig { get; set; }
    public double? Float { get; set; }
    public long? Int { get; set; }
    public string? String { get; set; }
    public string? Hex { get; set; }
}
