using System.Buffers.Binary;
using System.Text;
using Server76.Logic.ESM.Raw;

namespace Server76LogicESM.Tests;

/// <summary>Tiny byte fixtures, built here, for the model, script, terrain and behavior readers.</summary>
public class FormatTests
{
    private static byte[] Cat(params object[] parts)
    {
        var ms = new MemoryStream();
        foreach (var p in parts)
            ms.Write(p switch
            {
                byte b => new[] { b },
                ushort u => BitConverter.GetBytes(u),
                int i => BitConverter.GetBytes(i),
                uint u => BitConverter.GetBytes(u),
                long l => BitConverter.GetBytes(l),
                float f => BitConverter.GetBytes(f),
                string s => Encoding.ASCII.GetBytes(s),
                byte[] a => a,
                _ => throw new ArgumentException(p.GetType().Name),
            });
        return ms.ToArray();
    }

    /// <summary>A tagfile chunk: big-endian size (header included), tag, body.</summary>
    private static byte[] Chunk(string tag, params byte[][] body)
    {
        byte[] inner = body.SelectMany(b => b).ToArray();
        var size = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(size, (uint)(inner.Length + 8));
        return Cat(size, tag, inner);
    }

    [Fact]
    public void BehaviorTagfileYieldsItsEventNames()
    {
        // DATA: the string-data object (event array reference at +16), the array, then the texts.
        byte[] data = Cat(new byte[16], 2L, 3L, 4L, "Hit\0", "Jump\0");
        byte[] items = Cat(new byte[12], 1u, 0u, 1u, 0u, 24u, 2u, 0u, 40u, 4u, 0u, 44u, 5u);
        byte[] file = Chunk("TAG0",
            Chunk("TYPE", Chunk("TSTR", Cat("hkbBehaviorGraphStringData\0")), Chunk("TNAM", new byte[] { 2, 0, 0 })),
            Chunk("INDX", Chunk("ITEM", items)),
            Chunk("DATA", data));
        Assert.Equal(new[] { "Hit", "Jump" }, HkxTagfile.ReadBehaviorEventNames(file));
        Assert.Null(HkxTagfile.ReadBehaviorEventNames(Cat(new byte[4], "TAG1", new byte[16])));
    }

    private static byte[] Str(string s) => Cat((ushort)s.Length, s);

    private static byte[] Pex(ushort count, params object[] code)
    {
        string[] strings = { "MyScript", "", "OnInit", "None", "::temp0", "::Count_var", "Debug", "Trace", "::NoneVar", "hello", "::Ready_var", "::Armed_var" };
        byte[] body = Cat((ushort)1, (ushort)0, (uint)0, (byte)0, (ushort)1, (ushort)0, (ushort)0, (ushort)0,
            (ushort)1, (ushort)1, (ushort)1, (ushort)2,               // one state, one function OnInit
            (ushort)3, (ushort)0, (uint)0, (byte)0, (ushort)0, (ushort)0, // returns None, no params or locals
            count, Cat(code));                                        // the instruction count, then the instructions
        return Cat(0xFA57C0DEu, (byte)3, (byte)9, (ushort)2, 0L, Str("MyScript.psc"), Str("user"), Str("pc"),
            (ushort)strings.Length, strings.SelectMany(Str).ToArray(), (byte)0, (ushort)0,
            (ushort)1, (ushort)0, (uint)(body.Length + 4), body);
    }

    [Fact]
    public void CompiledScriptDecodesFunctionsAndStopsAtUnknownOpcode()
    {
        var pex = PexFile.Parse(Pex(1, (byte)26, (byte)3, 7));
        Assert.True(pex.Ok, pex.Error);
        var fn = Assert.Single(Assert.Single(Assert.Single(pex.Objects).States).Functions);
        Assert.Equal("OnInit", fn.Name);
        var op = Assert.Single(fn.Code);
        Assert.Equal(("return", "7"), (op.Op, op.Args[0].ToString()));

        var bad = PexFile.Parse(Pex(1, (byte)200, (byte)3, 7));
        Assert.False(bad.Ok);
        Assert.Contains("unknown opcode", bad.Error);
        Assert.False(PexFile.Parse(new byte[8]).Ok);
    }

