using System.Text.Json;
using Server76.Logic.Common;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ModSupport;
using Server76.Logic.MultiNode;
using SharpBSABA2.BA2Util;

namespace Server76.Logic.Tests;

/// <summary>
/// Mods without a world: what ModManager.Init builds from a Mods folder (the generated ESM, patched
/// files) and what ApplyMods installs, as the ESM preparation and the launcher call it.
/// </summary>
public sealed class ModFileTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p3mods-").FullName;
    private readonly (string data, string game, string dataDir) saved =
        (Settings.Instance.ServerDataPath, Settings.Instance.GameDirectory, Settings.Instance.DataDirectory);

    private string Mods => Path.Combine(root, "srv", "Mods");
    private string GameData => Path.Combine(root, "game", "Data");

    public ModFileTests()
    {
        GameDataStub.Program.Write(Path.Combine(root, "game"));
        Settings.Instance.ServerDataPath = Path.Combine(root, "srv");
        Settings.Instance.GameDirectory = Path.Combine(root, "game");
        Settings.Instance.DataDirectory = null;
    }

    public void Dispose()
    {
        (Settings.Instance.ServerDataPath, Settings.Instance.GameDirectory, Settings.Instance.DataDirectory) = saved;
        Directory.Delete(root, true);
    }

    /// <summary>A mod's folder in <paramref name="mods"/>: its mod.json (an object, or the text as given) and files.</summary>
    internal static void AddMod(string mods, string name, object manifest, params (string file, byte[] data)[] files)
    {
        string folder = Directory.CreateDirectory(Path.Combine(mods, name)).FullName;
        File.WriteAllText(Path.Combine(folder, "mod.json"), manifest as string ?? JsonSerializer.Serialize(manifest));
        foreach (var (file, data) in files)
            File.WriteAllBytes(Path.Combine(folder, file), data);
    }

    internal static void Enable(string mods, params string[] names) =>
        File.WriteAllText(Path.Combine(mods, "EnabledMods.json"), JsonSerializer.Serialize(new { EnabledMods = names }));

    private static uint Sig(string s) => BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes(s));

    [Fact]
    public void EsmDefinitionOfAnEnabledModIsBuiltIntoTheGeneratedPlugin()
    {
        const string definition = """
            { "Overrides": [ { "Signature": "GLOB", "FormId": "00F76040", "EditorId": "StubGlobalFloat",
                               "Edits": [ { "Op": "SetField", "Field": "FLTV", "Float": 5.0 } ] } ] }
            """;
        AddMod(Mods, "Globals", new { ModName = "Globals", EsmDefinitions = new[] { "esm.json" } }, ("esm.json", System.Text.Encoding.UTF8.GetBytes(definition)));
        AddMod(Mods, "Off", new { ModName = "Off", EsmDefinitions = new[] { "esm.json" } }, ("esm.json", System.Text.Encoding.UTF8.GetBytes(definition.Replace("00F76040", "00F76041"))));
        Enable(Mods, "Globals");

        var manager = new ModManager();
        manager.Init(Mods, null);

        string esm = Path.Combine(Mods, "GeneratedEsm", EsmOverrideGenerator.GeneratedEsmFileName);
        ModEntry generated = manager.GetServerEnabledMods().Single(m => m.ModName == EsmOverrideGenerator.GeneratedModName);
        Assert.Equal(ClientContentTransfer.Crc(esm), generated.SyncedFiles.Single().CRC);

        var reader = new EsmReader(File.ReadAllBytes(esm), esm);
        Assert.Equal(["SeventySix.esm"], EsmReader.ReadHeaderOnly(esm).Masters);
        EsmNode glob = reader.FindRecord(Sig("GLOB"), 0x00F76040);
        Assert.Equal(5f, BitConverter.ToSingle(glob.Fields().Single(f => f.Type == Sig("FLTV")).Data));
        // the disabled mod's definition is not built in
        Assert.Null(reader.FindRecord(Sig("GLOB"), 0x00F76041));
    }

    /// <summary>An uncompressed SWF: empty frame rectangle, background colour tag, show frame, end.</summary>
    private static byte[] Swf(byte r, byte g, byte b)
    {
        byte[] swf = [(byte)'F', (byte)'W', (byte)'S', 10, 0, 0, 0, 0, 0, 0, 24, 1, 0, 0x43, 0x02, r, g, b, 0x40, 0, 0, 0];
        BitConverter.GetBytes(swf.Length).CopyTo(swf, 4);
        return swf;
    }

    [Fact]
    public void FilePatchAndSwfRecipeBuildTheSyncedArchivesAndApplyModsInstallsThem()
    {
        byte[] stock = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("stock interface movie line\n", 40)));
        byte[] modded = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("stock interface movie line\n", 20)) + "modded!\n" + string.Concat(Enumerable.Repeat("stock interface movie line\n", 20)));
        byte[] stockSwf = Swf(0, 0, 0);
        BA2Writer.Write(Path.Combine(GameData, "Stock - Interface.ba2"), [new BA2WriteEntry(@"Interface\HUD.swf", stock), new BA2WriteEntry(@"Interface\Map.swf", stockSwf)]);
        var recipe = new SwfPatchRecipe
        {
            SourceSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stockSwf)),
            Operations = [new SwfPatchOperation { Op = SwfPatchOp.Replace, TagIndex = 0, Tags = [new SwfPatchTag { Code = 9, Data = Convert.ToBase64String([0x12, 0x34, 0x56]) }] }],
        };
        var buildFrom = new { Patch = "hud.s76patch", SourceArchive = "Stock - Interface.ba2", SourceEntry = @"Interface\HUD.swf" };
        AddMod(Mods, "Hud", new
        {
            ModName = "Hud",
            SyncedFiles = new object[]
            {
                new { FileName = "Hud - Interface.ba2", SyncWithClient = true, BuildFrom = buildFrom },
                // built for another source: this file fails alone, the mod's other files still build
                new { FileName = "Other - Interface.ba2", SyncWithClient = true, BuildFrom = buildFrom with { Patch = "other.s76patch" } },
                new { FileName = "Map - Interface.ba2", SyncWithClient = true, BuildFrom = new { Recipe = "map.json", SourceArchive = "Stock - Interface.ba2", SourceEntry = @"Interface\Map.swf" } },
            },
        }, ("hud.s76patch", FilePatch.Create(stock, modded)), ("other.s76patch", FilePatch.Create(modded, stock)),
           ("map.json", System.Text.Encoding.UTF8.GetBytes(Server76.Common.Json.Serialize(recipe))));
        Enable(Mods, "Hud");

        var manager = new ModManager();
        manager.Init(Mods, null);

        byte[] Entry(string archiveName, string entry)
        {
            var archive = new BA2(Path.Combine(Mods, "Hud", archiveName));
            try
            {
                using var stream = archive.Files.Single(f => f.FullPath.Replace('\\', '/') == entry).GetDataStream();
                return stream.ToArray();
            }
            finally { archive.Close(); }
        }
        Assert.Equal(modded, Entry("Hud - Interface.ba2", "Interface/HUD.swf"));
        // the recipe's movie comes back compressed (CWS) with the replaced background colour
        byte[] map = Entry("Map - Interface.ba2", "Interface/Map.swf");
        using (var body = new System.IO.Compression.ZLibStream(new MemoryStream(map, 8, map.Length - 8), System.IO.Compression.CompressionMode.Decompress))
        using (var inflated = new MemoryStream())
        {
            body.CopyTo(inflated);
            Assert.Equal("CWS", System.Text.Encoding.ASCII.GetString(map, 0, 3));
            Assert.Equal(Swf(0x12, 0x34, 0x56)[8..], inflated.ToArray());
        }
        Assert.False(File.Exists(Path.Combine(Mods, "Hud", "Other - Interface.ba2")));

        // the client side: the synced file goes into the game's Data folder and is recorded
        manager.ApplyMods(Mods);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Mods, "Hud", "Hud - Interface.ba2")), File.ReadAllBytes(Path.Combine(GameData, "Hud - Interface.ba2")));
        Assert.True(File.Exists(Path.Combine(GameData, "Map - Interface.ba2")));
        Assert.Contains(ModInstallManifest.Load(Settings.Instance.GameDirectory).Files, f => f.Mod == "Hud" && f.RelativePath == Path.Combine("Data", "Hud - Interface.ba2"));

        // switched off, the mod's installed files are taken out again on the next apply
        Enable(Mods);
        var off = new ModManager();
        off.Init(Mods, null);
        off.ApplyMods(Mods);
        Assert.False(File.Exists(Path.Combine(GameData, "Hud - Interface.ba2")));
        Assert.Empty(ModInstallManifest.Load(Settings.Instance.GameDirectory).Files);
    }

    [Fact]
    public void RecipeOfARecolouredBackgroundReproducesTheModdedMovie()
    {
        byte[] stock = Swf(0, 0, 0), modded = Swf(0x12, 0x34, 0x56);
        string assets = Path.Combine(root, "recipe");
        var report = SwfPatchRecipeBuilder.Create(stock, modded, assets);
        byte[] applied = report.Recipe.Apply(stock, name => File.ReadAllBytes(Path.Combine(assets, name)));
        using var body = new System.IO.Compression.ZLibStream(new MemoryStream(applied, 8, applied.Length - 8), System.IO.Compression.CompressionMode.Decompress);
        using var inflated = new MemoryStream();
        body.CopyTo(inflated);
        Assert.Equal(modded[8..], inflated.ToArray());
    }

    [Fact]
    public void AChangedPackAsRebuildsTheFileThoughItsPatchStaysTheSame()
    {
        byte[] stock = "stock interface movie"u8.ToArray(), modded = "modded interface movie"u8.ToArray();
        BA2Writer.Write(Path.Combine(GameData, "Stock - Interface.ba2"), [new BA2WriteEntry(@"Interface\HUD.swf", stock)]);
        object Manifest(string packAs) => new { ModName = "Hud", SyncedFiles = new object[] { new { FileName = "Hud - Interface.ba2", SyncWithClient = true,
            BuildFrom = new { Patch = "hud.s76patch", SourceArchive = "Stock - Interface.ba2", SourceEntry = @"Interface\HUD.swf", PackAs = packAs } } } };
        AddMod(Mods, "Hud", Manifest(@"Interface\HUD.swf"), ("hud.s76patch", FilePatch.Create(stock, modded)));
        Enable(Mods, "Hud");
        new ModManager().Init(Mods, null);

        AddMod(Mods, "Hud", Manifest(@"Interface\HUD2.swf"));
        new ModManager().Init(Mods, null);
        var archive = new BA2(Path.Combine(Mods, "Hud", "Hud - Interface.ba2"));
        try { Assert.Equal(["Interface/HUD2.swf"], archive.Files.Select(f => f.FullPath.Replace('\\', '/'))); }
        finally { archive.Close(); }
    }

    [Fact]
    public void ModJsonWithoutANameIsSkippedAndAMalformedOneStopsTheIndex()
    {
        AddMod(Mods, "Nameless", new { Author = "nobody", EntryPoint = "main.js" });
        AddMod(Mods, "Named", new { ModName = "Named" });
        Enable(Mods, "Named");

        var manager = new ModManager();
        manager.Init(Mods, null);
        Assert.Equal(["Named"], manager.GetAllMods().Select(m => m.ModName));

        AddMod(Mods, "Broken", "{ \"ModName\": \"Broken\", ");
        Assert.ThrowsAny<JsonException>(() => new ModManager().Init(Mods, null));
    }
}
