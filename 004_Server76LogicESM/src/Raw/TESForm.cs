using System.Numerics;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Raw;

/// <summary>A record, read on demand.</summary>
public class TESForm
{
    protected readonly EsmNode Node;
    public TESForm(EsmNode node) { Node = node; }

    public uint FormId => Node.FormId;
    public string Signature => Node.Tag;                    // four chars: 'W' 'E' 'A' 'P'
    public ESMProcessor.FormType FormType
        => Enum.TryParse<ESMProcessor.FormType>("SIG_" + Signature, out var t) ? t : ESMProcessor.FormType.SIG_NONE;
    public uint Flags => Node.Flags;
    public ushort FormVersion => Node.FormVersion;
    public uint ResourceId => Node.ResourceId;
    public uint ParentObjectFormId => Node.ParentObjectFormId;

    /// <summary>True when any group this record is nested in, walking up the parent chain,
    /// is a world-children group (group type 1).</summary>
    public bool InWorldSpace
    {
        get
        {
            // This checks every enclosing group up to the root, not only the immediate parent.
            for (var p = Node.Parent; p != null; p = p.Parent)
                if (p.IsGroup && p.GroupType == 1) return true;
            return false;
        }
    }
    /// <summary>True when the source record's own compression bit was set.</summary>
    public bool IsCompressed => Node.Compressed;

    /// <summary>EditorID (EDID).</summary>
    public string EditorId => Node.EditorId;

    /// <summary>Escape hatch: the underlying node, for anything the typed getters below don't cover.</summary>
    public EsmNode SourceNode => Node;

    /// <summary>True when this record's type is one of those wrapped as a
    /// <see cref="TESObjectREFR"/>.</summary>
    public bool IsReference => FormType switch
    {
        ESMProcessor.FormType.SIG_ACHR or ESMProcessor.FormType.SIG_ACTI or ESMProcessor.FormType.SIG_ADDN or
        ESMProcessor.FormType.SIG_CONT or ESMProcessor.FormType.SIG_DOOR or ESMProcessor.FormType.SIG_LIGH or
        ESMProcessor.FormType.SIG_REFR or ESMProcessor.FormType.SIG_SCOL or ESMProcessor.FormType.SIG_STAT or
        ESMProcessor.FormType.SIG_TERM or ESMProcessor.FormType.SIG_PLYR => true,
        _ => false,
    };

    /// <summary>Data payload, decompressed if needed.</summary>
    public byte[] GetData() => Node.GetData();

    // ---- Field access ------------------------------------------------------
    // String-keyed overloads are the public surface; everything is stored as uint.

    public IEnumerable<EsmField> Fields() => Node.Fields();

    public byte[] Field(string sig) => Field(ToSig(sig));
    public byte[] Field(uint sig)
    {
        // Only the first match is returned; repeated fields need AllFields. The result is null
        // when the field is absent.
        foreach (var f in Node.Fields()) if (f.Type == sig) return f.Data;
        return null;
    }

    /// <summary>Every match, for fields that legitimately repeat (MODL, NAME, XESP, …).</summary>
    public IEnumerable<byte[]> AllFields(string sig)
    {
        uint s = ToSig(sig);
        foreach (var f in Node.Fields()) if (f.Type == s) yield return f.Data;
    }

    public bool HasField(string sig) => Field(sig) != null;

    /// <summary>FormID reference (4 bytes, uint32).</summary>
    public uint? GetFormId(string sig) => Field(sig) is { Length: >= 4 } d ? BitConverter.ToUInt32(d, 0) : null;

    /// <summary>Lstring/Zstring field, decoded as UTF-8 up to the first NUL.
    /// A 4-byte field may be an Lstring index into the string tables: a table hit
    /// wins, anything else falls back to the raw bytes.</summary>
    public string GetString(string sig)
    {
        if (Field(sig) is not { } b) return null;
        if (b.Length == 4)
        {
            var resolved = EsmLocalization.Resolve(BitConverter.ToUInt32(b, 0));
            // A short zstring plus its NUL is also 4 bytes, so a miss or empty lookup falls back
            // to decoding the raw bytes.
            if (!string.IsNullOrEmpty(resolved)) return resolved;
        }
        var i = Array.IndexOf(b, (byte)0);
        return System.Text.Encoding.UTF8.GetString(b, 0, i < 0 ? b.Length : i);
    }

    public float? GetFloat(string sig) => Field(sig) is { Length: >= 4 } d ? BitConverter.ToSingle(d, 0) : null;
    public int?   GetInt(string sig)   => Field(sig) is { Length: >= 4 } d ? BitConverter.ToInt32(d, 0) : null;

    /// <summary>Schema-driven name=value list for a field. Null when the field is absent.</summary>
    public List<KeyValuePair<string, string>> DecodeField(string sig)
        => Field(sig) is { } data ? EsmSchemas.Decode(Signature, ToSig(sig), data, FormVersion, null) : null;

    /// <summary>Attack behavior plan for this record, built by the attack behavior resolver.</summary>
    public EsmAttackBehaviorPlan GetAttackBehavior(EsmIndex index)
        => EsmAttackBehaviorResolver.Build(this, index);

    /// <summary>Return a typed wrapper for this record, or null for a group header.</summary>
    public static TESForm Wrap(EsmNode node)
    {
        if (node == null || node.IsGroup) return null;
        var form = new TESForm(node);
        // A plain TESForm is built first only to read FormType, then replaced by a TESObjectREFR
        // for reference types.
        return form.IsReference ? new TESObjectREFR(node) : form;
    }

    /// <summary>Pack a four-char signature into the uint form the Field dictionary uses.</summary>
    public static uint ToSig(string s) => s[0] | ((uint)s[1] << 8) | ((uint)s[2] << 16) | ((uint)s[3] << 24);

    public override string ToString() =>
        $"{Signature} [{FormId:X8}]{(string.IsNullOrEmpty(EditorId) ? "" : " \"" + EditorId + "\"")}";
}

/// <summary>A placed reference. Position/rotation are the fields every downstream
/// consumer wants, so they're hoisted rather than buried in AllFields("DATA").</summary>
public sealed class TESObjectREFR : TESForm
{
    public TESObjectREFR(EsmNode node) : base(node) { }

    /// <summary>NAME — base object the REFR instantiates (STAT, MSTT, LIGH, CONT, …)</summary>
    public uint BaseObjectFormId => GetFormId("NAME") ?? 0;

    /// <summary>XSCL, absent meaning 1.0.</summary>
    public float Scale => GetFloat("XSCL") ?? 1f;

    /// <summary>DATA as stored: Position.xyz then Rotation.xyz, all float32, rotation in radians.</summary>
    public Vector3 Position => Field("DATA") is { Length: >= 12 } d
        ? new Vector3(BitConverter.ToSingle(d, 0), BitConverter.ToSingle(d, 4), BitConverter.ToSingle(d, 8))
        : default;

    /// <summary>
    /// This needs the full 24 bytes, so a 12-byte DATA gives a position but a zero rotation.
    /// </summary>
    public Vector3 Rotation => Field("DATA") is { Length: >= 24 } d
        ? new Vector3(BitConverter.ToSingle(d, 12), BitConverter.ToSingle(d, 16), BitConverter.ToSingle(d, 20))
        : default;

    /// <summary>Rotation in degrees.</summary>
    public Vector3 RotationDegrees => Rotation * (180f / MathF.PI);
}
