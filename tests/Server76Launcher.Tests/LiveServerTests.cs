using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Server76.Common;
using Server76.Launcher.Bridge;
using Server76.Logic.Common;
using static Server76Launcher.Tests.HostingTestEnv;

namespace Server76Launcher.Tests;

/// <summary>
/// The page starts the server with host.runServerOnly, on the stand-in game data and free loopback
/// ports, once for these tests; closing the window stops it.
/// </summary>
public sealed class HostedServer : IDisposable
{
    public PageClient Page { get; }

    public HostedServer()
    {
        HostingTestEnv.ServerSettings();
        // The player of ModMenuSpawnsAnNpcBesideAConnectedPlayer comes in as an imported account.
        Settings.Instance.CreateAccountOnNonExist = true;
        // No world picked on another server yet: the stand-in's loopback login reads this session.
        (LauncherSession.SelectedWorldId, LauncherSession.SelectedWorldInstanceId, LauncherSession.InstalledWorlds) = (0, Guid.Empty, null);
        Server76.Program.Logic ??= new ClientHelper();
        Page = new PageClient(() => new BridgeHost().Run());
        var started = HostingTestEnv.Result(Page.Call("host.runServerOnly"));
        Assert.True(started.GetProperty("ok").GetBoolean(), started.ToString());
    }

    public void Dispose()
    {
        // Stopped as the page stops it, which also lets the server checks run again.
        HostingTestEnv.Result(Page.Call("host.stopNode", new { nodeId = "$master" }));
        Assert.False(HostApi.PauseChecks);
        Page.Dispose();
    }
}

public class LiveServerTests : IClassFixture<HostedServer>
{
    private readonly PageClient page;

    public LiveServerTests(HostedServer server) => page = server.Page;

    [Fact]
    public void HostRunsConsoleCommandsOnTheServerItStarted()
    {
        var state = Result(page.Call("host.getStartInfo"));
        Assert.True(state.GetProperty("running").GetBoolean());
        Assert.Contains(Result(page.Call("host.getCommands")).EnumerateArray(), c => c.GetProperty("command").GetString() == "server motd");
        Assert.Equal("Master", Assert.Single(Result(page.Call("host.getWorlds")).EnumerateArray()).GetProperty("name").GetString());

        // The command's answer reaches the page as a host.log event.
        page.Call("__ready");
        Assert.True(Result(page.Call("host.sendCommand", new { text = "server.motd" })).GetProperty("ok").GetBoolean());
        page.WaitFor(m => m.TryGetProperty("event", out var e) && e.GetString() == "host.log"
                          && m.GetProperty("data").GetProperty("line").GetString()!.Contains("\nGameMode: "));

        // The databases are not rebuilt under a running server.
        var rebuild = Result(page.Call("host.deleteGameDatabases"));
        Assert.False(rebuild.GetProperty("ok").GetBoolean());
        Assert.True(rebuild.GetProperty("serverRunning").GetBoolean());

        // Stopped and started again, the server answers the launcher's own commands too.
        Result(page.Call("host.stopNode", new { nodeId = "$master" }));
        Assert.False(Result(page.Call("host.getStartInfo")).GetProperty("running").GetBoolean());
        Assert.True(Result(page.Call("host.runServerOnly")).GetProperty("ok").GetBoolean());
        Assert.Contains(Result(page.Call("host.getCommands")).EnumerateArray(), c => c.GetProperty("command").GetString() == "client connect");
    }

