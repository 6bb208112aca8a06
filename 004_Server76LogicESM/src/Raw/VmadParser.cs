/*
 * Reads a VMAD byte payload into a VmadDocument: a header, scripts with typed properties, then a
 * fragment section whose layout depends on the record type passed in. All reads go through one
 * private Cursor whose failure is sticky. A short or malformed payload therefore yields zeros or
 * empty strings, loops stop early, and the document comes back with IsPartial set. ReadValue
 * recurses through arrays and structs. Object references use the header's object format, or, for
 * quest alias scripts, the alias's own format.
 */
using System.Text;

namespace Server76.Logic.ESM.Raw;

/// <summary>
/// Decoded Papyrus VMAD data: the attached scripts, their properties and any
/// fragments. String slices are CK/Papyrus names and are not localized with
/// LString strings.
/// </summary>
public sealed class VmadDocument
{
    public short Version { get; set; }
    public short ObjectFormat { get; set; }
    public List<VmadScript> Scripts { get; } = new();
    public List<VmadFragment> Fragments { get; } = new();
    /// <summary>
    /// Set by Parse when any read failed; whatever was read before the failure is kept.
    /// </summary>
    public bool IsPartial { get; set; }
}

public sealed class VmadScript
{
    public string Name { get; set; }
    public byte Flags { get; set; }
    public List<VmadProperty> Properties { get; } = new();
    public string Source { get; set; }
    /// <summary>
    /// Stays -1 unless the script belongs to a quest alias, in which case ReadFragments sets the
    /// alias's position.
    /// </summary>
    public int AliasIndex { get; set; } = -1;
    public VmadObject AliasObject { get; set; }
}

public sealed class VmadProperty
{
    public string Name { get; set; }
    public byte Type { get; set; }
    public byte Status { get; set; }
    public VmadValue Value { get; set; }
    public override string ToString() => $"{Name}={Value}";
}

public sealed class VmadFragment
{
    public uint Stage { get; set; }
    public uint StageIndex { get; set; }
    public byte Unknown { get; set; }
    public string ScriptName { get; set; }
    public string FunctionName { get; set; }
}

public sealed class VmadObject
{
    public uint FormId { get; set; }
    public short Alias { get; set; }
    public bool HasAlias => Alias >= 0;
    public override string ToString() => $"Object 0x{FormId:X8} alias={(HasAlias ? Alias.ToString() : "None")}";
}

public sealed class VmadStructMember
{
    public string Name { get; set; }
    public byte Type { get; set; }
    public byte Status { get; set; }
    public VmadValue Value { get; set; }
    public override string ToString() => $"{Name}={Value}";
}

public sealed class VmadValue
{
    public byte Type { get; set; }
    public object Value { get; set; }
    /// <summary>
    /// Lists and struct members print through their own ToString, so an array shows as [1, 2] and a
    /// struct as {Name=Value}.
    /// </summary>
    public override string ToString() => Value switch
    {
        null => "None",
        string s => "\"" + s + "\"",
        VmadObject o => o.ToString(),
        IReadOnlyList<VmadValue> l => "[" + string.Join(", ", l) + "]",
        IReadOnlyList<VmadStructMember> m => "{" + string.Join(", ", m) + "}",
        _ => Convert.ToString(Value),
    };
}

public static class VmadParser
{
    /// <summary>
    /// A null payload is treated as empty, so the first read fails and the result is an empty
    /// document with IsPartial true. For record types other than INFO, PACK, SCEN, PERK, TERM and
    /// QUST, trailing bytes are left unread and the document is not marked partial.
    /// </summary>
    public static VmadDocument Parse(string recordType, byte[] data)
    {
        var document = new VmadDocument();
        var c = new Cursor(data);
        document.Version = c.S16();
        document.ObjectFormat = c.S16();
        var mainCount = c.U16();
        for (var i = 0; i < mainCount && c.Ok; i++)
            document.Scripts.Add(ReadScript(c, document.ObjectFormat, $"main[{i}]"));
        // Fragment data is only read when bytes remain after the main scripts.
        if (c.Ok && c.Remaining > 0) ReadFragments(recordType, c, document);
        document.IsPartial = !c.Ok;
        return document;
    }

