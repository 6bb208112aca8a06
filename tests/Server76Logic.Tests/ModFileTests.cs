using System.Text.Json;
using Server76.Logic.Common;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ModSupport;
using Server76.Logic.MultiNode;
using SharpBSABA2.BA2Util;

namespace Server76.Logic.Tests;

/// <summary>
/// S16 without a world: what ModManager.Init builds from a Mods folder (the generated ESM, patched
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

    private void AddMod(string name, object manifest, params (string file, byte[] data)[] files)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Mods, name)).FullName;
        File.WriteAllText(Path.Combine(folder, "mod.json"), manifest as string ?? JsonSerializer.Serialize(manifest));
        foreach (var (file, data) in files)
            File.WriteAllBytes(Path.Combine(folder, file), data);
    }

    private void Enable(params string[] names) =>
        File.WriteAllText(Path.Combine(Mods, "EnabledMods.json"), JsonSerializer.Serialize(new { EnabledMods = names }));

    private static uint Sig(string s) => BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes(s));

    [Fact]
    public void EsmDefinitionOfAnEnabledModIsBuiltIntoTheGeneratedPlugin()
    {
        const string definition = """
            { "Overrides": [ { "Signature": "GLOB", "FormId": "00F76040", "EditorId": "StubGlobalFloat",
                               "Edits": [ { "Op": "SetField", "Field": "FLTV", "Float": 5.0 } ] } ] }
            """;
        AddMod("Globals", new { ModName = "Globals", EsmDefinitions = new[] { "esm.json" } }, ("esm.json", System.Text.Encoding.UTF8.GetBytes(definition)));
        AddMod("Off", new { ModName = "Off", EsmDefinitions = new[] { "esm.json" } }, ("esm.json", System.Text.Encoding.UTF8.GetBytes(definition.Replace("00F76040", "00F76041"))));
        Enable("Globals");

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

    [Fact]
    public void FilePatchBuildsTheSyncedArchiveAndApplyModsInstallsIt()
    {
        byte[] stock = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("stock interface movie line\n", 40)));
        byte[] modded = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("stock interface movie line\n", 20)) + "modded!\n" + string.Concat(Enumerable.Repeat("stock interface movie line\n", 20)));
        BA2Writer.Write(Path.Combine(GameData, "Stock - Interface.ba2"), [new BA2WriteEntry(@"Interface\HUD.swf", stock)]);
        var buildFrom = new { Patch = "hud.s76patch", SourceArchive = "Stock - Interface.ba2", SourceEntry = @"Interface\HUD.swf" };
        AddMod("Hud", new
        {
            ModName = "Hud",
            SyncedFiles = new object[]
            {
                new { FileName = "Hud - Interface.ba2", SyncWithClient = true, BuildFrom = buildFrom },
                // built for another source: this file fails alone, the mod's other files still build
                new { FileName = "Other - Interface.ba2", SyncWithClient = true, BuildFrom = buildFrom with { Patch = "other.s76patch" } },
            },
        }, ("hud.s76patch", FilePatch.Create(stock, modded)), ("other.s76patch", FilePatch.Create(modded, stock)));
        Enable("Hud");

        var manager = new ModManager();
        manager.Init(Mods, null);

        string built = Path.Combine(Mods, "Hud", "Hud - Interface.ba2");
        var archive = new BA2(built);
        try
        {
            using var stream = archive.Files.Single(f => f.FullPath.Replace('\\', '/') == "Interface/HUD.swf").GetDataStream();
            Assert.Equal(modded, stream.ToArray());
        }
        finally { archive.Close(); }
        Assert.False(File.Exists(Path.Combine(Mods, "Hud", "Other - Interface.ba2")));

        // the client side: the synced file goes into the game's Data folder and is recorded
        manager.ApplyMods(Mods);
        Assert.Equal(File.ReadAllBytes(built), File.ReadAllBytes(Path.Combine(GameData, "Hud - Interface.ba2")));
        Assert.Contains(ModInstallManifest.Load(Settings.Instance.GameDirectory).Files, f => f.Mod == "Hud" && f.RelativePath == Path.Combine("Data", "Hud - Interface.ba2"));
    }

    [Fact]
    public void ModJsonWithoutANameIsSkippedAndAMalformedOneStopsTheIndex()
    {
        AddMod("Nameless", new { Author = "nobody", EntryPoint = "main.js" });
        AddMod("Named", new { ModName = "Named" });
        Enable("Named");

        var manager = new ModManager();
        manager.Init(Mods, null);
        Assert.Equal(["Named"], manager.GetAllMods().Select(m => m.ModName));

        AddMod("Broken", "{ \"ModName\": \"Broken\", ");
        Assert.ThrowsAny<JsonException>(() => new ModManager().Init(Mods, null));
    }
}