    [Fact]
    public void CompiledScriptDecodesArrayAdd()
    {
        // array_add ::temp0, 5, 1; return 7
        var pex = PexFile.Parse(Pex(2, (byte)42, (byte)1, (ushort)4, (byte)3, 5, (byte)3, 1, (byte)26, (byte)3, 7));
        Assert.True(pex.Ok, pex.Error);
        Assert.Equal(new[] { "array_add", "return" }, pex.Objects[0].States[0].Functions[0].Code.Select(c => c.Op));
    }

    [Fact]
    public void DecompiledFunctionKeepsBackingVariableWritesAndVoidCalls()
    {
        // iadd ::temp0, ::Count_var, 5; assign ::Count_var, ::temp0; callstatic Debug, Trace, ::NoneVar, "hello"
        byte I = 1;
        var pex = PexFile.Parse(Pex(3, (byte)1, I, (ushort)4, I, (ushort)5, (byte)3, 5, (byte)13, I, (ushort)5, I, (ushort)4,
            (byte)25, I, (ushort)6, I, (ushort)7, I, (ushort)8, (byte)3, 1, (byte)2, (ushort)9));
        string text = PapyrusDecompiler.Decompile(pex);
        Assert.Contains("Function OnInit()\n  Count = (Count + 5)\n  Debug.Trace(\"hello\")\nEndFunction", text.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void DecompiledIfFollowedByIfOnAPlainBoolKeepsBothBodies()
    {
        // jmpf ::Ready_var, 2; callstatic Debug, Trace, ::NoneVar, "hello"; jmpf ::Armed_var, 2; return 7
        byte I = 1;
        var pex = PexFile.Parse(Pex(4, (byte)22, I, (ushort)10, (byte)3, 2,
            (byte)25, I, (ushort)6, I, (ushort)7, I, (ushort)8, (byte)3, 1, (byte)2, (ushort)9,
            (byte)22, I, (ushort)11, (byte)3, 2, (byte)26, (byte)3, 7));
        string text = PapyrusDecompiler.Decompile(pex).ReplaceLineEndings("\n");
        Assert.Contains("  If Ready\n    Debug.Trace(\"hello\")\n  EndIf\n  If Armed\n    Return 7\n  EndIf\n", text);
    }

    [Fact]
    public void TerrainFileGivesCellHeightBounds()
    {
        // One cell (3,4): header, no textures, its min/max, then the fixed per-cell tables.
        int tables = 32 + 4 + 32 + 3 * 128 + 16 + 16 + 8 + 16;
        byte[] btd = Cat(0x42445442u, 5u, -100f, 900f, 128u, 128u, 3, 4, 3, 4, 0u, 10f, 250f, new byte[tables]);
        var file = BtdFile.FromBytes(btd);
        Assert.True(file.TryGetCellHeightBounds(3, 4, out float min, out float max));
        Assert.Equal((10f, 250f), (min, max));
        Assert.False(file.TryGetCellHeightBounds(5, 4, out _, out _));
        btd[0] = 0;
        Assert.Null(BtdFile.FromBytes(btd));
    }

    [Fact]
    public void ModelHeaderListsBlocksAndStrings()
    {
        byte[] nif = Cat("Gamebryo File Format, Version 20.2.0.7\n", 0x14020007u, (byte)1, 12u, 1u, 155u, (byte)0,
            (ushort)1, 8u, "BSXFlags", (ushort)0, 4u, 1u, 4u, 4u, "Root", 0u, 2u);
        var model = NifFile.Parse(nif.Concat(new byte[16]).ToArray());
        Assert.Equal(155u, model.BethesdaVersion);
        Assert.Equal("BSXFlags", Assert.Single(model.Blocks).Type);
        Assert.Equal(4u, model.Blocks[0].Size);
        Assert.Equal("Root", Assert.Single(model.Strings));
        Assert.Throws<InvalidDataException>(() => NifFile.Parse(new byte[0x40]));
    }
}