    private static VmadScript ReadScript(Cursor c, short objectFormat, string source)
    {
        // Layout is name, flags byte, property count, then per property: name, type byte, status
        // byte, and a value whose layout the type selects.
        var script = new VmadScript { Name = c.WStr(), Flags = c.U8(), Source = source };
        var count = c.U16();
        for (var i = 0; i < count && c.Ok; i++)
        {
            var name = c.WStr(); var type = c.U8(); var status = c.U8();
            script.Properties.Add(new VmadProperty { Name = name, Type = type, Status = status, Value = ReadValue(c, type, objectFormat) });
        }
        return script;
    }

    private static void ReadFragments(string recordType, Cursor c, VmadDocument doc)
    {
        switch (recordType)
        {
            // A dropped signed byte, a flags byte, one script, then one fragment for each of the
            // low three flag bits that is set.
            case "INFO" or "PACK" or "SCEN":
                c.S8();
                var fragmentFlags = c.U8();
                var entry = ReadScript(c, doc.ObjectFormat, "fragment-entry");
                doc.Scripts.Add(entry);
                // Only bits 0 to 2 count: flags 0b1101 mask to 0b101 and give two fragments.
                var bits = PopCount(fragmentFlags & 0b111);
                for (var i = 0; i < bits && c.Ok; i++)
                {
                    _ = c.U8();
                    doc.Fragments.Add(new VmadFragment { ScriptName = c.WStr(), FunctionName = c.WStr() });
                }
                break;
            // A dropped signed byte, one script, a 16-bit fragment count, then stage, a byte,
            // script name and function name per fragment.
            case "PERK" or "TERM":
                c.S8();
                doc.Scripts.Add(ReadScript(c, doc.ObjectFormat, "fragment-entry"));
                var count = c.U16();
                for (var i = 0; i < count && c.Ok; i++)
                    doc.Fragments.Add(new VmadFragment { Stage = c.U32(), Unknown = c.U8(), ScriptName = c.WStr(), FunctionName = c.WStr() });
                break;
            case "QUST":
                c.S8();
                var qstCount = c.U16();
                var fileName = c.WStr();
                // An empty file name means no script follows, so no flags byte or properties are
                // read.
                if (!string.IsNullOrEmpty(fileName))
                {
                    var script = new VmadScript { Name = fileName, Flags = c.U8(), Source = "fragment-entry" };
                    var propertyCount = c.U16();
                    for (var i = 0; i < propertyCount && c.Ok; i++)
                    {
                        var name = c.WStr(); var type = c.U8(); var status = c.U8();
                        script.Properties.Add(new VmadProperty { Name = name, Type = type, Status = status, Value = ReadValue(c, type, doc.ObjectFormat) });
                    }
                    doc.Scripts.Add(script);
                }
                for (var i = 0; i < qstCount && c.Ok; i++)
                    doc.Fragments.Add(new VmadFragment { Stage = c.U32(), StageIndex = c.U32(), Unknown = c.U8(), ScriptName = c.WStr(), FunctionName = c.WStr() });
                var aliasCount = c.U16();
                for (var alias = 0; alias < aliasCount && c.Ok; alias++)
                {
                    var owner = ReadObject(c, doc.ObjectFormat);
                    c.S16(); // VersionOverride
                    // Scripts on this alias use the alias's own object format, which changes how
                    // object values inside them are laid out.
                    var scriptObjectFormat = c.S16();
                    var aliasScripts = c.U16();
                    for (var scriptIndex = 0; scriptIndex < aliasScripts && c.Ok; scriptIndex++)
                    {
                        var aliasScript = ReadScript(c, scriptObjectFormat, $"alias[{alias}]");
                        aliasScript.AliasIndex = alias;
                        aliasScript.AliasObject = owner;
                        doc.Scripts.Add(aliasScript);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Types 11 to 17 are arrays whose element type is the type minus 10, so 12 reads strings and
    /// 17 reads structs. Types 6, 8 to 10 and anything above 17 go to Unsupported.
    /// </summary>
    private static VmadValue ReadValue(Cursor c, byte type, short objectFormat) => type switch
    {
        0 => new VmadValue { Type = type, Value = null },
        1 => new VmadValue { Type = type, Value = ReadObject(c, objectFormat) },
        2 => new VmadValue { Type = type, Value = c.WStr() },
        3 => new VmadValue { Type = type, Value = c.S32() },
        4 => new VmadValue { Type = type, Value = c.F32() },
        5 => new VmadValue { Type = type, Value = c.U8() != 0 },
        >= 11 and <= 17 => ReadArray(type, c, objectFormat),
        7 => ReadStruct(c, objectFormat),
        _ => Unsupported(c, type),
    };

    private static VmadValue ReadArray(byte type, Cursor c, short objectFormat)
    {
        // A huge count from bad data ends at the first failed read, because c.Ok turns false.
        var count = c.U32();
        var values = new List<VmadValue>();
        for (var i = 0u; i < count && c.Ok; i++) values.Add(ReadValue(c, (byte)(type - 10), objectFormat));
        return new VmadValue { Type = type, Value = values };
    }

    private static VmadValue ReadStruct(Cursor c, short objectFormat)
    {
        var count = c.U32();
        var members = new List<VmadStructMember>();
        for (var i = 0u; i < count && c.Ok; i++)
        {
            var name = c.WStr(); var type = c.U8(); var status = c.U8();
            members.Add(new VmadStructMember { Name = name, Type = type, Status = status, Value = ReadValue(c, type, objectFormat) });
        }
        return new VmadValue { Type = 7, Value = members };
    }

    /// <summary>
    /// Both layouts take eight bytes. Format 2, for example, reads a dropped 16-bit value, the
    /// alias, then the FormID.
    /// </summary>
    private static VmadObject ReadObject(Cursor c, short objectFormat)
    {
        // Object format 1 is FormID, alias, unused; any other format is
        // unused, alias, FormID.
        if (objectFormat == 1)
        {
            var formIdV1 = c.U32();
            var alias = c.S16(); c.U16();
            return new VmadObject { FormId = formIdV1, Alias = alias };
        }
        c.U16();
        var high = c.S16();
        var formId = c.U32();
        return new VmadObject { FormId = formId, Alias = high };
    }

    private static VmadValue Unsupported(Cursor c, byte type)
    {
        // Failing the cursor stops every outer loop and makes Parse report IsPartial, because no
        // length is known for this type.
        c.Ok = false;
        return new VmadValue { Type = type, Value = $"<type {type}?>" };
    }

    /// <summary>
    /// Counts set bits by shifting right; 5 (0b101) gives 2.
    /// </summary>
    private static int PopCount(int value)
    {
        var count = 0;
        for (; value != 0; value >>= 1) count += value & 1;
        return count;
    }

    /// <summary>
    /// Reads values in sequence. Once Need fails, Ok stays false and every later read returns 0 or
    /// an empty string without moving the offset.
    /// </summary>
    private sealed class Cursor
    {
        private readonly byte[] _data;
        private int _offset;
        public bool Ok { get; set; } = true;
        public Cursor(byte[] data) { _data = data ?? Array.Empty<byte>(); }
        public int Remaining => Math.Max(0, _data.Length - _offset);
        public byte U8() => Need(1) ? _data[_offset++] : (byte)0;
        public sbyte S8() => unchecked((sbyte)U8());
        public ushort U16() { if (!Need(2)) return 0; var v = BitConverter.ToUInt16(_data, _offset); _offset += 2; return v; }
        public short S16() { if (!Need(2)) return 0; var v = BitConverter.ToInt16(_data, _offset); _offset += 2; return v; }
        public uint U32() { if (!Need(4)) return 0; var v = BitConverter.ToUInt32(_data, _offset); _offset += 4; return v; }
        public int S32() { if (!Need(4)) return 0; var v = BitConverter.ToInt32(_data, _offset); _offset += 4; return v; }
        public float F32() { if (!Need(4)) return 0; var v = BitConverter.ToSingle(_data, _offset); _offset += 4; return v; }
        /// <summary>
        /// A 16-bit byte count followed by that many UTF-8 bytes, with no terminator; a count of 0
        /// gives an empty string.
        /// </summary>
        public string WStr() { var n = U16(); if (!Need(n)) return string.Empty; var s = Encoding.UTF8.GetString(_data, _offset, n); _offset += n; return s; }
        private bool Need(int count)
        {
            // Checking Ok first keeps a failure from being undone by a later, smaller read that
            // would fit.
            if (!Ok || _offset + count > _data.Length) { Ok = false; return false; }
            return true;
        }
    }
}
