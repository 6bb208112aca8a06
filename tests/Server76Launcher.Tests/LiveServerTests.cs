using System.Text.Json;
using Server76.Launcher.Bridge;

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
        Page = new PageClient(() => new BridgeHost().Run());
        var started = LiveServerTests.Result(Page.Call("host.runServerOnly"));
        Assert.True(started.GetProperty("ok").GetBoolean(), started.ToString());
    }

    public void Dispose()
    {
        // Stopped as the page stops it, which also lets the server checks run again.
        LiveServerTests.Result(Page.Call("host.stopNode", new { nodeId = "$master" }));
        Assert.False(HostApi.PauseChecks);
        Page.Dispose();
    }
}

public class LiveServerTests : IClassFixture<HostedServer>
{
    private readonly PageClient page;

    public LiveServerTests(HostedServer server) => page = server.Page;

    internal static JsonElement Result(JsonElement reply)
    {
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("result");
    }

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
                          && m.GetProperty("data").GetProperty("line").GetString()!.StartsWith("Players: 0"));

        // The databases are not rebuilt under a running server.
        var rebuild = Result(page.Call("host.deleteGameDatabases"));
        Assert.False(rebuild.GetProperty("ok").GetBoolean());
        Assert.True(rebuild.GetProperty("serverRunning").GetBoolean());
    }

    [Fact]
    public void ModMenuListsActorsAndSpawnsOnlyBesideAPeer()
    {
        Assert.True(Result(page.Call("modmenu.getState")).GetProperty("running").GetBoolean());
        Assert.Equal(JsonValueKind.Array, Result(page.Call("modmenu.getActors")).ValueKind);

        var spawn = page.Call("modmenu.spawnNpc", new { npcText = "StubSettler [NPC_:00F76021]", name = "Spawned", x = "0", y = "0", z = "0", peerEntityId = 1 });
        Assert.Equal("Select a Peer first (spawn cell comes from the peer).", spawn.GetProperty("error").GetString());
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
