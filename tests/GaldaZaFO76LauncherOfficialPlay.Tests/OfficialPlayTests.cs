using System.Diagnostics;
using Server76.Common;

namespace GaldaZa.FO76Launcher.OfficialPlay.Tests;

/// <summary>005's help and argument errors, and the launch's failures, as exit codes.</summary>
public class OfficialPlayArgumentTests
{
    public OfficialPlayArgumentTests() => TestEnv.Init();

    [Theory]
    [InlineData(0, "--help")]
    [InlineData(2, "--game-dir", "{game}")]
    [InlineData(3, "--host", "127.0.0.1", "--game-dir", "{missing}")]
    [InlineData(1, "--host", "no-such-host.invalid", "--game-dir", "{game}")]
    [InlineData(6, "--host", "127.0.0.1", "--https-port", "{closed}", "--game-dir", "{game}")]
    public void ArgumentsAndFailuresEndWithTheirExitCode(int exit, params string[] args)
    {
        var game = TestEnv.GameDir();
        var resolved = args.Select(a => a
            .Replace("{game}", game)
            .Replace("{missing}", Path.Combine(game, "missing"))
            .Replace("{closed}", TestEnv.FreePort().ToString())).ToArray();

        var (code, output) = TestEnv.OfficialPlay(new Dictionary<string, string>(), resolved);

        Assert.Equal(exit, code);
        if (exit == 0) Assert.Contains("--game-dir DIR --host HOST", output);
    }

    [Fact]
    public void SettingsNamedWithoutAFolderAreWrittenInTheWorkingFolder()
    {
        var dir = TestEnv.NewDir("cwd");
        var psi = new ProcessStartInfo(TestEnv.OfficialPlayExe, ["--host", "127.0.0.1", "--https-port", TestEnv.FreePort().ToString(),
            "--game-dir", TestEnv.GameDir(), "--settings", "Server76Settings.json", "--log-file", Path.Combine(dir, "Log.txt")])
        { WorkingDirectory = dir, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();

        Assert.Equal(6, p.ExitCode); // the launch, not a fatal error, ends it: the server is unreachable
        Assert.True(File.Exists(Path.Combine(dir, "Server76Settings.json")));
    }
}

/// <summary>The relaunch mode starts the game and reports its process id on the pipe.</summary>
public class RelaunchTests
{
    public RelaunchTests() => TestEnv.Init();

    [Fact]
    public void RelaunchReportsTheGameProcessId()
    {
        int pid = GameProcessLauncher.Launch("/bin/sleep", "5", TestEnv.OfficialPlayExe);

        using var game = Process.GetProcessById(pid);
        try
        {
            Assert.Equal("sleep", game.ProcessName);
        }
        finally
        {
            game.Kill();
        }
    }

    [Fact]
    public void RelaunchThatCannotStartTheGameFailsTheLaunchWithItsExitCode()
    {
        // An empty game path: the relaunch's start fails (a missing file would go to the desktop's opener).
        var ex = Assert.Throws<InvalidOperationException>(() => GameProcessLauncher.Launch("", "", TestEnv.OfficialPlayExe));
        Assert.Contains("exit code 1", ex.Message);
    }
}

/// <summary>The relay a remote launch opens: plain HTTP in, TLS out, the launcher session stamped.</summary>
public class RelayTests
{
    public RelayTests() => TestEnv.Init();

    [Fact]
    public async Task RequestsGoOverTlsStampedWithTheLauncherSessionAndWorld()
    {
        using var server = new TlsEchoServer();
        using var relay = new RemoteConnectionRelay("127.0.0.1", server.Port, (ushort)TestEnv.FreePort(), "sess-1", 2);
        Assert.True(relay.Connect());

        var answer = await relay.WriteRemote("DevUI/GetSession");

        Assert.Equal("GET /DevUI/GetSession HTTP/1.1", answer);
        var seen = server.Requests.Single(r => r.StartsWith("GET"));
        Assert.StartsWith("GET /DevUI/GetSession HTTP/1.1\r\nX-S76-Launcher: sess-1\r\nx-s76-world-id: 2\r\n", seen);
    }

    [Fact]
    public void UnreachableServerIsRefusedBeforeListening()
    {
        using var relay = new RemoteConnectionRelay("127.0.0.1", TestEnv.FreePort(), (ushort)TestEnv.FreePort(), "sess-1", 1);
        Assert.False(relay.Connect());
        Assert.False(relay.Connected);
        Assert.NotNull(relay.LastError);
    }
}
