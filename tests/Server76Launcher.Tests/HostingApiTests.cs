/*
 * Checks the host API before any server is started: the start info a fresh host reports, the
 * refusals from command, client, node and live-world calls, and what the support zip gathers. Each
 * result goes through HostingTestEnv.Wire, so properties are read under the names the page sees.
 */
using System.IO.Compression;
using Server76.Launcher.Bridge;
using Server76.Logic.Common;

namespace Server76Launcher.Tests;

public class HostingApiTests
{
    [Fact]
    public void BeforeAStartTheHostOffersHostingAndRefusesServerWork()
    {
        HostingTestEnv.FreshSettings();
        // The port is set before EnsureDefaults and before the HostApi is built, and the test
        // expects it back both as httpsPort and inside copyText.
        Settings.Instance.HttpsPort = 4567;
        ServerNodeConfiguration.EnsureDefaults(Settings.Instance);
        var host = new HostApi();

        var state = HostingTestEnv.Wire(host.GetStartInfo());
        Assert.False(state.GetProperty("running").GetBoolean());
        Assert.False(state.GetProperty("canLaunchClient").GetBoolean());
        Assert.Equal(4567, state.GetProperty("httpsPort").GetInt32());
        Assert.Contains("4567", state.GetProperty("copyText").GetString());
        // On fresh settings after EnsureDefaults, the master node with id "$master" is the only
        // node listed.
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
        // Called directly, GetWeapon throws instead of answering with a running flag, and the
        // message is compared word for word.
        Assert.Equal("Server is not running", Assert.Throws<InvalidOperationException>(() => new WeaponDesignerApi().GetWeapon("00F76030")).Message);
    }

    [Fact]
    public void SupportZipHoldsTheServerLogs()
    {
        HostingTestEnv.FreshSettings();
        // When Logging has no log directory, a logs folder under the base directory is used; it is
        // created either way, so the write below finds its folder.
        var logs = Logging.LogDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        Directory.CreateDirectory(logs);
        // The GUID keeps the file apart from real logs and other runs, so the entry check below
        // can only match this file.
        var logName = "support-test-" + Guid.NewGuid().ToString("N") + ".txt";
        File.WriteAllText(Path.Combine(logs, logName), "a server log line");

        var dir = HostingTestEnv.Wire(new HostApi().CreateSupportZip()).GetProperty("dir").GetString()!;

        using (var server = ZipFile.OpenRead(Path.Combine(dir, "supportZip-server.zip")))
            Assert.Contains(server.Entries, e => e.Name == logName);
        Assert.True(File.Exists(Path.Combine(dir, "supportZip-client.zip")));
        // No tmp folder may be left under dir once the zips are written.
        Assert.False(Directory.Exists(Path.Combine(dir, "tmp")));
        File.Delete(Path.Combine(logs, logName));
    }
}
