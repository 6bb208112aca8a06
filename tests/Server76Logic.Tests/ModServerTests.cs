using System.Text;
using System.Text.Json;
using Server76.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.ModSupport;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Tests;

/// <summary>
/// Mods on a running server: an enabled mod in ServerData/Mods is loaded by the world's start, its
/// script ticks, its command answers the console and chat, its chat handler sees messages, and its
/// state is saved to World/ModState.json and read back after a restart; clients list the mods,
/// download their files and install them.
/// </summary>
public sealed class ModServerTests
{
    private const string Script = """
        var ticks = api.getValue("ticks", 0);
        var started = false;
        function onInit() { started = true; }
        function onTick(dt) { ticks++; api.setValue("ticks", ticks); }
        api.on("chat", function (e) { if (e.message.indexOf("secret") >= 0) e.cancel(); });
        api.registerCommand("ticks", function (ctx) { return (started ? "ticks=" : "no init ") + ticks + " " + ctx.args.join(","); });
        """;

    private static string WriteMods()
    {
        string data = TestServer.NewDir("serverdata");
        string mods = Path.Combine(data, "Mods");
        ModFileTests.AddMod(mods, "TickCounter", new
        {
            ModName = "TickCounter",
            EntryPoint = "main.js",
            EsmDefinitions = new[] { "esm.json" },
            SyncedFiles = new[] { new { FileName = "readme.txt", SyncWithClient = true } },
        }, ("main.js", Encoding.UTF8.GetBytes(Script)), ("readme.txt", Encoding.UTF8.GetBytes("synced to clients")),
           ("esm.json", Encoding.UTF8.GetBytes("""{ "Overrides": [ { "Signature": "GLOB", "FormId": "00F76040", "Edits": [ { "Op": "SetField", "Field": "FLTV", "Float": 5.0 } ] } ] }""")));
        // registers a command, then fails to load: the mod is quarantined, the server starts anyway
        ModFileTests.AddMod(mods, "Faulty", new { ModName = "Faulty", EntryPoint = "main.js" },
            ("main.js", Encoding.UTF8.GetBytes("""api.registerCommand("boom", function () { return "alive"; }); throw new Error("load failed");""")));
        ModFileTests.Enable(mods, "TickCounter", "Faulty");
        return data;
    }

    private static int Ticks(string reply)
    {
        Assert.StartsWith("ticks=", reply);
        return int.Parse(reply["ticks=".Length..].Split(' ')[0]);
    }

    /// <summary>Asks the console until the mod has ticked past <paramref name="above"/>.</summary>
    private static int TicksAbove(TestServer server, int above)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            int ticks = Ticks(server.Server.SendCommand("ticks"));
            if (ticks > above || DateTime.UtcNow > deadline)
                return ticks;
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void ModScriptTicksAnswersCommandsAndKeepsItsStateOverARestart()
    {
        using var server = new TestServer(WriteMods());

        Assert.True(TicksAbove(server, 0) > 0);
        // the console thread calls into the script while the game thread ticks it
        for (int i = 0; i < 500; i++)
            Ticks(server.Server.SendCommand("ticks"));
        Assert.EndsWith(" a,b", server.Server.SendCommand("/ticks a b"));
        string chat = string.Join("\n", ServiceHost.GetService<ChatService>().ParseChat("0", "nobody", "/ticks x", null));
        Assert.Contains("ticks=", chat);
        // the script's chat handler swallows the message before it is broadcast
        Assert.Empty(ServiceHost.GetService<ChatService>().ParseChat("0", "nobody", "a secret", null));

        // the faulty mod loaded as a context that stays faulted; its command is known but answers nothing
        ModEntry faulty = ServiceHost.GetService<WorldStateService>().Mods.GetServerEnabledMods().Single(m => m.ModName == "Faulty");
        Assert.True(faulty.Context.Faulted);
        Assert.Equal("", server.Server.SendCommand("boom"));

        server.Stop();
        string statePath = Path.Combine(server.ServerDataPath, "World", "ModState.json");
        ModStateEntry saved = Json.Deserialize<List<ModStateEntry>>(File.ReadAllText(statePath)).Single(e => e.Mod == "TickCounter");
        int savedTicks = (int)((JsonElement)saved.Values["ticks"]).GetDouble();
        Assert.True(savedTicks > 0);

        server.Start();
        Assert.True(Ticks(server.Server.SendCommand("ticks")) >= savedTicks);
    }

    [Fact]
    public void ClientsListTheServersModsDownloadTheirFilesAndInstallThem()
    {
        using var server = new TestServer(WriteMods());

        // the client side, as ClientHelper runs it before a launch (over HTTPS, not the local shortcut)
        string cache = TestServer.NewDir("modcache");
        var client = new ModManager();
        client.Init("localhost", server.HttpsPort, cache);

        Assert.Contains(client.GetAllMods(), m => m.ModName == "TickCounter");
        Assert.Equal("synced to clients", File.ReadAllText(Path.Combine(cache, "TickCounter", "readme.txt")));
        string esm = Path.Combine(server.ServerDataPath, "Mods", "GeneratedEsm", EsmOverrideGenerator.GeneratedEsmFileName);
        Assert.Equal(File.ReadAllBytes(esm), File.ReadAllBytes(Path.Combine(cache, "GeneratedEsm", EsmOverrideGenerator.GeneratedEsmFileName)));

        // installed into the game's Data folder, the generated plugin loads as a test file
        client.ApplyMods(cache);
        Assert.Equal(File.ReadAllBytes(esm), File.ReadAllBytes(Path.Combine(server.GameDirectory, "Data", EsmOverrideGenerator.GeneratedEsmFileName)));
        Assert.Equal(EsmOverrideGenerator.GeneratedEsmFileName, new INIHelper(Path.Combine(server.GameDirectory, "Fallout76.ini")).Read("sTestFile1", "General"));
    }
}
