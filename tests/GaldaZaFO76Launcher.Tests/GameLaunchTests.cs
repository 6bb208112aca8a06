using System.Diagnostics;

namespace GaldaZa.FO76Launcher.Tests;

/// <summary>
/// GameLaunch.Launch starts the OfficialPlay helper (here a shell script under its exe name)
/// and reads what it logs. The script writes 005's log lines, then becomes the game process
/// ("Fallout76", a copy of sleep).
/// </summary>
public class GameLaunchTests : IDisposable
{
    readonly string playDir = TestEnv.NewDir("official-play");
    readonly string clientDir = TestEnv.NewDir("client");
    readonly List<string> log = new();
    GameLaunch? launch;

    public GameLaunchTests()
    {
        TestEnv.Init();
        File.WriteAllText(Path.Combine(clientDir, "Fallout76.exe"), "");
        File.Copy(File.Exists("/usr/bin/sleep") ? "/usr/bin/sleep" : "/bin/sleep", Path.Combine(playDir, "Fallout76"));
        File.SetUnixFileMode(Path.Combine(playDir, "Fallout76"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("DDFO76_OFFICIAL_PLAY_DIR", playDir);
    }

    void Helper(string body, string framework = "10.0.0")
    {
        File.WriteAllText(Path.Combine(playDir, "DD-FO76.OfficialPlay.runtimeconfig.json"),
            "{\"runtimeOptions\":{\"framework\":{\"name\":\"Microsoft.NETCore.App\",\"version\":\"" + framework + "\"}}}");
        var exe = Path.Combine(playDir, "DD-FO76.OfficialPlay.exe");
        File.WriteAllText(exe, "#!/bin/sh\nd=$(dirname \"$0\")\ntouch \"$d/started\"\n" + body + "\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    void Launch()
    {
        launch = new GameLaunch();
        launch.Launch(clientDir, "Fallout76.exe", "127.0.0.1", TestEnv.FreePort(), "user", "pass", "join", l => { lock (log) log.Add(l); });
    }

    [Fact]
    public void SessionIdRelayAndLocalPortAreReadFromTheHelpersLogs()
    {
        Helper("""
            echo "API Key: 0123"
            echo "token eyJhbGciOi.eyJzdWIi.c2lnbmF0dXJl issued"
            echo "12:00:00 [Info] launcher-session-id=5f2c9a1b extra" >> "$d/official-play.log"
            echo "12:00:00 [Info] Relay listening on localhost:45124, forwarding to 127.0.0.1:4433" >> "$d/official-play.log"
            echo "12:00:01 [Info] local-http-port=45123" >> "${10}"
            exec "$d/Fallout76" 30
            """);
        Launch();

        Assert.Equal("5f2c9a1b", launch!.LauncherSessionId);
        Assert.Equal(45123, launch.LocalHttpPort);
        Assert.Equal("127.0.0.1:45123", launch.BindAddr);
        Assert.Equal(("127.0.0.1", 4433), (launch.UpstreamHost, launch.UpstreamPort));
        Assert.True(launch.SawRelayLine);
        Assert.Equal("Fallout76", launch.GameProcess!.ProcessName);
        for (var i = 0; i < 100 && !Snapshot().Any(l => l.Contains("(jwt-redacted)")); i++) Thread.Sleep(50);
        var lines = Snapshot();
        Assert.Contains(lines, l => l.StartsWith("keepalive started"));
        Assert.Contains(lines, l => l == "[official] token (jwt-redacted) issued");
        Assert.DoesNotContain(lines, l => l.Contains("API Key") || l.Contains("eyJ"));
    }

    [Fact]
    public void HelperThatExitsWithoutTheGameReportsItsExitCode()
    {
        Helper("exit 3");
        var ex = Assert.Throws<Exception>(Launch);
        Assert.Contains("officialPlay exited=3 (0x00000003)", ex.Message);
    }

    [Fact]
    public void MissingRuntimeStopsTheLaunchBeforeTheHelperStarts()
    {
        Helper("exec \"$d/Fallout76\" 30", framework: "99.0.0");
        var ex = Assert.Throws<DotNetRuntimeMissingException>(Launch);
        Assert.False(ex.Check.Ok);
        Assert.Equal(new DotNetFrameworkNeed("Microsoft.NETCore.App", new Version(99, 0, 0)), Assert.Single(ex.Check.Missing));
        Assert.False(File.Exists(Path.Combine(playDir, "started")));
    }

    List<string> Snapshot() { lock (log) return log.ToList(); }

    public void Dispose()
    {
        var game = launch?.GameProcess;
        launch?.Dispose();
        try { game?.Kill(); } catch { }
        foreach (var p in Process.GetProcessesByName("Fallout76")) { try { if (p.MainModule?.FileName?.StartsWith(TestEnv.Root) == true) p.Kill(); } catch { } }
        Environment.SetEnvironmentVariable("DDFO76_OFFICIAL_PLAY_DIR", null);
    }
}
