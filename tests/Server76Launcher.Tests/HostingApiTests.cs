using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Server76.Common;
using Server76.Launcher.Bridge;
using Server76.Logic.Common;
using static Server76Launcher.Tests.HostingTestEnv;

namespace Server76Launcher.Tests;

public class HostingApiTests
{
    [Fact]
    public void BeforeAStartTheHostOffersHostingAndRefusesServerWork()
    {
        HostingTestEnv.FreshSettings();
        Settings.Instance.HttpsPort = 4567;
        ServerNodeConfiguration.EnsureDefaults(Settings.Instance);
        var host = new HostApi();

        var state = HostingTestEnv.Wire(host.GetStartInfo());
        Assert.False(state.GetProperty("running").GetBoolean());
        Assert.False(state.GetProperty("canLaunchClient").GetBoolean());
        Assert.Equal(4567, state.GetProperty("httpsPort").GetInt32());
        Assert.Contains("4567", state.GetProperty("copyText").GetString());
        var master = Assert.Single(state.GetProperty("nodes").EnumerateArray());
        Assert.Equal("$master", master.GetProperty("id").GetString());

        // Without a server nothing runs a command, lists commands, launches the client or stops a node.
        Assert.False(HostingTestEnv.Wire(host.SendCommand("help")).GetProperty("ok").GetBoolean());
        Assert.Empty(HostingTestEnv.Wire(host.GetCommands()).EnumerateArray());
        Assert.False(HostingTestEnv.Wire(host.LaunchClient()).GetProperty("ok").GetBoolean());
        var stop = HostingTestEnv.Wire(host.StopNode("node-2"));
        Assert.False(stop.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(stop.GetProperty("error").GetString()!);

        // The live-world tools wait for a server too.
        Assert.False(HostingTestEnv.Wire(new WeaponDesignerApi().GetState()!).GetProperty("running").GetBoolean());
        Assert.False(HostingTestEnv.Wire(new ModMenuApi().GetState()).GetProperty("running").GetBoolean());
        Assert.False(HostingTestEnv.Wire(new DevToolsApi().TrackerTick()).GetProperty("running").GetBoolean());
        Assert.Equal("Server is not running", Assert.Throws<InvalidOperationException>(() => new WeaponDesignerApi().GetWeapon("00F76030")).Message);
    }

    [Fact]
    public void SupportZipHoldsTheServerLogs()
    {
        HostingTestEnv.FreshSettings();
        var logs = Logging.LogDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        Directory.CreateDirectory(logs);
        var logName = "support-test-" + Guid.NewGuid().ToString("N") + ".txt";
        File.WriteAllText(Path.Combine(logs, logName), "a server log line");

        var dir = HostingTestEnv.Wire(new HostApi().CreateSupportZip()).GetProperty("dir").GetString()!;

        using (var server = ZipFile.OpenRead(Path.Combine(dir, "supportZip-server.zip")))
            Assert.Contains(server.Entries, e => e.Name == logName);
        Assert.True(File.Exists(Path.Combine(dir, "supportZip-client.zip")));
        Assert.False(Directory.Exists(Path.Combine(dir, "tmp")));
        File.Delete(Path.Combine(logs, logName));
    }

    [Fact]
    public void ARemoteGameThatEndsClosesItsRelayAndReachesThePage()
    {
        // The remote server: the launcher in node mode, in its own process, on its own data.
        ServerSettings();
        Settings.Instance.ServerDataPath = NewFolder();
        Settings.SaveSettings(false);
        var remotePort = Settings.Instance.HttpsPort;
        var launcher = typeof(Server76.Program).Assembly;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { launcher.Location, "--s76-node", Settings.FilePath, Path.Combine(NewFolder(), "node.log") })
            start.ArgumentList.Add(arg);
        using var node = Process.Start(start)!;
        node.BeginOutputReadLine();
        try
        {
            // The launcher: a launch relaunches the entry dll under the dotnet host (here the test host's,
            // so the launcher's is named), which starts the game stand-in; without an account it just exits.
            Assembly.SetEntryAssembly(launcher);
            ServerSettings();
            Settings.Instance.GameExecutable = Path.ChangeExtension(typeof(GameClientStub.Program).Assembly.Location, null);
            Server76.Program.Logic ??= new ClientHelper();
            using var page = new PageClient(() => new BridgeHost().Run());
            page.Call("__ready");
            object remote = new { address = "127.0.0.1", port = remotePort };
            for (var i = 0; i < 120 && !Result(page.Call("servers.fetchStatus", remote)).GetProperty("online").GetBoolean(); i++)
                Thread.Sleep(500);

            Assert.True(Result(page.Call("host.connectRemote", remote)).GetProperty("ok").GetBoolean());
            page.WaitFor(m => m.TryGetProperty("event", out var e) && e.GetString() == "host.log"
                              && m.GetProperty("data").GetProperty("line").GetString() == $"Connecting to 127.0.0.1:{remotePort}...");
            page.WaitFor(m => m.TryGetProperty("event", out var e) && e.GetString() == "host.clientStopped");
            page.WaitFor(m => m.TryGetProperty("event", out var e) && e.GetString() == "host.state");
            Assert.True(Result(page.Call("servers.fetchStatus", remote)).GetProperty("online").GetBoolean());
            var started = Result(page.Call("host.runServerOnly"));
            Assert.True(started.GetProperty("ok").GetBoolean(), started.ToString());
            Result(page.Call("host.stopNode", new { nodeId = "$master" }));
        }
        finally
        {
            node.StandardInput.Close();
            node.WaitForExit();
        }
    }
}
