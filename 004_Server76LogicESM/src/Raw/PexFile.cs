/*
 * Decodes a compiled Papyrus script (.pex) from a byte array into an object model, renders it as
 * text, and finds a script's bytes on disk or in BA2 archives. Parse drives a private cursor, Cur,
 * whose reads return zero and clear its Ok flag when data runs out instead of throwing. Every
 * count-driven loop checks that flag, so a truncated file stops decoding early. Read walks the
 * header and the string table, skips debug info, records user-flag names and then reads each
 * object; names throughout are 16-bit indices resolved through S. Disassembly only formats what
 * Parse already filled in.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Server76.Logic.ESM.Raw;

public sealed class PexValue
{
    /// <summary>
    /// Selects which one of the value fields below is meaningful; the others keep their defaults.
    /// </summary>
    public PexValKind Kind;
    public string Ident;
    public string StrVal;
    public int IntVal;
    public float FltVal;
    public bool BoolVal;

    public bool IsIdent => Kind == PexValKind.Ident;
    public bool IsNone => Kind == PexValKind.None;

    /// <summary>
    /// Floats keep at most three decimals, so 1.23456 prints as 1.235 and 2.0 as 2; strings are
    /// quoted and identifiers are not.
    /// </summary>
    public override string ToString() => Kind switch
    {
        PexValKind.None => "None",
        PexValKind.Ident => Ident,
        PexValKind.Str => "\"" + StrVal + "\"",
        PexValKind.Int => IntVal.ToString(),
        PexValKind.Float => FltVal.ToString("0.###"),
        PexValKind.Bool => BoolVal ? "True" : "False",
        _ => "?",
    };
}

public sealed class PexInstruction
{
    public int OpCode;
    public string Op;
    /// <summary>
    /// For the call opcodes this holds the fixed operands followed by the variadic ones; the count
    /// operand read between them is not kept.
    /// </summary>
    public PexValue[] Args;
}

public sealed class PexNamedType
{
    public string Name;
    public string Type;
    /// <summary>
    /// Read after the user flags for struct members and variables; parameters and locals leave it
    /// null.
    /// </summary>
    public PexValue Init;
    public uint UserFlags;
    /// <summary>
    /// Byte read right after Init for struct members and variables; it is stored but not
    /// interpreted anywhere here.
    /// </summary>
    public byte Trailer;
}

public sealed class PexFunction
{
    /// <summary>
    /// For property accessors this is "get" or "set"; for state functions it is the name index read
    /// just before the function record.
    /// </summary>
    public string Name;
    public string ReturnType;
    public byte Flags;
    public string DocString;
    public bool IsGlobal => (Flags & 0x1) != 0;
    public bool IsNative => (Flags & 0x2) != 0;
    public readonly List<PexNamedType> Params = new();
    public readonly List<PexNamedType> Locals = new();
    public readonly List<PexInstruction> Code = new();
}

public sealed class PexProperty
{
    public string Name;
    public string Type;
    /// <summary>
    /// Bit 0x1 means a getter body follows and 0x2 a setter body; 0x4 marks an auto property whose
    /// backing variable is named by AutoVar, and then no accessor bodies are read.
    /// </summary>
    public byte Flags;
    public string AutoVar;
    public PexFunction Getter;
    public PexFunction Setter;
    public uint UserFlags;
    public bool IsAuto => (Flags & 0x4) != 0;
}

public sealed class PexStruct
{
    public string Name;
    public readonly List<PexNamedType> Members = new();
}

public sealed class PexState
{
    public string Name;
    public readonly List<PexFunction> Functions = new();
}

public sealed class PexObject
{
    public string Name;
    public string Parent;
    public string AutoState;
    public readonly List<PexStruct> Structs = new();
    public readonly List<PexNamedType> Variables = new();
    public readonly List<PexProperty> Properties = new();
    public readonly List<PexState> States = new();
    /// <summary>
    /// Raw bytes between the last decoded state and the object's declared end; empty when the
    /// object was consumed exactly.
    /// </summary>
    public byte[] Trailing = Array.Empty<byte>();
}

/// <summary>
/// Reader for compiled Papyrus scripts (.pex).
/// </summary>
public sealed class PexFile
{
    public string SourceFile;
    public string User;
    public string Machine;
    public byte MajorVersion;
    public byte MinorVersion;
    public ushort GameId;

    /// <summary>Strings are addressed by 16-bit index into this table.</summary>
    public string[] Strings = Array.Empty<string>();

    public readonly List<PexObject> Objects = new();

    /// <summary>
    /// Cleared by a bad magic, an unknown opcode or value type, or an exception in Parse; plain
    /// truncation sets only Error and leaves this true.
    /// </summary>
    public bool Ok { get; private set; } = true;
    public string Error { get; private set; }

    /// <summary>User-flag labels (bit index → name).</summary>
    public readonly Dictionary<int, string> UserFlagNames = new();

    /// <summary>
    /// Never throws: an exception during Read is captured in Ok and Error, and the partly filled
    /// instance is still returned.
    /// </summary>
    public static PexFile Parse(byte[] data)
    {
        var pf = new PexFile();
        try
        {
            pf.Read(new Cur(data));
        }
        catch (Exception ex)
        {
            pf.Ok = false;
            pf.Error = ex.Message;
        }
        return pf;
    }

    /// <summary>
    /// An out-of-range index yields a placeholder such as "&lt;str#70&gt;" instead of throwing, so
    /// corrupt indices still give readable output.
    /// </summary>
    string S(int idx) => idx >= 0 && idx < Strings.Length ? Strings[idx] : $"<str#{idx}>";

    void Read(Cur c)
    {
        uint magic = c.U32();
        // A mismatch leaves every later field unread and the object lists empty.
        if (magic != 0xFA57C0DE) { Ok = false; Error = $"not a PEX file (magic 0x{magic:X8})"; return; }
        MajorVersion = c.U8();
        MinorVersion = c.U8();
        GameId = c.U16();
        c.U64(); // compilation time
        SourceFile = c.Str();
        User = c.Str();
        Machine = c.Str();

        // Must come before anything that calls S, because every later name resolves through this
        // table.
        ushort strCount = c.U16();
        Strings = new string[strCount];
        for (int i = 0; i < strCount && c.Ok; i++) Strings[i] = c.Str();

        // Debug info and user flags lie between the string table and the objects in this order, so
        // both must be consumed even though only the flag names are kept.
        SkipDebug(c);
        SkipUserFlags(c);

        ushort objCount = c.U16();
        for (int i = 0; i < objCount && c.Ok; i++) ReadObject(c);
        // Truncation is reported only when no more specific error was recorded.
        if (!c.Ok && Error == null) Error = "unexpected end of data";
    }

    void SkipDebug(Cur c)
    {
        // A zero byte means no debug section follows.
        if (c.U8() == 0) return;
        c.U64(); // modification time
        ushort fnCount = c.U16();
        for (int i = 0; i < fnCount && c.Ok; i++)
        {
            // Each function entry is three string indices and a byte, then a count-prefixed list
            // of 16-bit values.
            c.U16(); c.U16(); c.U16(); c.U8();
            ushort n = c.U16();
            for (int j = 0; j < n; j++) c.U16();
        }
        ushort propCount = c.U16();
        for (int i = 0; i < propCount && c.Ok; i++)
        {
            // Property entries carry a 32-bit field where function entries carry a byte.
            c.U16(); c.U16(); c.U16(); c.U32();
            ushort n = c.U16();
            for (int j = 0; j < n; j++) c.U16();
        }
        ushort structCount = c.U16();
        for (int i = 0; i < structCount && c.Ok; i++)
        {
            c.U16(); c.U16();
            ushort n = c.U16();
            for (int j = 0; j < n; j++) c.U16();
        }
    }

    void SkipUserFlags(Cur c)
    {
        ushort count = c.U16();
        // Each entry is a string index then a bit index; a repeated bit index keeps the last name
        // read.
        for (int i = 0; i < count && c.Ok; i++) { string n = S(c.U16()); UserFlagNames[c.U8()] = n; }
    }

    // ------------------------------------------------------------------
    void ReadObject(Cur c)
    {
        var obj = new PexObject { Name = S(c.U16()) };
        uint size = c.U32();
        // The size counts its own four bytes, so with Pos at 50 after reading a size of 100 the
        // object ends at 146.
        int end = c.Pos + (int)size - 4;
        obj.Parent = S(c.U16());
        c.U16(); c.U32(); c.U8(); // doc string, user flags, const flag
        obj.AutoState = S(c.U16());
        ushort structCount = c.U16();
        for (int i = 0; i < structCount && c.Ok; i++)
        {
            var st = new PexStruct { Name = S(c.U16()) };
            ushort memberCount = c.U16();
            for (int j = 0; j < memberCount && c.Ok; j++)
            {
                // Struct members are laid out like variables but carry an extra doc-string index
                // at the end.
                var m = new PexNamedType { Name = S(c.U16()), Type = S(c.U16()) };
                m.UserFlags = c.U32();
                m.Init = ReadValue(c);
                m.Trailer = c.U8();
                c.U16(); // member desc doc-string
                st.Members.Add(m);
            }
            obj.Structs.Add(st);
        }
        ushort varCount = c.U16();
        for (int i = 0; i < varCount && c.Ok; i++)
        {
            var v = new PexNamedType { Name = S(c.U16()), Type = S(c.U16()) };
            v.UserFlags = c.U32();
            v.Init = ReadValue(c);
            v.Trailer = c.U8();
            obj.Variables.Add(v);
        }
        ushort propCount = c.U16();
        for (int i = 0; i < propCount && c.Ok; i++)
        {
            var p = new PexProperty { Name = S(c.U16()), Type = S(c.U16()) };
            p.UserFlags = c.U32();
            c.U16(); // doc string
            p.Flags = c.U8();
            if (p.IsAuto)
            {
                p.AutoVar = S(c.U16());
            }
            else
            {
                // Getter bytes come before setter bytes, so these two reads must stay in this
                // order.
                if ((p.Flags & 0x1) != 0) p.Getter = ReadFunction(c, "get");
                if ((p.Flags & 0x2) != 0) p.Setter = ReadFunction(c, "set");
            }
            obj.Properties.Add(p);
        }
        ushort stateCount = c.U16();
        for (int i = 0; i < stateCount && c.Ok; i++)
        {
            var st = new PexState { Name = S(c.U16()) };
            ushort fnCount = c.U16();
            for (int j = 0; j < fnCount && c.Ok; j++)
            {
                // State functions are each prefixed by a name index, unlike accessors, which get a
                // fixed name.
                string owner = S(c.U16());
                st.Functions.Add(ReadFunction(c, owner));
            }
            obj.States.Add(st);
        }
        // Keep any section we don't decode verbatim in 'Trailing'.
        if (c.Pos < end && end <= c.Length) obj.Trailing = c.Slice(c.Pos, end - c.Pos);
        // Moves the cursor to the declared end whenever that lies inside the data, so the next
        // object starts at its own header even if this one was read short or long.
        if (c.Pos != end && end > 0 && end <= c.Length) c.Pos = end; // skip whatever we couldn't parse inside
        Objects.Add(obj);
    }

    /// <summary>
    /// The name comes from the caller because it is stored outside the function record.
    /// </summary>
    PexFunction ReadFunction(Cur c, string name)
    {
        var fn = new PexFunction { Name = name, ReturnType = S(c.U16()) };
        c.U16(); c.U32();                 // doc string, user flags
        fn.Flags = c.U8();
        ushort paramCount = c.U16();
        // Parameters and locals hold only a name and a type, with no initial value.
        for (int i = 0; i < paramCount && c.Ok; i++) fn.Params.Add(new PexNamedType { Name = S(c.U16()), Type = S(c.U16()) });
        ushort localCount = c.U16();
        for (int i = 0; i < localCount && c.Ok; i++) fn.Locals.Add(new PexNamedType { Name = S(c.U16()), Type = S(c.U16()) });
        ushort instrCount = c.U16();
        for (int i = 0; i < instrCount && c.Ok; i++) fn.Code.Add(ReadInstruction(c));
        return fn;
    }

    // (name, fixed-argument-count) — negative counts mean "N fixed values, then one count value, then that many more values".
    internal static readonly (string op, int fixedArgs)[] Ops =
    [
        ("nop", 0), ("iadd", 3), ("fadd", 3), ("isub", 3), ("fsub", 3), ("imul", 3), ("fmul", 3), ("idiv", 3), ("fdiv", 3),
        ("imod", 3), ("not", 2), ("ineg", 2), ("fneg", 2), ("assign", 2), ("cast", 2), ("cmp_eq", 3), ("cmp_lt", 3),
        ("cmp_le", 3), ("cmp_gt", 3), ("cmp_ge", 3), ("jmp", 1), ("jmpt", 2), ("jmpf", 2), ("callmethod", -3),
        ("callparent", -2), ("callstatic", -3), ("return", 1), ("strcat", 3), ("propget", 3), ("propset", 3),
        ("array_create", 2), ("array_length", 2), ("array_getelement", 3), ("array_setelement", 3),
        ("array_findelement", 4), ("array_rfindelement", 4), ("is", 3), ("struct_create", 1), ("struct_get", 3),
        ("struct_set", 3), ("array_findstruct", 5), ("array_rfindstruct", 5),
        ("array_add", 3), ("array_insert", 3), ("array_removelast", 1), ("array_remove", 3), ("array_clear", 1),
    ];

    /// <summary>
    /// The opcode byte picks the arity from Ops; every operand is a typed value read by ReadValue.
    /// </summary>
    PexInstruction ReadInstruction(Cur c)
    {
        byte opc = c.U8();
        // An opcode past the table stops the whole parse through both Ok flags, since its operand
        // length is unknown and later bytes cannot be aligned.
        if (opc >= Ops.Length) { Ok = false; Error = $"unknown opcode {opc}"; c.Ok = false; return new PexInstruction { OpCode = opc, Op = "?", Args = Array.Empty<PexValue>() }; }
        var (op, fixedArgs) = Ops[opc];
        var args = new List<PexValue>();
        if (fixedArgs >= 0)
        {
            for (int i = 0; i < fixedArgs && c.Ok; i++) args.Add(ReadValue(c));
        }
        else
        {
            // message calls (callmethod/callparent/callstatic): [fixed..., count, variadic x count]
            int fixedCount = -fixedArgs;
            for (int i = 0; i < fixedCount && c.Ok; i++) args.Add(ReadValue(c));
            PexValue cnt = ReadValue(c);
            // A count that is not an integer is treated as zero. For callmethod (-3) with a count
            // of Int 2, three fixed and two extra values are read, giving Args five entries.
            int variadic = cnt.Kind == PexValKind.Int ? cnt.IntVal : 0;
            for (int i = 0; i < variadic && c.Ok; i++) args.Add(ReadValue(c));
        }
        return new PexInstruction { OpCode = opc, Op = op, Args = args.ToArray() };
    }

    /// <summary>
    /// Each value is a type byte then a payload: nothing, a string index for identifiers and
    /// strings, a 32-bit int or float, or one byte for a bool.
    /// </summary>
    PexValue ReadValue(Cur c)
    {
        PexValue Fail(byte tt)
        {
            // Clearing the cursor's flag ends every enclosing loop, because the payload size of an
            // unknown type cannot be skipped.
            Ok = false; Error = $"unknown value type {tt}"; c.Ok = false;
            return new PexValue { Kind = PexValKind.None };
        }
        byte t = c.U8();
        switch (t)
        {
            case 0: return new PexValue { Kind = PexValKind.None };
            case 1: return new PexValue { Kind = PexValKind.Ident, Ident = S(c.U16()) };
            case 2: return new PexValue { Kind = PexValKind.Str, StrVal = S(c.U16()) };
            case 3: return new PexValue { Kind = PexValKind.Int, IntVal = c.S32() };
            case 4: return new PexValue { Kind = PexValKind.Float, FltVal = c.F32() };
            case 5: return new PexValue { Kind = PexValKind.Bool, BoolVal = c.U8() != 0 };
            default: return Fail(t);
        }
    }

    /// <summary>Human-readable pseudo-source / disassembly of the decoded script(s).</summary>
    public string Disassembly
    {
        // Rebuilt on every access from the parsed model; bytecode is printed as mnemonics and
        // operand lists, not as reconstructed source.
        get
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"; Source: {SourceFile}");
            sb.AppendLine($"; Compiled by {User} on {Machine}  (PEX v{MajorVersion}.{MinorVersion}, game {GameId})");
            sb.AppendLine($"; {Strings.Length} strings");
            sb.AppendLine();
            foreach (var o in Objects)
            {
                sb.AppendLine($"ScriptObject {o.Name}{(string.IsNullOrEmpty(o.Parent) ? "" : " extends " + o.Parent)}");
                foreach (var st in o.Structs)
                {
                    sb.AppendLine($"  Struct {st.Name}");
                    foreach (var m in st.Members) sb.AppendLine($"    {m.Type} {m.Name}");
                }
                foreach (var v in o.Variables) sb.AppendLine($"  {v.Type} {v.Name}");
                foreach (var p in o.Properties) sb.AppendLine($"  Property {p.Type} {p.Name}{(p.IsAuto ? " Auto" : "")}");
                foreach (var st in o.States)
                {
                    // States with an empty name get no heading, so their functions appear directly
                    // under the object.
                    if (!string.IsNullOrEmpty(st.Name)) sb.AppendLine($"  State {st.Name}");
                    foreach (var fn in st.Functions) DisFunction(sb, fn);
                }
                sb.AppendLine();
            }
            // The note also appears after truncation, where Ok is still true but Error is set.
            if (!Ok || Error != null) sb.AppendLine($"; [note] not fully parsed ({Error}).");
            return sb.ToString();
        }
    }

    static void DisFunction(StringBuilder sb, PexFunction f)
    {
        var ps = string.Join(", ", f.Params.ConvertAll(p => p.Type + " " + p.Name));
        // An empty return type prints just "Function".
        sb.AppendLine($"  {(string.IsNullOrEmpty(f.ReturnType) ? "Function" : f.ReturnType + " Function")} {f.Name}({ps})");
        foreach (var l in f.Locals) sb.AppendLine($"      ; local {l.Type} {l.Name}");
        foreach (var i in f.Code) sb.AppendLine($"      {i.Op} {string.Join(", ", Array.ConvertAll(i.Args, a => a.ToString()))}");
    }

    // ------------------------------------------------------------------
    sealed class Cur
    {
        readonly byte[] _d;
        public int Pos;
        public int Length => _d.Length;
        public bool Ok = true;

        public Cur(byte[] d) { _d = d; }
        /// <summary>
        /// Copies n bytes starting at the given offset into a new array.
        /// </summary>
        public byte[] Slice(int at, int n) => _d.AsSpan(at, n).ToArray();
        /// <summary>
        /// Fails without moving Pos; the readers then return zero, so every read after the first
        /// shortfall yields zero.
        /// </summary>
        bool Need(int n) { if (Pos + n > _d.Length) { Ok = false; return false; } return true; }
        public byte U8() { if (!Need(1)) return 0; return _d[Pos++]; }
        public ushort U16() { if (!Need(2)) return 0; ushort v = BitConverter.ToUInt16(_d, Pos); Pos += 2; return v; }
        public uint U32() { if (!Need(4)) return 0; uint v = BitConverter.ToUInt32(_d, Pos); Pos += 4; return v; }
        public int S32() { if (!Need(4)) return 0; int v = BitConverter.ToInt32(_d, Pos); Pos += 4; return v; }
        public ulong U64() { if (!Need(8)) return 0; ulong v = BitConverter.ToUInt64(_d, Pos); Pos += 8; return v; }
        public float F32() { if (!Need(4)) return 0; float v = BitConverter.ToSingle(_d, Pos); Pos += 4; return v; }
        /// <summary>
        /// A string is a 16-bit length then that many UTF-8 bytes; on a shortfall the cursor jumps
        /// to the end, so no later read can succeed.
        /// </summary>
        public string Str() { ushort n = U16(); if (!Need(n)) { Pos = _d.Length; return ""; } string s = Encoding.UTF8.GetString(_d, Pos, n); Pos += n; return s; }
    }
}

/// <summary>Locates a script's .pex file in the game data (loose file or BA2).</summary>
public static class PexScriptLoader
{
    /// <summary>Resolve a record's SNAM script name ("Quest:InfoTopicFragments") to its .pex bytes:
    /// (1) loose "Scripts\&lt;name with : as path&gt;.pex" under the data folder, else (2) — when an
    /// importer is supplied — the same path inside any loaded BA2.</summary>
    public static byte[] Load(string scriptName, string dataDirectory, BA2Importer ba2 = null)
    {
        // A blank name returns null without touching the disk.
        if (string.IsNullOrWhiteSpace(scriptName)) return null;
        string rel = RelativePath(scriptName);
        if (!string.IsNullOrEmpty(dataDirectory))
        {
            // Colon-separated names become subfolders under Scripts.
            string direct = System.IO.Path.Combine(dataDirectory, "Scripts", rel);
            if (System.IO.File.Exists(direct)) return System.IO.File.ReadAllBytes(direct);
        }
        if (ba2 != null)
        {
            // Archive entries are matched by path suffix, ignoring case, so any prefix before
            // Scripts in the stored path is accepted.
            string full = "Scripts\\" + rel;
            string baseName = System.IO.Path.GetFileName(rel);
            // Any error while reading archives ends the search and falls through to the null
            // return.
            try
            {
                foreach (var arch in ba2.GetBA2List())
                {
                    // Within each archive a path match wins and a bare file-name match counts only
                    // when there is none; archives are searched in the order GetBA2List returns
                    // them.
                    var hit = System.Linq.Enumerable.FirstOrDefault(arch.Files,
                        f => f.FullPath.EndsWith(full, StringComparison.OrdinalIgnoreCase))
                        ?? System.Linq.Enumerable.FirstOrDefault(arch.Files,
                        f => f.FileName.Equals(baseName, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) return hit.GetDataStream().ToArray();
                }
            }
            catch { }
        }
        // Null means neither a loose file nor an archive entry was found.
        return null;
    }

    /// <summary>Path (relative to "Data") of the .pex that implements a script name like "Quest:Info".</summary>
    public static string RelativePath(string scriptName) => scriptName.Replace(':', '\\').Replace('/', '\\') + ".pex";
}