    [Fact]
    public void ModMenuSpawnsAnNpcBesideAConnectedPlayer()
    {
        Assert.True(Result(page.Call("modmenu.getState")).GetProperty("running").GetBoolean());
        object Spawn(long peer) => new { npcText = "StubSettler [NPC_:00F76021]", npcValue = 4, name = "Spawned Settler", x = "100", y = "100", z = "0", peerEntityId = peer };
        Assert.Equal("Select a Peer first (spawn cell comes from the peer).", page.Call("modmenu.spawnNpc", Spawn(1)).GetProperty("error").GetString());

        // An account with one character, imported as the server offers it, played by the client
        // stand-in on the server's own HTTP port.
        var user = "spawn" + Guid.NewGuid().ToString("N")[..8];
        using (var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }))
        {
            var body = JsonSerializer.Serialize(new
            {
                Session = "", Username = user, Password = "pw",
                Characters = new[] { new { SourcePlayerId = 1, AdventureSaveJson = "{\"Name\":\"Spawner\"}" } },
            });
            var imported = http.PostAsync($"https://127.0.0.1:{Settings.Instance.HttpsPort}/s76/accounts/import", new StringContent(body, Encoding.UTF8, "application/json"))
                .Result.Content.ReadFromJsonAsync<JsonElement>().Result;
            Assert.True(imported.GetProperty("Ok").GetBoolean(), imported.ToString());
            var character = imported.GetProperty("Characters")[0].GetProperty("PlayerId").GetInt32();
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Fallout76.dll"), "--s76-http=127.0.0.1:" + Settings.Instance.LocalHttpPort })
                start.ArgumentList.Add(arg);
            start.Environment["S76_CLIENT_USER"] = user;
            start.Environment["S76_CLIENT_PASSWORD"] = "pw";
            start.Environment["S76_CHARACTER_ID"] = character.ToString();
            start.Environment["S76_STAY_SECONDS"] = "60";
            using var client = Process.Start(start)!;
            try
            {
                JsonElement peer = default;
                for (var i = 0; i < 300 && peer.ValueKind == JsonValueKind.Undefined && !client.HasExited; i++)
                {
                    peer = Result(page.Call("modmenu.getPeers")).EnumerateArray().FirstOrDefault(p => p.GetProperty("text").GetString()!.EndsWith(" - " + user));
                    Thread.Sleep(100);
                }
                Assert.True(peer.ValueKind == JsonValueKind.Object, "The client did not join: " + (client.HasExited ? client.StandardError.ReadToEnd() : "timeout"));

                Assert.Equal(JsonValueKind.Null, Result(page.Call("modmenu.spawnNpc", Spawn(peer.GetProperty("entityId").GetInt64()))).ValueKind);
                Assert.Contains(Result(page.Call("modmenu.getActors")).EnumerateArray(), a => a.GetProperty("text").GetString()!.EndsWith("F:00F76021 - Spawned Settler"));
            }
            finally
            {
                client.Kill();
                client.WaitForExit();
            }
        }
    }

    [Fact]
    public void WeaponDesignerReadsAWeaponAndRefusesOtherForms()
    {
        var weapon = Result(page.Call("weapdesigner.getWeapon", new { formIdHex = "0x00F76030" }));
        Assert.Equal("StubRifle", weapon.GetProperty("editorId").GetString());
        Assert.Contains("This weapon has no authored OMODs — it is handed out on its base model.",
            weapon.GetProperty("notes").EnumerateArray().Select(n => n.GetString()));
        Assert.Equal("00F76021 is not a WEAP record.", page.Call("weapdesigner.getWeapon", new { formIdHex = "00F76021" }).GetProperty("error").GetString());
        Assert.Equal("Invalid weapon FormID: 'rifle'", page.Call("weapdesigner.getWeapon", new { formIdHex = "rifle" }).GetProperty("error").GetString());
    }

    [Fact]
    public void DevToolsTicksTheEntityTracker()
    {
        var tick = Result(page.Call("devtools.trackerTick"));
        Assert.True(tick.GetProperty("running").GetBoolean());
        Assert.Equal(JsonValueKind.Array, tick.GetProperty("entities").ValueKind);
        Assert.Equal("Entity not found.", Result(page.Call("devtools.trackerSelect", new { entityId = 0xDEAD })).GetProperty("error").GetString());
    }
}
